// Parte del sustituto de la API de Revit: parámetros de los elementos y sus definiciones.
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public abstract class Definition
{
    public abstract string Name { get; }
    public abstract ForgeTypeId GetDataType();
    public abstract ForgeTypeId GetGroupTypeId();
}

/// <summary>Definición de un parámetro del documento (de fábrica o de proyecto).</summary>
public class InternalDefinition : Definition
{
    readonly string _nombre;
    readonly ForgeTypeId _spec, _grupo;

    internal InternalDefinition(string nombre, ForgeTypeId spec, ForgeTypeId grupo, BuiltInParameter bip, ElementId id)
    {
        _nombre = nombre; _spec = spec; _grupo = grupo; BuiltInParameter = bip; Id = id;
    }

    public override string Name => _nombre;
    public override ForgeTypeId GetDataType() => _spec;
    public override ForgeTypeId GetGroupTypeId() => _grupo;
    public BuiltInParameter BuiltInParameter { get; }
    public ElementId Id { get; }
    /// <summary>
    /// This is always true in this stub. In Revit, some internal parameter definitions report
    /// false.
    /// </summary>
    public bool Visible => true;
}

/// <summary>Un parámetro de un elemento: su definición, cómo se guarda, si se puede escribir y su valor.</summary>
public partial class Parameter
{
    readonly Func<object> _leer;
    readonly Action<object> _escribir;

    internal Parameter(Element elemento, Definition definicion, StorageType almacen, Func<object> leer, Action<object> escribir)
    {
        Element = elemento; Definition = definicion; StorageType = almacen; _leer = leer; _escribir = escribir;
    }

    public Element Element { get; }
    public Definition Definition { get; }
    public StorageType StorageType { get; }
    public bool IsReadOnly => _escribir == null;
    public bool IsShared { get; internal set; }
    public ElementId Id => (Definition as InternalDefinition)?.Id ?? ElementId.InvalidElementId;
    public bool HasValue => _leer() != null;

    internal object Valor => _leer();

    public string AsString() => StorageType == StorageType.String ? (string)_leer() : null;
    public int AsInteger() => StorageType == StorageType.Integer ? (int)(_leer() ?? 0) : 0;
    public double AsDouble() => StorageType == StorageType.Double ? (double)(_leer() ?? 0.0) : 0;
    public ElementId AsElementId() => StorageType == StorageType.ElementId ? (ElementId)_leer() ?? ElementId.InvalidElementId : ElementId.InvalidElementId;

    /// <summary>El valor como lo enseña Revit: longitudes en mm, áreas en m², Sí/No, el nombre del elemento referido.</summary>
    public string AsValueString()
    {
        object v = _leer();
        if (v == null) return null;
        switch (StorageType)
        {
            case StorageType.Double: return Pantalla.Texto((double)v, Definition.GetDataType());
            case StorageType.Integer:
                return Definition.GetDataType() == SpecTypeId.Boolean.YesNo
                    ? ((int)v != 0 ? "Sí" : "No")
                    : ((int)v).ToString(CultureInfo.InvariantCulture);
            case StorageType.ElementId: return Element?.Document?.GetElement((ElementId)v)?.Name;
            default: return v as string;
        }
    }

    public bool Set(string valor) => Poner(StorageType.String, valor);
    public bool Set(int valor) => Poner(StorageType.Integer, valor);
    public bool Set(double valor) => Poner(StorageType.Double, valor);
    public bool Set(ElementId valor) => Poner(StorageType.ElementId, valor ?? ElementId.InvalidElementId);

    /// <summary>Escribe un texto en las unidades que ve el usuario («3000», «3 m», «1.5 m²», «Sí»).</summary>
    public bool SetValueString(string texto)
    {
        switch (StorageType)
        {
            case StorageType.Double:
                return Pantalla.Leer(texto, Definition.GetDataType(), out double d) && Set(d);
            case StorageType.Integer:
                string t = (texto ?? "").Trim();
                if (Definition.GetDataType() == SpecTypeId.Boolean.YesNo && (t == "Sí" || t == "No")) return Set(t == "Sí" ? 1 : 0);
                return int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && Set(i);
            case StorageType.String:
                return Set(texto);
            default:
                return false;
        }
    }

    bool Poner(StorageType tipo, object valor)
    {
        if (IsReadOnly) throw new InvalidOperationException("El parámetro «" + Definition.Name + "» es de solo lectura.");
        if (tipo != StorageType) return false;
        _escribir(valor);
        return true;
    }
}

/// <summary>Los parámetros de un elemento.</summary>
public class ParameterSet : ColeccionRevit<Parameter>
{
    internal ParameterSet(IEnumerable<Parameter> lista) : base(lista) { }
}

/// <summary>Nombre (como en un Revit en español), almacenamiento, tipo de dato y grupo de cada parámetro de fábrica.</summary>
internal static class Parametros
{
    record Ficha(string Nombre, StorageType Almacen, ForgeTypeId Spec, ForgeTypeId Grupo);

    static readonly Dictionary<BuiltInParameter, Ficha> Tabla = new();

    static void F(BuiltInParameter b, string n, StorageType s, ForgeTypeId spec, ForgeTypeId g) => Tabla[b] = new Ficha(n, s, spec, g);
    static void Texto(BuiltInParameter b, string n, ForgeTypeId g) => F(b, n, StorageType.String, SpecTypeId.String.Text, g);
    static void Largo(BuiltInParameter b, string n, ForgeTypeId g) => F(b, n, StorageType.Double, SpecTypeId.Length, g);
    static void Ref(BuiltInParameter b, string n, ForgeTypeId g) => F(b, n, StorageType.ElementId, new ForgeTypeId(), g);

    static Parametros()
    {
        var id = GroupTypeId.IdentityData; var res = GroupTypeId.Constraints; var cot = GroupTypeId.Geometry;
        Texto(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comentarios", id);
        Texto(BuiltInParameter.ALL_MODEL_MARK, "Marca", id);
        Texto(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS, "Comentarios de tipo", id);
        Texto(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM, "Nombre de familia", id);
        Texto(BuiltInParameter.SYMBOL_NAME_PARAM, "Nombre de tipo", id);
        Largo(BuiltInParameter.CURVE_ELEM_LENGTH, "Longitud", cot);
        F(BuiltInParameter.HOST_AREA_COMPUTED, "Área", StorageType.Double, SpecTypeId.Area, cot);
        F(BuiltInParameter.HOST_VOLUME_COMPUTED, "Volumen", StorageType.Double, SpecTypeId.Volume, cot);
        Largo(BuiltInParameter.LEVEL_ELEV, "Elevación", res);
        Texto(BuiltInParameter.DATUM_TEXT, "Nombre", id);
        Ref(BuiltInParameter.LEVEL_PARAM, "Nivel", res);
        Ref(BuiltInParameter.FAMILY_LEVEL_PARAM, "Nivel", res);
        Ref(BuiltInParameter.WALL_BASE_CONSTRAINT, "Restricción de base", res);
        Largo(BuiltInParameter.WALL_BASE_OFFSET, "Desfase de base", res);
        Ref(BuiltInParameter.WALL_HEIGHT_TYPE, "Restricción superior", res);
        Largo(BuiltInParameter.WALL_TOP_OFFSET, "Desfase superior", res);
        Largo(BuiltInParameter.WALL_USER_HEIGHT_PARAM, "Altura desconectada", res);
        F(BuiltInParameter.WALL_KEY_REF_PARAM, "Línea de ubicación", StorageType.Integer, SpecTypeId.Int.Integer, res);
        F(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT, "Estructural", StorageType.Integer, SpecTypeId.Boolean.YesNo, GroupTypeId.Structural);
        Largo(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, "Anchura", GroupTypeId.Construction);
        Largo(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM, "Desfase de altura desde nivel", res);
        Largo(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, "Grosor", cot);
        Largo(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, "Grosor predeterminado", GroupTypeId.Construction);
        Largo(BuiltInParameter.DOOR_WIDTH, "Anchura", cot);
        Largo(BuiltInParameter.DOOR_HEIGHT, "Altura", cot);
        Largo(BuiltInParameter.WINDOW_WIDTH, "Anchura", cot);
        Largo(BuiltInParameter.WINDOW_HEIGHT, "Altura", cot);
        Largo(BuiltInParameter.GENERIC_WIDTH, "Anchura", cot);
        Largo(BuiltInParameter.GENERIC_DEPTH, "Profundidad", cot);
        Largo(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM, "Altura de antepecho", res);
        Texto(BuiltInParameter.VIEW_NAME, "Nombre de vista", id);
        F(BuiltInParameter.VIEW_SCALE, "Escala de vista", StorageType.Integer, SpecTypeId.Int.Integer, GroupTypeId.Graphics);
        Ref(BuiltInParameter.VIEW_TEMPLATE, "Plantilla de vista", id);
        Texto(BuiltInParameter.PLAN_VIEW_LEVEL, "Nivel asociado", id);
        Texto(BuiltInParameter.SHEET_NUMBER, "Número de plano", id);
        Texto(BuiltInParameter.SHEET_NAME, "Nombre de plano", id);
        Texto(BuiltInParameter.ROOM_NAME, "Nombre", id);
        Texto(BuiltInParameter.ROOM_NUMBER, "Número", id);
        F(BuiltInParameter.ROOM_AREA, "Área", StorageType.Double, SpecTypeId.Area, cot);
        Largo(BuiltInParameter.ROOM_PERIMETER, "Perímetro", cot);
        Ref(BuiltInParameter.ROOM_LEVEL_ID, "Nivel", res);
        Ref(BuiltInParameter.ROOM_UPPER_LEVEL, "Límite superior", res);
        Largo(BuiltInParameter.ROOM_UPPER_OFFSET, "Desfase límite", res);
        Texto(BuiltInParameter.PROJECT_NAME, "Nombre de proyecto", id);
        Texto(BuiltInParameter.PROJECT_NUMBER, "Número de proyecto", id);
        Texto(BuiltInParameter.CLIENT_NAME, "Nombre del cliente", id);
        Texto(BuiltInParameter.PROJECT_ADDRESS, "Dirección del proyecto", id);
        Texto(BuiltInParameter.PROJECT_STATUS, "Estado del proyecto", id);
        Texto(BuiltInParameter.PROJECT_ISSUE_DATE, "Fecha de emisión del proyecto", id);
        Texto(BuiltInParameter.PROJECT_AUTHOR, "Autor", id);
        Texto(BuiltInParameter.PROJECT_ORGANIZATION_NAME, "Nombre de organización", id);
        Texto(BuiltInParameter.PROJECT_BUILDING_NAME, "Nombre del edificio", id);
        Texto(BuiltInParameter.TEXT_TEXT, "Texto", GroupTypeId.Text);
    }

    /// <summary>Cómo se guarda un valor de ese tipo de dato.</summary>
    internal static StorageType Almacen(ForgeTypeId s)
    {
        if (s == SpecTypeId.String.Text || s == SpecTypeId.String.MultilineText || s == SpecTypeId.String.Url) return StorageType.String;
        if (s == SpecTypeId.Int.Integer || s == SpecTypeId.Boolean.YesNo) return StorageType.Integer;
        return s == SpecTypeId.Reference.Material ? StorageType.ElementId : StorageType.Double;
    }

    internal static string Nombre(BuiltInParameter b) =>
        Tabla.TryGetValue(b, out var f) ? f.Nombre : throw new ArgumentException("Parámetro de fábrica desconocido: " + b);

    /// <summary>Un parámetro de fábrica de un elemento, con su lectura y (si no es de solo lectura) su escritura.</summary>
    internal static Parameter Crear(Element e, BuiltInParameter b, Func<object> leer, Action<object> escribir)
    {
        // Only the built-in parameters registered in the static constructor exist in this stub.
        // Any other BuiltInParameter makes this indexer throw KeyNotFoundException, while Revit
        // defines parameters for many more of them.
        var f = Tabla[b];
        var def = new InternalDefinition(f.Nombre, f.Spec, f.Grupo, b, new ElementId(b));
        return new Parameter(e, def, f.Almacen, leer, escribir);
    }
}
