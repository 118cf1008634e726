// Parte del sustituto de la API de Revit: el contenido de la plantilla de proyecto por defecto.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>
/// Lo justo de una plantilla métrica en español: información de proyecto, dos fases, «Nivel 1» (0)
/// y «Nivel 2» (4000 mm) con sus plantas, tipos de vista (planta, techo y 3D), un muro básico, un
/// suelo y un sólido topográfico con capas, un tipo de texto y una puerta, una ventana, un pilar y
/// una etiqueta de habitación.
/// </summary>
internal static class PlantillaDeProyecto
{
    const double MM = 1 / 304.8;

    internal static void Llenar(Document doc)
    {
        doc.SinTransaccion = true;
        try
        {
            var info = doc.Agregar(new ProjectInfo());
            info.Name = "Nombre del proyecto";
            info.Number = "Número del proyecto";
            info.ClientName = "Propietario";
            info.Address = "Introduzca la dirección aquí";
            info.Status = "Estado del proyecto";
            info.IssueDate = "Fecha de emisión";
            doc.Agregar(new Phase("Existente"));
            doc.Agregar(new Phase("Construcción nueva"));

            var planta = doc.Agregar(new ViewFamilyType(ViewFamily.FloorPlan, "Planta de planta"));
            doc.Agregar(new ViewFamilyType(ViewFamily.CeilingPlan, "Plano de techo"));
            doc.Agregar(new ViewFamilyType(ViewFamily.ThreeDimensional, "Vista 3D"));
            foreach (var (nombre, cota) in new[] { ("Nivel 1", 0.0), ("Nivel 2", 4000 * MM) })
            {
                var nivel = doc.Agregar(new Level(cota) { Name = nombre });
                var vista = ViewPlan.Create(doc, planta.Id, nivel.Id);
                if (cota == 0) doc.ActiveView = vista;
            }

            doc.Agregar(new WallType(WallKind.Basic, Capa(200)) { Name = "Genérico - 200 mm" });
            doc.Agregar(new FloorType(Capa(300)) { Name = "Genérico - 300 mm" });
            doc.Agregar(new ToposolidType(Capa(1000)) { Name = "Genérico - 1000 mm" });
            doc.Agregar(new TextNoteType { Name = "2.5 mm Arial" });

            var puerta = doc.Agregar(new Family("Puerta sencilla", BuiltInCategory.OST_Doors));
            doc.Agregar(new FamilySymbol(puerta, "0915 x 2134 mm", (BuiltInParameter.DOOR_WIDTH, 915 * MM), (BuiltInParameter.DOOR_HEIGHT, 2134 * MM)));
            var ventana = doc.Agregar(new Family("Ventana fija", BuiltInCategory.OST_Windows));
            doc.Agregar(new FamilySymbol(ventana, "0915 x 1220 mm", (BuiltInParameter.WINDOW_WIDTH, 915 * MM), (BuiltInParameter.WINDOW_HEIGHT, 1220 * MM)));
            var pilar = doc.Agregar(new Family("Pilar rectangular", BuiltInCategory.OST_Columns));
            doc.Agregar(new FamilySymbol(pilar, "457 x 457 mm", (BuiltInParameter.GENERIC_WIDTH, 457 * MM), (BuiltInParameter.GENERIC_DEPTH, 457 * MM)));
            var etiqueta = doc.Agregar(new Family("Etiqueta de habitación", BuiltInCategory.OST_RoomTags));
            doc.Agregar(new FamilySymbol(etiqueta, "Etiqueta de habitación"));
        }
        finally { doc.SinTransaccion = false; }
    }

    static CompoundStructure Capa(double mm) =>
        CompoundStructure.CreateSimpleCompoundStructure(new[] { new CompoundStructureLayer(mm * MM, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId) });
}
