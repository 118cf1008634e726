// Parte del sustituto de la API de Revit: las fábricas de creación (Autodesk.Revit.Creation).
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Doc = Autodesk.Revit.DB.Document;

namespace Autodesk.Revit.Creation;

public partial class Document
{
    readonly Doc _doc;
    internal Document(Doc doc) { _doc = doc; }

    /// <summary>
    /// Each overload here ignores its StructuralType argument, which Revit uses to decide whether
    /// the instance is created as a structural element such as a beam, column, brace or footing.
    /// </summary>
    public FamilyInstance NewFamilyInstance(XYZ punto, FamilySymbol tipo, Element anfitrion, Level nivel, StructuralType estructural) =>
        FamilyInstance.Crear(_doc, punto, tipo, anfitrion ?? throw new ArgumentNullException(nameof(anfitrion)), nivel);
    public FamilyInstance NewFamilyInstance(XYZ punto, FamilySymbol tipo, Element anfitrion, StructuralType estructural) =>
        FamilyInstance.Crear(_doc, punto, tipo, anfitrion ?? throw new ArgumentNullException(nameof(anfitrion)), null);
    public FamilyInstance NewFamilyInstance(XYZ punto, FamilySymbol tipo, Level nivel, StructuralType estructural) =>
        FamilyInstance.Crear(_doc, punto, tipo, null, nivel);
    public FamilyInstance NewFamilyInstance(XYZ punto, FamilySymbol tipo, StructuralType estructural) =>
        FamilyInstance.Crear(_doc, punto, tipo, null, null);

    /// <summary>Líneas de separación de habitación en el nivel de la vista de planta.</summary>
    public ModelCurveArray NewRoomBoundaryLines(SketchPlane plano, CurveArray curvas, View vista)
    {
        var nivel = (vista as ViewPlan)?.GenLevel ?? throw new ArgumentException("La vista tiene que ser una planta con nivel.");
        var salida = new ModelCurveArray();
        foreach (var c in curvas)
            salida.Append(_doc.Agregar(new ModelCurve(c, plano, BuiltInCategory.OST_RoomSeparationLines, nivel.Id)));
        return salida;
    }

    /// <summary>Una habitación en cada recinto cerrado del nivel que todavía no tenga una.</summary>
    public ICollection<ElementId> NewRooms2(Level nivel)
    {
        var existentes = _doc.Elementos.OfType<Room>().Where(r => r.LevelId == nivel.Id && r.Location is LocationPoint).ToList();
        return Recintos.De(_doc, nivel)
            .Where(rec => !existentes.Any(r => Recintos.Contiene(rec, ((LocationPoint)r.Location).Point)))
            .Select(rec => Room.Crear(_doc, nivel, rec).Id)
            .ToList();
    }

    /// <summary>La etiqueta de una habitación en una vista, con el primer tipo de etiqueta de habitación.</summary>
    public RoomTag NewRoomTag(LinkElementId habitacion, UV punto, ElementId vista)
    {
        if (_doc.GetElement(habitacion.HostElementId) is not Room r) throw new ArgumentException("No es una habitación.");
        if (_doc.GetElement(vista) is not View) throw new ArgumentException("No es una vista.");
        var tipo = _doc.Elementos.OfType<FamilySymbol>().FirstOrDefault(s => s.Category?.BuiltInCategory == BuiltInCategory.OST_RoomTags)
                   ?? throw new InvalidOperationException("No hay ningún tipo de etiqueta de habitación cargado.");
        return _doc.Agregar(new RoomTag(r) { OwnerViewId = vista, TipoId = tipo.Id });
    }

    /// <summary>Hueco rectangular en un muro entre dos esquinas opuestas.</summary>
    public Opening NewOpening(Wall muro, XYZ esquina0, XYZ esquina1) =>
        _doc.Agregar(new Opening(muro ?? throw new ArgumentNullException(nameof(muro)), esquina0, esquina1));
}

public class FamilyItemFactory
{
    readonly Doc _doc;
    internal FamilyItemFactory(Doc doc) { _doc = doc; }

    public ReferencePlane NewReferencePlane(XYZ extremoBurbuja, XYZ extremoLibre, XYZ corte, View vista)
    {
        var rp = new ReferencePlane(extremoBurbuja, extremoLibre, corte);
        rp.Name = _doc.NombreLibre("Plano de referencia", rp.CompiteEnNombre, numerarSiempre: true);
        return _doc.Agregar(rp);
    }

    public Extrusion NewExtrusion(bool solido, CurveArrArray perfil, SketchPlane plano, double fin) =>
        _doc.Agregar(new Extrusion(solido, perfil, plano, fin));
}

public class Application
{
    public CategorySet NewCategorySet() => new CategorySet();
    public InstanceBinding NewInstanceBinding(CategorySet categorias) => new InstanceBinding(categorias);
    public TypeBinding NewTypeBinding(CategorySet categorias) => new TypeBinding(categorias);
}
