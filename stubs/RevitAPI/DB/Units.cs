// Parte del sustituto de la API de Revit: tipos de dato, grupos y unidades (ForgeTypeId).
using System.Globalization;
using System.Text.RegularExpressions;

namespace Autodesk.Revit.DB;

/// <summary>Identificador de especificación, grupo o unidad; igualdad por su TypeId.</summary>
public class ForgeTypeId : IEquatable<ForgeTypeId>
{
    public ForgeTypeId() : this("") { }
    public ForgeTypeId(string typeId) { TypeId = typeId ?? ""; }
    internal ForgeTypeId(string typeId, string etiqueta, double factor = 1) : this(typeId) { Etiqueta = etiqueta; Factor = factor; }

    public string TypeId { get; }
    internal string Etiqueta { get; }
    /// <summary>Unidades: cuántas de esta unidad caben en la unidad interna.</summary>
    internal double Factor { get; } = 1;

    public bool Empty() => TypeId.Length == 0;
    public bool Equals(ForgeTypeId o) => o is not null && o.TypeId == TypeId;
    public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
    public override int GetHashCode() => TypeId.GetHashCode();
    public override string ToString() => TypeId;
    public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
}

public static class SpecTypeId
{
    static ForgeTypeId S(string id, string etiqueta) => new ForgeTypeId("autodesk.spec.aec:" + id + "-2.0.0", etiqueta);
    public static ForgeTypeId Length { get; } = S("length", "Longitud");
    public static ForgeTypeId Area { get; } = S("area", "Área");
    public static ForgeTypeId Volume { get; } = S("volume", "Volumen");
    public static ForgeTypeId Angle { get; } = S("angle", "Ángulo");
    public static ForgeTypeId Number { get; } = new ForgeTypeId("autodesk.spec:spec.float64-2.0.0", "Número");
    public static ForgeTypeId Currency { get; } = S("currency", "Moneda");
    public static ForgeTypeId Mass { get; } = S("mass", "Masa");

    public static class String
    {
        public static ForgeTypeId Text { get; } = new ForgeTypeId("autodesk.spec:spec.string-2.0.0", "Texto");
        public static ForgeTypeId MultilineText { get; } = S("multilineText", "Texto multilínea");
        public static ForgeTypeId Url { get; } = new ForgeTypeId("autodesk.spec.string:url-2.0.0", "URL");
    }
    public static class Int
    {
        public static ForgeTypeId Integer { get; } = new ForgeTypeId("autodesk.spec:spec.int64-2.0.0", "Entero");
    }
    public static class Boolean
    {
        public static ForgeTypeId YesNo { get; } = new ForgeTypeId("autodesk.spec:spec.bool-1.0.0", "Sí/No");
    }
    public static class Reference
    {
        public static ForgeTypeId Material { get; } = new ForgeTypeId("autodesk.spec.reference:material-1.0.0", "Material");
    }
}

public static class GroupTypeId
{
    static ForgeTypeId G(string id, string etiqueta) => new ForgeTypeId("autodesk.parameter.group:" + id + "-1.0.0", etiqueta);
    public static ForgeTypeId IdentityData { get; } = G("identityData", "Datos de identidad");
    public static ForgeTypeId Text { get; } = G("text", "Texto");
    public static ForgeTypeId Geometry { get; } = G("geometry", "Cotas");
    public static ForgeTypeId Constraints { get; } = G("constraints", "Restricciones");
    public static ForgeTypeId Materials { get; } = G("materials", "Materiales y acabados");
    public static ForgeTypeId Graphics { get; } = G("graphics", "Gráficos");
    public static ForgeTypeId General { get; } = new ForgeTypeId("", "Otros");
    public static ForgeTypeId Ifc { get; } = G("ifc", "Parámetros IFC");
    public static ForgeTypeId Phasing { get; } = G("phasing", "Fases");
    public static ForgeTypeId Structural { get; } = G("structural", "Estructura");
    public static ForgeTypeId Data { get; } = G("data", "Datos");
    public static ForgeTypeId Construction { get; } = G("construction", "Construcción");
}

public static class UnitTypeId
{
    const double FT = 0.3048;
    static ForgeTypeId U(string id, string simbolo, double factor) => new ForgeTypeId("autodesk.unit.unit:" + id + "-1.0.1", simbolo, factor);
    public static ForgeTypeId Feet { get; } = U("feet", "'", 1);
    public static ForgeTypeId Meters { get; } = U("meters", "m", FT);
    public static ForgeTypeId Centimeters { get; } = U("centimeters", "cm", FT * 100);
    public static ForgeTypeId Millimeters { get; } = U("millimeters", "mm", FT * 1000);
    public static ForgeTypeId SquareFeet { get; } = U("squareFeet", "ft²", 1);
    public static ForgeTypeId SquareMeters { get; } = U("squareMeters", "m²", FT * FT);
    public static ForgeTypeId CubicFeet { get; } = U("cubicFeet", "ft³", 1);
    public static ForgeTypeId CubicMeters { get; } = U("cubicMeters", "m³", FT * FT * FT);
    public static ForgeTypeId Radians { get; } = U("radians", "rad", 1);
    public static ForgeTypeId Degrees { get; } = U("degrees", "°", 180 / Math.PI);
    public static ForgeTypeId Kilograms { get; } = U("kilograms", "kg", 1);
    public static ForgeTypeId General { get; } = U("general", "", 1);
}

public static class UnitUtils
{
    public static double ConvertFromInternalUnits(double valor, ForgeTypeId unidad) => valor * Factor(unidad);
    public static double ConvertToInternalUnits(double valor, ForgeTypeId unidad) => valor / Factor(unidad);

    static double Factor(ForgeTypeId u)
    {
        // Only the instances built by UnitTypeId carry a label and a factor. A ForgeTypeId made
        // through the public constructor from the same TypeId string throws here even though it
        // compares equal, while Revit converts such an identifier normally.
        if (u?.Etiqueta == null) throw new ArgumentException("Unidad desconocida: " + u);
        return u.Factor;
    }
}

public static class LabelUtils
{
    public static string GetLabelForSpec(ForgeTypeId spec) => Etiqueta(spec);
    public static string GetLabelForGroup(ForgeTypeId grupo) => Etiqueta(grupo);

    /// <summary>
    /// The same limit as in UnitUtils applies: a spec or group rebuilt from its TypeId string has
    /// no label here and throws, while Revit resolves the identifier. The labels in this stub are
    /// fixed Spanish text, whatever the interface language.
    /// </summary>
    static string Etiqueta(ForgeTypeId id) =>
        id?.Etiqueta ?? throw new ArgumentException("No es un identificador válido: " + id);
}

/// <summary>Unidades del proyecto: las de una plantilla métrica (mm, m², m³, grados).</summary>
public class Units
{
    /// <summary>
    /// Every project gets the same fixed units here, whatever was set: millimetres, square and
    /// cubic metres, degrees and kilograms, and the general unit for any other spec. Revit returns
    /// the document's own format options and rejects a spec that is not measurable.
    /// </summary>
    public FormatOptions GetFormatOptions(ForgeTypeId spec) => new FormatOptions(Pantalla.UnidadDe(spec));
}

public class FormatOptions
{
    readonly ForgeTypeId _unidad;
    public FormatOptions(ForgeTypeId unidad) { _unidad = unidad; }
    public ForgeTypeId GetUnitTypeId() => _unidad;
}

/// <summary>Paso de unidades internas a las que ve el usuario (y vuelta) para AsValueString/SetValueString.</summary>
internal static class Pantalla
{
    internal static ForgeTypeId UnidadDe(ForgeTypeId spec) =>
        spec == SpecTypeId.Length ? UnitTypeId.Millimeters :
        spec == SpecTypeId.Area ? UnitTypeId.SquareMeters :
        spec == SpecTypeId.Volume ? UnitTypeId.CubicMeters :
        spec == SpecTypeId.Angle ? UnitTypeId.Degrees :
        spec == SpecTypeId.Mass ? UnitTypeId.Kilograms : UnitTypeId.General;

    internal static string Texto(double interno, ForgeTypeId spec)
    {
        var u = UnidadDe(spec);
        double v = UnitUtils.ConvertFromInternalUnits(interno, u);
        if (u == UnitTypeId.Millimeters) return v.ToString("0", CultureInfo.InvariantCulture);
        string n = v.ToString("0.00", CultureInfo.InvariantCulture);
        return u.Etiqueta.Length == 0 ? n : u == UnitTypeId.Degrees ? n + "°" : n + " " + u.Etiqueta;
    }

    static readonly Regex RxValor = new Regex(@"^\s*([-+]?\d+(?:[.,]\d+)?)\s*([^\d\s]*)\s*$");

    /// <summary>Un texto como «3000», «3 m», «20 cm» o «1.5 m²» en unidades internas; false si no se entiende.</summary>
    internal static bool Leer(string texto, ForgeTypeId spec, out double interno)
    {
        interno = 0;
        var m = RxValor.Match(texto ?? "");
        if (!m.Success) return false;
        double v = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        string s = m.Groups[2].Value.Replace("2", "²").Replace("3", "³");
        var u = s.Length == 0 ? UnidadDe(spec) : UnidadPorSimbolo(s, spec);
        if (u == null) return false;
        interno = UnitUtils.ConvertToInternalUnits(v, u);
        return true;
    }

    static ForgeTypeId UnidadPorSimbolo(string s, ForgeTypeId spec)
    {
        var candidatas = spec == SpecTypeId.Length ? new[] { UnitTypeId.Millimeters, UnitTypeId.Centimeters, UnitTypeId.Meters, UnitTypeId.Feet }
            : spec == SpecTypeId.Area ? new[] { UnitTypeId.SquareMeters, UnitTypeId.SquareFeet }
            : spec == SpecTypeId.Volume ? new[] { UnitTypeId.CubicMeters, UnitTypeId.CubicFeet }
            : spec == SpecTypeId.Angle ? new[] { UnitTypeId.Degrees, UnitTypeId.Radians }
            : Array.Empty<ForgeTypeId>();
        return candidatas.FirstOrDefault(u => u.Etiqueta == s || (s == "ft" && u == UnitTypeId.Feet));
    }
}
