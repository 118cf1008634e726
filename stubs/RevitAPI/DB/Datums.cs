// Parte del sustituto de la API de Revit: niveles y rejillas.
namespace Autodesk.Revit.DB;

public class Level : Element
{
    internal Level(double elevacion)
    {
        Bic = BuiltInCategory.OST_Levels;
        Valores[BuiltInParameter.LEVEL_ELEV] = elevacion;
    }

    public double Elevation
    {
        get => Leer<double>(BuiltInParameter.LEVEL_ELEV);
        set => Escribir(BuiltInParameter.LEVEL_ELEV, value);
    }

    /// <summary>Un nivel nuevo a esa cota (pies), con el siguiente nombre libre «Nivel N».</summary>
    public static Level Create(Document doc, double elevacion)
    {
        if (doc.IsFamilyDocument) throw new InvalidOperationException("Los niveles son de un proyecto.");
        var l = new Level(elevacion);
        l.Name = doc.NombreLibre("Nivel", e => e is Level, numerarSiempre: true);
        return doc.Agregar(l);
    }

    internal override bool CompiteEnNombre(Element otro) => otro is Level;
    internal override IEnumerable<ElementId> Dependencias() => Enumerable.Empty<ElementId>();

    /// <summary>
    /// Only elevation and name are parameters here. Unlike Revit levels, these have no type, so
    /// GetTypeId gives the invalid id.
    /// </summary>
    internal override void DefinirParametros(List<Parameter> p)
    {
        p.Add(Guardado(BuiltInParameter.LEVEL_ELEV));
        p.Add(Calculado(BuiltInParameter.DATUM_TEXT, () => Name, v => Name = (string)v));
    }
}

public class Grid : Element
{
    internal Grid(Curve curva) { Curve = curva; Bic = BuiltInCategory.OST_Grids; }

    public Curve Curve { get; }

    /// <summary>Una rejilla recta con el siguiente número libre («1», «2»...).</summary>
    public static Grid Create(Document doc, Line linea)
    {
        var g = new Grid(linea ?? throw new ArgumentNullException(nameof(linea)));
        g.Name = doc.NombreLibre("", e => e is Grid, numerarSiempre: true);
        return doc.Agregar(g);
    }

    internal override bool CompiteEnNombre(Element otro) => otro is Grid;
    internal override IEnumerable<ElementId> Dependencias() => Enumerable.Empty<ElementId>();
}
