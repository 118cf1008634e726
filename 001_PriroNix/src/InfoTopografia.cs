using Autodesk.Revit.DB;

namespace PriroNix;

/// <summary>
/// Lo que la página de topografía necesita saber del proyecto abierto, en el JSON que viaja como
/// «info» en cada mensaje «revit»: los niveles (id, nombre y cota en metros), los tipos de sólido
/// topográfico y las coordenadas compartidas (en metros y grados). "{}" si no hay proyecto.
/// </summary>
internal static class InfoTopografia
{
    private const double Pie = 0.3048;

    public static string Leer(Document doc)
    {
        if (doc == null || doc.IsFamilyDocument) return "{}";
        var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => new Dictionary<string, object>
            {
                ["id"] = l.Id.Value, ["nombre"] = l.Name, ["elevacion"] = Metros(l.Elevation),
            }).ToList();
        var tipos = new FilteredElementCollector(doc).OfClass(typeof(ToposolidType))
            .Select(t => t.Name).ToList();
        var pos = doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero);
        var compartidas = new Dictionary<string, object>
        {
            ["este"] = Metros(pos.EastWest), ["norte"] = Metros(pos.NorthSouth), ["cotaBase"] = Metros(pos.Elevation),
            ["angulo"] = Math.Round(pos.Angle * 180 / Math.PI, 6),
        };
        return Json.Objeto(("niveles", niveles), ("tiposToposolid", tipos), ("compartidas", compartidas));
    }

    /// <summary>El nivel de ese id (el que la página eligió de «niveles»), o null si no es un nivel del proyecto.</summary>
    public static ElementId NivelPorId(Document doc, long? id) =>
        id is long valor && doc.GetElement(new ElementId(valor)) is Level nivel ? nivel.Id : null;

    private static double Metros(double pies) => Math.Round(pies * Pie, 4);
}
