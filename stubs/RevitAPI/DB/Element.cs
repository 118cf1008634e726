// Parte del sustituto de la API de Revit: el elemento, los tipos, las categorías y la ubicación.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>
/// Un elemento del modelo en memoria. Sus parámetros de fábrica los declara cada clase en
/// <see cref="DefinirParametros"/>; los valores guardados viven en <see cref="Valores"/> y cada
/// cambio se apunta en la transacción abierta para poder deshacerlo.
/// </summary>
public partial class Element
{
    static readonly char[] Prohibidos = "\\:{}[]|;<>?`~".ToCharArray();

    string _nombre;
    List<Parameter> _parametros;
    internal Dictionary<BuiltInParameter, object> Valores = new();
    internal BuiltInCategory Bic = BuiltInCategory.INVALID;
    internal ElementId TipoId = ElementId.InvalidElementId;

    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public Document Document { get; internal set; }
    public bool IsValidObject => Document != null && Document.GetElement(Id) == this;
    public virtual Category Category => Document?.Categoria(Bic);
    public virtual ElementId LevelId => ElementId.InvalidElementId;
    public virtual Location Location => null;
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    public ElementId GetTypeId() => TipoId;

    /// <summary>El nombre; donde Revit lo exige único, el duplicado lanza ArgumentException.</summary>
    public virtual string Name
    {
        get => _nombre;
        set => PonerNombre(value);
    }

    public ElementId ChangeTypeId(ElementId tipo)
    {
        if (Document?.GetElement(tipo) is not ElementType t || t.Bic != Document.GetElement(TipoId)?.Bic)
            throw new ArgumentException("El tipo no vale para este elemento.");
        var antes = TipoId;
        Registrar(() => TipoId = antes);
        TipoId = tipo;
        return Id;
    }

    public ParameterSet Parameters => new ParameterSet(Todos());
    public IList<Parameter> GetOrderedParameters() => Todos().ToList();
    public Parameter LookupParameter(string nombre) => Todos().FirstOrDefault(p => p.Definition.Name == nombre);
    public Parameter get_Parameter(BuiltInParameter bip) =>
        Todos().FirstOrDefault(p => (p.Definition as InternalDefinition)?.BuiltInParameter == bip && bip != BuiltInParameter.INVALID);

    /// <summary>
    /// This returns null for every element unless a subclass overrides it, unlike Revit, which
    /// gives the geometry of model elements.
    /// </summary>
    public virtual GeometryElement get_Geometry(Options opciones) => null;
    public GeometryObject GetGeometryObjectFromReference(Reference r) => r?.Objeto;

    // ----- solo del sustituto -----

    internal IEnumerable<Parameter> Todos()
    {
        if (_parametros == null)
        {
            var lista = new List<Parameter>();
            DefinirParametros(lista);
            _parametros = lista;
        }
        return _parametros.Concat(Document?.ParametrosDeProyecto(this) ?? Enumerable.Empty<Parameter>());
    }

    /// <summary>Los parámetros de fábrica de la clase.</summary>
    internal virtual void DefinirParametros(List<Parameter> p) { }

    /// <summary>Los elementos de los que depende: si alguno se borra, este también.</summary>
    internal virtual IEnumerable<ElementId> Dependencias()
    {
        yield return TipoId;
        yield return OwnerViewId;
        yield return LevelId;
    }

    /// <summary>Si el nombre de <paramref name="otro"/> cuenta como duplicado del de este.</summary>
    internal virtual bool CompiteEnNombre(Element otro) => false;

    /// <summary>Comentarios y Marca, los de todo elemento de modelo.</summary>
    internal void Identidad(List<Parameter> p)
    {
        p.Add(Guardado(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS));
        p.Add(Guardado(BuiltInParameter.ALL_MODEL_MARK));
    }

    internal T Leer<T>(BuiltInParameter b) => Valores.TryGetValue(b, out var v) && v != null ? (T)v : default;

    internal void Escribir(BuiltInParameter b, object v)
    {
        bool habia = Valores.TryGetValue(b, out var antes);
        Registrar(() => { if (habia) Valores[b] = antes; else Valores.Remove(b); });
        Valores[b] = v;
    }

    internal Parameter Guardado(BuiltInParameter b, bool soloLectura = false) =>
        Parametros.Crear(this, b, () => Valores.GetValueOrDefault(b), soloLectura ? null : v => Escribir(b, v));

    internal Parameter Calculado(BuiltInParameter b, Func<object> leer, Action<object> escribir = null) =>
        Parametros.Crear(this, b, leer, escribir);

    /// <summary>Apunta cómo deshacer un cambio (exige una transacción abierta si el elemento ya está en el modelo).</summary>
    internal void Registrar(Action deshacer)
    {
        if (Document != null && Id != ElementId.InvalidElementId) Document.Cambio(deshacer);
    }

    internal void PonerNombre(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre) || nombre.IndexOfAny(Prohibidos) >= 0)
            throw new ArgumentException("El nombre «" + nombre + "» no es válido.");
        if (Document != null && Document.Elementos.Any(e => e != this && e.Name == nombre && CompiteEnNombre(e)))
            throw new ArgumentException("El nombre «" + nombre + "» ya está en uso.");
        var antes = _nombre;
        Registrar(() => _nombre = antes);
        _nombre = nombre;
    }

    /// <summary>Copia suelta del elemento (sin id ni documento), para duplicar tipos.</summary>
    internal virtual Element Clonar()
    {
        var c = (Element)MemberwiseClone();
        c._parametros = null;
        c.Id = ElementId.InvalidElementId;
        c.Document = null;
        c.Valores = new Dictionary<BuiltInParameter, object>(Valores);
        c.ValoresDeProyecto = new Dictionary<Definition, object>(ValoresDeProyecto);
        return c;
    }
}

/// <summary>Un tipo: su familia (de sistema o cargada) y la posibilidad de duplicarlo.</summary>
public partial class ElementType : Element
{
    internal string Familia;

    public virtual string FamilyName => Familia;

    public ElementType Duplicate(string nombre)
    {
        if (Document.Elementos.Any(e => e.Name == nombre && CompiteEnNombre(e)))
            throw new ArgumentException("El nombre «" + nombre + "» ya está en uso.");
        var copia = (ElementType)Clonar();
        copia.Name = nombre;
        return Document.Agregar(copia);
    }

    internal override bool CompiteEnNombre(Element otro) =>
        otro is ElementType t && t.GetType() == GetType() && t.Bic == Bic && t.FamilyName == FamilyName;

    internal override void DefinirParametros(List<Parameter> p)
    {
        p.Add(Calculado(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, () => FamilyName));
        p.Add(Calculado(BuiltInParameter.SYMBOL_NAME_PARAM, () => Name));
        p.Add(Guardado(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS));
    }

    // Un tipo no depende de nivel ni de vista.
    internal override IEnumerable<ElementId> Dependencias() => Enumerable.Empty<ElementId>();
}

public partial class Category
{
    internal Category(BuiltInCategory bic, string nombre, CategoryType tipo, bool admiteParametros)
    {
        BuiltInCategory = bic; Name = nombre; CategoryType = tipo; AllowsBoundParameters = admiteParametros;
        Id = new ElementId(bic);
    }

    public ElementId Id { get; }
    public string Name { get; }
    public CategoryType CategoryType { get; }
    public bool AllowsBoundParameters { get; }
    public BuiltInCategory BuiltInCategory { get; }

    public static Category GetCategory(Document doc, ElementId id) => doc.Settings.Categories.FirstOrDefault(c => c.Id == id);
    public static Category GetCategory(Document doc, BuiltInCategory bic) => doc.Categoria(bic);
}

public partial class Categories : ColeccionRevit<Category>
{
    internal Categories(List<Category> lista) : base(lista) { }
    public Category get_Item(BuiltInCategory bic) => Lista.FirstOrDefault(c => c.BuiltInCategory == bic);
    public Category get_Item(string nombre) => Lista.FirstOrDefault(c => c.Name == nombre);
}

public class CategorySet : ColeccionRevit<Category>
{
    public bool Contains(Category c) => c != null && Lista.Any(x => x.Id == c.Id);
    public bool Insert(Category c) { if (Contains(c)) return false; Lista.Add(c); return true; }
}

public class Settings
{
    internal Settings(Categories categorias) { Categories = categorias; }
    public Categories Categories { get; }
}

public abstract class Location
{
    internal Element Duenio;
    public abstract bool Move(XYZ desplazamiento);

    /// <summary>Apunta cómo volver a <paramref name="antes"/> y devuelve el valor nuevo (que no puede ser null).</summary>
    internal T Cambiar<T>(T antes, T nuevo, Action<T> poner) where T : class
    {
        Duenio?.Registrar(() => poner(antes));
        return nuevo ?? throw new ArgumentNullException(nameof(nuevo));
    }
}

public class LocationCurve : Location
{
    Curve _curva;
    internal LocationCurve(Element duenio, Curve curva) { Duenio = duenio; _curva = curva; }

    public Curve Curve
    {
        get => _curva;
        set => _curva = Cambiar(_curva, value, v => _curva = v);
    }

    public override bool Move(XYZ d) { Curve = Curve.CreateTransformed(Transform.CreateTranslation(d)); return true; }
}

public class LocationPoint : Location
{
    XYZ _punto;
    internal LocationPoint(Element duenio, XYZ punto) { Duenio = duenio; _punto = punto; }

    public XYZ Point
    {
        get => _punto;
        set => _punto = Cambiar(_punto, value, v => _punto = v);
    }

    public override bool Move(XYZ d) { Point = Point + d; return true; }
}
