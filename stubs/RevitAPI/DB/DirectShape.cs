// Parte del sustituto de la API de Revit: formas directas (DirectShape) y el constructor de mallas
// trianguladas que les da geometría.
namespace Autodesk.Revit.DB;

/// <summary>Un elemento de geometría libre en una categoría de modelo.</summary>
public class DirectShape : Element
{
    List<GeometryObject> _forma = new();

    DirectShape(BuiltInCategory categoria) { Bic = categoria; }

    public string ApplicationId { get; set; } = "";
    public string ApplicationDataId { get; set; } = "";

    /// <summary>Las categorías de modelo admiten formas directas.</summary>
    public static bool IsValidCategoryId(ElementId categoryId, Document document) =>
        document.Settings.Categories.Any(c => c.Id == categoryId && c.CategoryType == CategoryType.Model && c.BuiltInCategory != BuiltInCategory.INVALID);

    public static DirectShape CreateElement(Document document, ElementId categoryId)
    {
        if (!IsValidCategoryId(categoryId, document)) throw new ArgumentException("La categoría no admite formas directas.");
        return document.Agregar(new DirectShape((BuiltInCategory)categoryId.Value));
    }

    public void SetShape(IList<GeometryObject> shape)
    {
        var antes = _forma;
        Registrar(() => _forma = antes);
        _forma = shape?.ToList() ?? throw new ArgumentNullException(nameof(shape));
    }

    public override GeometryElement get_Geometry(Options opciones) => new GeometryElement(_forma);

    internal override void DefinirParametros(List<Parameter> p) => Identidad(p);
}

public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
public enum TessellatedShapeBuilderFallback { Mesh, Abort, Salvage }

/// <summary>Una cara triangulada (o poligonal) con su material.</summary>
public class TessellatedFace
{
    public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId)
    {
        if (outerLoopVertices == null || outerLoopVertices.Count < 3) throw new ArgumentException("Una cara necesita al menos tres vértices.");
        Vertices = outerLoopVertices.ToList(); MaterialId = materialId ?? ElementId.InvalidElementId;
    }

    internal List<XYZ> Vertices { get; }
    public ElementId MaterialId { get; }
}

/// <summary>
/// Junta caras en conjuntos conectados y los convierte en geometría. Un conjunto cierra un sólido
/// cuando cada arista la comparten exactamente dos caras; si el objetivo es un sólido y no cierra,
/// con Abort la construcción falla (lanza) y con las otras alternativas queda como malla.
/// </summary>
public class TessellatedShapeBuilder
{
    readonly List<List<TessellatedFace>> _conjuntos = new();
    List<TessellatedFace> _abierto;
    TessellatedShapeBuilderResult _resultado;

    public TessellatedShapeBuilderTarget Target { get; set; } = TessellatedShapeBuilderTarget.Solid;
    public TessellatedShapeBuilderFallback Fallback { get; set; } = TessellatedShapeBuilderFallback.Mesh;

    public void OpenConnectedFaceSet(bool isSolid)
    {
        if (_abierto != null) throw new InvalidOperationException("Ya hay un conjunto de caras abierto.");
        _abierto = new List<TessellatedFace>();
    }

    public void AddFace(TessellatedFace face) =>
        (_abierto ?? throw new InvalidOperationException("No hay ningún conjunto de caras abierto.")).Add(face);

    public void CloseConnectedFaceSet()
    {
        _conjuntos.Add(_abierto ?? throw new InvalidOperationException("No hay ningún conjunto de caras abierto."));
        _abierto = null;
    }

    public void Build()
    {
        if (_abierto != null) throw new InvalidOperationException("Falta cerrar el conjunto de caras.");
        var objetos = new List<GeometryObject>();
        foreach (var caras in _conjuntos.Where(c => c.Count > 0))
        {
            if (Target == TessellatedShapeBuilderTarget.Solid && Fallback == TessellatedShapeBuilderFallback.Abort && !Cierra(caras))
                throw new InvalidOperationException("Las caras no cierran un sólido y la alternativa es abortar.");
            objetos.Add(new Mesh(caras));
        }
        _resultado = new TessellatedShapeBuilderResult(objetos);
    }

    public TessellatedShapeBuilderResult GetBuildResult() =>
        _resultado ?? throw new InvalidOperationException("Todavía no se ha construido la forma.");

    static bool Cierra(List<TessellatedFace> caras)
    {
        var aristas = new Dictionary<(string, string), int>();
        string Clave(XYZ p) => Math.Round(p.X, 6) + ";" + Math.Round(p.Y, 6) + ";" + Math.Round(p.Z, 6);
        foreach (var c in caras)
            for (int i = 0; i < c.Vertices.Count; i++)
            {
                string a = Clave(c.Vertices[i]), b = Clave(c.Vertices[(i + 1) % c.Vertices.Count]);
                var k = string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
                aristas[k] = aristas.GetValueOrDefault(k) + 1;
            }
        return aristas.Values.All(n => n == 2);
    }
}

public class TessellatedShapeBuilderResult
{
    readonly List<GeometryObject> _objetos;
    internal TessellatedShapeBuilderResult(List<GeometryObject> objetos) { _objetos = objetos; }
    public IList<GeometryObject> GetGeometricalObjects() => _objetos.ToList();
}

/// <summary>Malla de caras: así guarda el sustituto la geometría construida (un sólido cerrado o no).</summary>
public class Mesh : GeometryObject
{
    internal Mesh(List<TessellatedFace> caras) { Caras = caras.ToList(); }
    internal List<TessellatedFace> Caras { get; }
}
