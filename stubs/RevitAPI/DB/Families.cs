// Parte del sustituto de la API de Revit: familias cargadas, sus tipos y ejemplares, y el gestor de familia.
using System.Collections;

namespace Autodesk.Revit.DB;

public class Family : Element
{
    readonly BuiltInCategory _categoria;
    internal Family(string nombre, BuiltInCategory categoria) { Name = nombre; _categoria = categoria; }

    public Category FamilyCategory => Document?.Categoria(_categoria);
    public ISet<ElementId> GetFamilySymbolIds() =>
        Document.Elementos.OfType<FamilySymbol>().Where(s => s.FamiliaId == Id).Select(s => s.Id).ToHashSet();

    internal override bool CompiteEnNombre(Element otro) => otro is Family;
    internal override IEnumerable<ElementId> Dependencias() => Enumerable.Empty<ElementId>();
}

/// <summary>Un tipo de familia cargada; sus parámetros de tipo son los valores con los que se creó.</summary>
public class FamilySymbol : ElementType
{
    internal ElementId FamiliaId;
    bool _activo;

    internal FamilySymbol(Family familia, string nombre, params (BuiltInParameter, double)[] medidas)
    {
        FamiliaId = familia.Id; Name = nombre;
        Bic = familia.FamilyCategory?.BuiltInCategory ?? BuiltInCategory.INVALID;
        foreach (var (b, v) in medidas) Valores[b] = v;
    }

    public Family Family => Document?.GetElement(FamiliaId) as Family;
    public override string FamilyName => Family?.Name;
    public bool IsActive => _activo;

    public void Activate()
    {
        Registrar(() => _activo = false);
        _activo = true;
    }

    internal override bool CompiteEnNombre(Element otro) => otro is FamilySymbol s && s.FamiliaId == FamiliaId;
    internal override IEnumerable<ElementId> Dependencias() => new[] { FamiliaId };

    internal override void DefinirParametros(List<Parameter> p)
    {
        base.DefinirParametros(p);
        foreach (var b in Valores.Keys.Where(b => b != BuiltInParameter.ALL_MODEL_TYPE_COMMENTS).ToList()) p.Add(Guardado(b));
    }

    internal override Element Clonar()
    {
        var c = (FamilySymbol)base.Clonar();
        c._activo = false;
        return c;
    }
}

public class FamilyInstance : Element
{
    LocationPoint _punto;
    XYZ _mira = XYZ.BasisY, _mano = XYZ.BasisX;
    bool _miraVolteada, _manoVolteada;
    internal ElementId HostId = ElementId.InvalidElementId;

    public FamilySymbol Symbol => Document?.GetElement(TipoId) as FamilySymbol;
    public Element Host => Document?.GetElement(HostId);
    public override Location Location => _punto;
    public override Category Category => Symbol?.Category;
    public override ElementId LevelId => Leer<ElementId>(BuiltInParameter.FAMILY_LEVEL_PARAM) ?? ElementId.InvalidElementId;
    public override string Name { get => Symbol?.Name; set => throw new InvalidOperationException("El nombre es el de su tipo."); }
    public XYZ FacingOrientation => _miraVolteada ? _mira.Negate() : _mira;
    public XYZ HandOrientation => _manoVolteada ? _mano.Negate() : _mano;

    public bool flipFacing() { Voltear(ref _miraVolteada, v => _miraVolteada = v); return true; }
    public bool flipHand() { Voltear(ref _manoVolteada, v => _manoVolteada = v); return true; }

    /// <summary>Gira el ejemplar alrededor de un eje vertical por <paramref name="centro"/>: su punto, su cara y su mano.</summary>
    internal void Girar(XYZ centro, double angulo)
    {
        XYZ G(XYZ v) => new XYZ(v.X * Math.Cos(angulo) - v.Y * Math.Sin(angulo), v.X * Math.Sin(angulo) + v.Y * Math.Cos(angulo), v.Z);
        var (mira, mano) = (_mira, _mano);
        Registrar(() => (_mira, _mano) = (mira, mano));
        (_mira, _mano) = (G(_mira), G(_mano));
        _punto.Point = centro + G(_punto.Point - centro);
    }

    void Voltear(ref bool campo, Action<bool> poner)
    {
        bool antes = campo;
        Registrar(() => poner(antes));
        campo = !antes;
    }

    /// <summary>Coloca un ejemplar (el tipo tiene que estar activado); en un muro mira hacia su exterior.</summary>
    internal static FamilyInstance Crear(Document doc, XYZ punto, FamilySymbol tipo, Element anfitrion, Level nivel)
    {
        if (tipo == null || tipo.Document != doc) throw new ArgumentException("El tipo de familia no es de este documento.");
        if (!tipo.IsActive) throw new InvalidOperationException("El tipo de familia no está activado (FamilySymbol.Activate).");
        var fi = new FamilyInstance { TipoId = tipo.Id, HostId = anfitrion?.Id ?? ElementId.InvalidElementId };
        fi._punto = new LocationPoint(fi, punto);
        if (anfitrion is Wall w)
        {
            fi._mira = w.Orientation;
            fi._mano = new XYZ(fi._mira.Y, -fi._mira.X, 0);
        }
        fi.Valores[BuiltInParameter.FAMILY_LEVEL_PARAM] = nivel?.Id ?? anfitrion?.LevelId ?? ElementId.InvalidElementId;
        if (tipo.Category?.BuiltInCategory is BuiltInCategory.OST_Doors or BuiltInCategory.OST_Windows)
            fi.Valores[BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM] = 0.0;
        return doc.Agregar(fi);
    }

    /// <summary>Un pilar es la caja de la sección de su tipo (anchura por profundidad) centrada en su punto, 3 m sobre su nivel.</summary>
    public override GeometryElement get_Geometry(Options opciones)
    {
        // Only columns and structural columns get geometry in this stub. Any other family instance
        // gives null, unlike Revit, which returns the geometry of the instance's family.
        if (Category?.BuiltInCategory is not (BuiltInCategory.OST_Columns or BuiltInCategory.OST_StructuralColumns)) return null;
        var ancho = HandOrientation * Symbol.Leer<double>(BuiltInParameter.GENERIC_WIDTH);
        var fondo = FacingOrientation * Symbol.Leer<double>(BuiltInParameter.GENERIC_DEPTH);
        var origen = new XYZ(_punto.Point.X, _punto.Point.Y, (Document.GetElement(LevelId) as Level)?.Elevation ?? 0) - (ancho + fondo) * 0.5;
        // The column box is always 3 m tall (3 / 0.3048 ft) and starts at its level's elevation,
        // or 0 without a level. Height parameters and the options passed are ignored, unlike
        // Revit, whose geometry follows the family.
        return new GeometryElement(new[] { new Solid(origen, ancho, fondo, XYZ.BasisZ * (3 / 0.3048), Id) });
    }

    internal override IEnumerable<ElementId> Dependencias() => base.Dependencias().Append(HostId);

    internal override void DefinirParametros(List<Parameter> p)
    {
        p.Add(Guardado(BuiltInParameter.FAMILY_LEVEL_PARAM));
        if (Valores.ContainsKey(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM)) p.Add(Guardado(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM));
        Identidad(p);
    }
}

/// <summary>Giros de elementos: en el sustituto, los de un ejemplar de familia alrededor de un eje vertical.</summary>
public static class ElementTransformUtils
{
    /// <summary>
    /// Unlike Revit, which rotates any element about any axis line, this stub handles only family
    /// instances, and any other element fails the cast. It uses only the axis's first end point and
    /// always turns about a vertical line through it.
    /// </summary>
    public static void RotateElement(Document doc, ElementId id, Line eje, double angulo) =>
        ((FamilyInstance)doc.GetElement(id)).Girar(eje.GetEndPoint(0), angulo);
}

public class ReferencePlane : Element
{
    internal ReferencePlane(XYZ burbuja, XYZ libre, XYZ corte) { BubbleEnd = burbuja; FreeEnd = libre; Normal = (libre - burbuja).CrossProduct(corte).Normalize(); Bic = BuiltInCategory.OST_CLines; }
    public XYZ BubbleEnd { get; }
    public XYZ FreeEnd { get; }
    public XYZ Normal { get; }
    internal override bool CompiteEnNombre(Element otro) => otro is ReferencePlane;
}

public class SketchPlane : Element
{
    readonly Plane _plano;
    SketchPlane(Plane plano) { _plano = plano; }
    public static SketchPlane Create(Document doc, Plane plano) => doc.Agregar(new SketchPlane(plano));
    public Plane GetPlane() => _plano;
}

/// <summary>Extrusión sólida de un perfil sobre un plano de boceto.</summary>
public class Extrusion : Element
{
    internal Extrusion(bool solido, CurveArrArray perfil, SketchPlane plano, double fin) { IsSolid = solido; Perfil = perfil; SketchPlane = plano; EndOffset = fin; }
    public bool IsSolid { get; }
    public SketchPlane SketchPlane { get; }
    public double EndOffset { get; }
    internal CurveArrArray Perfil { get; }
}

/// <summary>Parámetros y tipos de un documento de familia.</summary>
public class FamilyManager
{
    readonly Document _doc;
    readonly List<FamilyParameter> _parametros = new();
    readonly List<FamilyType> _tipos = new();
    FamilyType _actual;

    internal FamilyManager(Document doc) { _doc = doc; }

    public FamilyParameterSet Parameters => new FamilyParameterSet(_parametros);
    public FamilyTypeSet Types => new FamilyTypeSet(_tipos);

    public FamilyType CurrentType
    {
        get => _actual;
        set { var antes = _actual; _doc.Cambio(() => _actual = antes); _actual = value; }
    }

    public FamilyParameter get_Parameter(string nombre) => _parametros.FirstOrDefault(p => p.Definition.Name == nombre);

    public FamilyParameter AddParameter(string nombre, ForgeTypeId grupo, ForgeTypeId spec, bool esDeEjemplar)
    {
        if (get_Parameter(nombre) != null) throw new ArgumentException("Ya hay un parámetro «" + nombre + "».");
        var p = new FamilyParameter(new InternalDefinition(nombre, spec, grupo, BuiltInParameter.INVALID, ElementId.InvalidElementId), esDeEjemplar);
        _doc.Cambio(() => _parametros.Remove(p));
        _parametros.Add(p);
        return p;
    }

    /// <summary>Un tipo nuevo con los valores del actual, que pasa a ser el actual.</summary>
    public FamilyType NewType(string nombre)
    {
        if (_tipos.Any(t => t.Name == nombre)) throw new ArgumentException("Ya hay un tipo «" + nombre + "».");
        var t = new FamilyType(nombre, _actual);
        _doc.Cambio(() => _tipos.Remove(t));
        _tipos.Add(t);
        CurrentType = t;
        return t;
    }

    public void Set(FamilyParameter p, string valor) => Poner(p, valor);
    public void Set(FamilyParameter p, int valor) => Poner(p, valor);
    public void Set(FamilyParameter p, double valor) => Poner(p, valor);
    public void Set(FamilyParameter p, ElementId valor) => Poner(p, valor);

    /// <summary>La fórmula que da el valor del parámetro en todos los tipos; null o vacía la quita.</summary>
    public void SetFormula(FamilyParameter p, string formula)
    {
        var antes = p.Formula;
        _doc.Cambio(() => p.Formula = antes);
        // Any non-blank text is stored as the formula with no syntax check. Revit throws for a
        // formula it cannot parse.
        p.Formula = string.IsNullOrWhiteSpace(formula) ? null : formula;
    }

    void Poner(FamilyParameter p, object valor)
    {
        if (_actual == null) throw new InvalidOperationException("La familia no tiene tipo actual.");
        if (p.IsDeterminedByFormula) throw new InvalidOperationException("El valor de «" + p.Definition.Name + "» lo da una fórmula.");
        var t = _actual;
        bool habia = t.Valores.TryGetValue(p, out var antes);
        _doc.Cambio(() => { if (habia) t.Valores[p] = antes; else t.Valores.Remove(p); });
        t.Valores[p] = valor;
    }
}

public class FamilyParameter
{
    internal FamilyParameter(Definition def, bool esDeEjemplar) { Definition = def; IsInstance = esDeEjemplar; }

    public Definition Definition { get; }
    public bool IsInstance { get; }
    public string Formula { get; internal set; }
    public bool IsDeterminedByFormula => Formula != null;

    public StorageType StorageType => Parametros.Almacen(Definition.GetDataType());
}

public class FamilyType
{
    internal readonly Dictionary<FamilyParameter, object> Valores = new();
    internal FamilyType(string nombre, FamilyType desde)
    {
        Name = nombre;
        if (desde != null) foreach (var kv in desde.Valores) Valores[kv.Key] = kv.Value;
    }

    public string Name { get; }
    public bool HasValue(FamilyParameter p) => Valores.ContainsKey(p);
    public string AsString(FamilyParameter p) => Valores.GetValueOrDefault(p) as string;
    public int? AsInteger(FamilyParameter p) => Valores.GetValueOrDefault(p) as int?;
    public double? AsDouble(FamilyParameter p) => Valores.GetValueOrDefault(p) as double?;
    public ElementId AsElementId(FamilyParameter p) => Valores.GetValueOrDefault(p) as ElementId;
    public string AsValueString(FamilyParameter p) =>
        AsDouble(p) is double d ? Pantalla.Texto(d, p.Definition.GetDataType()) : Valores.GetValueOrDefault(p)?.ToString();
}

public class FamilyTypeSet : ColeccionRevit<FamilyType>
{
    internal FamilyTypeSet(IEnumerable<FamilyType> tipos) : base(tipos) { }
}

public class FamilyParameterSet : ColeccionRevit<FamilyParameter>
{
    internal FamilyParameterSet(IEnumerable<FamilyParameter> ps) : base(ps) { }
}
