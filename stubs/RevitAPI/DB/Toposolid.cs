// Parte del sustituto de la API de Revit: el sólido topográfico (Toposolid) y lo que su tipo por
// capas necesita de CompoundStructure.
namespace Autodesk.Revit.DB;

/// <summary>Tipo de sólido topográfico: con estructura por capas, como un suelo.</summary>
public class ToposolidType : HostObjAttributes
{
    internal ToposolidType(CompoundStructure cs) { Estructura = cs; Bic = BuiltInCategory.OST_Toposolid; Familia = "Sólido topográfico"; }
}

/// <summary>Un terreno: sus puntos (pies), su contorno si se dio, su tipo y su nivel.</summary>
public class Toposolid : HostObject
{
    internal Toposolid() { Bic = BuiltInCategory.OST_Toposolid; }

    internal IList<XYZ> Puntos { get; private set; }
    internal IList<CurveLoop> Contorno { get; private set; }

    public override ElementId LevelId => Leer<ElementId>(BuiltInParameter.LEVEL_PARAM) ?? ElementId.InvalidElementId;

    public static Toposolid Create(Document document, IList<XYZ> points, ElementId topoTypeId, ElementId levelId) =>
        Create(document, null, points, topoTypeId, levelId);

    /// <summary>Un sólido topográfico con contorno (lazos cerrados) y puntos de cota.</summary>
    public static Toposolid Create(Document document, IList<CurveLoop> profiles, IList<XYZ> points, ElementId topoTypeId, ElementId levelId)
    {
        if (points == null || points.Count < 3) throw new ArgumentException("Un sólido topográfico necesita al menos tres puntos.");
        if (profiles != null && (profiles.Count == 0 || profiles.Any(l => l.IsOpen())))
            throw new ArgumentException("El contorno del sólido topográfico tiene que ser cerrado.");
        if (document.GetElement(topoTypeId) is not ToposolidType) throw new ArgumentException("topoTypeId no es un tipo de sólido topográfico.");
        if (document.GetElement(levelId) is not Level) throw new ArgumentException("levelId no es un nivel.");
        var t = new Toposolid { TipoId = topoTypeId, Puntos = points.ToList(), Contorno = profiles?.ToList() };
        t.Valores[BuiltInParameter.LEVEL_PARAM] = levelId;
        return document.Agregar(t);
    }

    internal override void DefinirParametros(List<Parameter> p)
    {
        p.Add(Guardado(BuiltInParameter.LEVEL_PARAM));
        Identidad(p);
    }
}

public partial class CompoundStructure
{
    public void SetMaterialId(int layerIdx, ElementId materialId) => _capas[layerIdx].MaterialId = materialId ?? ElementId.InvalidElementId;

    /// <summary>Cuántas capas de un lado quedan fuera del núcleo.</summary>
    public void SetNumberOfShellLayers(ShellLayerType shellLayerType, int numLayers)
    {
        int n0 = _nucleo0, n1 = _nucleo1;
        if (shellLayerType == ShellLayerType.Exterior) n0 = numLayers; else n1 = _capas.Count - 1 - numLayers;
        if (numLayers < 0 || n0 > n1) throw new ArgumentException("El núcleo se quedaría sin capas.");
        _nucleo0 = n0; _nucleo1 = n1;
    }
}
