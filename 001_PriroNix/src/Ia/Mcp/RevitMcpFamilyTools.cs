/*
 * Exposes seven tools for editing a Revit family document (.rfa/.rft): two read tools that list
 * parameters and types, and five write tools that add parameters or types, set a parameter value,
 * and draw a reference plane or a rectangular solid extrusion. BuildAll pairs each tool's name,
 * write flag and JSON schema with its handler. Each handler receives the Revit UIApplication and a
 * JObject of arguments. Every handler first calls Fam to get the active document and reject
 * anything that is not a family. Arguments are read through the lenient
 * StrArg/BoolArg/DblArg/PointXY helpers, and metre inputs are scaled by M_TO_FT before reaching
 * Revit. Every change to the model is wrapped in its own Transaction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp
{
    /// Herramientas MCP para el modo FAMILIAS (.rfa/.rft) de Revit.
    /// Todas exigen que el documento ACTIVO sea una familia (doc.IsFamilyDocument);
    /// si no, lanzan una excepción.
    /// Longitudes en metros (convertidas internamente a pies); valores yesno como bool;
    /// puntos como { x: m, y: m }.
    internal static class RevitMcpFamilyTools
    {
        /// <summary>
        /// Feet per metre (1 / 0.3048), because Revit stores lengths internally in feet. Example: 2
        /// m becomes about 6.5617 ft.
        /// </summary>
        private const double M_TO_FT = 3.280839895013123;

        // ----- registro (con json-schema para que la IA conozca los argumentos) -----
        public static List<McpTool> BuildAll()
        {
            // Builds a fresh list on each call, in a fixed order. IsWrite marks the five tools
            // that open a Transaction, while the two listing tools only read.
            var tools = new List<McpTool>();

            tools.Add(new McpTool
            {
                Name = "fam_list_parameters", IsWrite = false,
                Description = "[Familia .rfa/.rft] Lista los parámetros de la familia activa: nombre, tipo de dato, si es de ejemplar, fórmula y valor en el tipo actual.",
                InputSchema = NoArgs(),
                Run = FamListParameters
            });

            tools.Add(new McpTool
            {
                Name = "fam_list_types", IsWrite = false,
                Description = "[Familia .rfa/.rft] Lista los tipos de la familia activa (p.ej. 60x40, 80x50) y cuál es el tipo actual.",
                InputSchema = NoArgs(),
                Run = FamListTypes
            });

            // Only name and dataType are listed as required. isInstance defaults to false and
            // group defaults to General inside the handler.
            tools.Add(new McpTool
            {
                Name = "fam_add_parameter", IsWrite = true,
                Description = "[Familia .rfa/.rft] Crea un parámetro de familia. dataType: length, number, integer, text, yesno, area, volume, angle.",
                InputSchema = Schema(new[] { "name", "dataType" },
                    Prop("name", "string", "Nombre del parámetro."),
                    Prop("dataType", "string", "Tipo de dato: length | number | integer | text | yesno | area | volume | angle."),
                    Prop("isInstance", "boolean", "true = de ejemplar; false = de tipo (por defecto false)."),
                    Prop("group", "string", "Grupo (opcional): dimensions, text, data, general, identity, constraints, materials. Por defecto general.")),
                Run = FamAddParameter
            });

            tools.Add(new McpTool
            {
                Name = "fam_add_type", IsWrite = true,
                Description = "[Familia .rfa/.rft] Crea un nuevo tipo de familia y lo deja como tipo actual.",
                InputSchema = Schema(new[] { "name" },
                    Prop("name", "string", "Nombre del nuevo tipo (p.ej. '60x40').")),
                Run = FamAddType
            });

            // The schema declares value as a string, but FamSetParameterValue also accepts JSON
            // numbers and booleans and converts them itself.
            tools.Add(new McpTool
            {
                Name = "fam_set_parameter_value", IsWrite = true,
                Description = "[Familia .rfa/.rft] Da valor a un parámetro de la familia en el tipo actual. Longitudes en metros; números/enteros tal cual; yesno con true/false; texto como string.",
                InputSchema = Schema(new[] { "parameter", "value" },
                    Prop("parameter", "string", "Nombre del parámetro de familia."),
                    Prop("value", "string", "Valor a asignar (longitud en metros, o número/texto/true-false).")),
                Run = FamSetParameterValue
            });

            tools.Add(new McpTool
            {
                Name = "fam_create_reference_plane", IsWrite = true,
                Description = "[Familia .rfa/.rft] Crea un plano de referencia entre dos puntos (metros) en la vista activa.",
                InputSchema = Schema(new[] { "start", "end" },
                    PropPoint("start", "Punto inicial {x, y} en metros."),
                    PropPoint("end", "Punto final {x, y} en metros."),
                    Prop("name", "string", "Nombre del plano (opcional).")),
                Run = FamCreateReferencePlane
            });

            tools.Add(new McpTool
            {
                Name = "fam_create_extrusion", IsWrite = true,
                Description = "[Familia .rfa/.rft] Crea una extrusión sólida rectangular desde dos esquinas (metros) y una altura (metros), sobre el plano XY base.",
                InputSchema = Schema(new[] { "corner1", "corner2", "height" },
                    PropPoint("corner1", "Esquina 1 {x, y} en metros."),
                    PropPoint("corner2", "Esquina 2 {x, y} en metros (diagonal opuesta)."),
                    Prop("height", "number", "Altura/espesor de la extrusión en metros.")),
                Run = FamCreateExtrusion
            });

            return tools;
        }

        // ---------- LECTURA ----------
        private static object FamListParameters(UIApplication app, JObject a)
        {
            // Values are read from the current type. If the family has no current type, cur is
            // null, and every value and currentType come back null.
            Document fam = Fam(app);
            FamilyManager fm = fam.FamilyManager;
            FamilyType cur = fm.CurrentType;
            // Parameters are sorted by name, ignoring case. dataType reports the storage kind
            // (String, Integer, Double, ElementId), not the spec chosen in fam_add_parameter.
            var pars = fm.Parameters.Cast<FamilyParameter>()
                .OrderBy(p => p.Definition?.Name, StringComparer.OrdinalIgnoreCase)
                .Select(p => new
                {
                    name = p.Definition?.Name,
                    isInstance = p.IsInstance,
                    dataType = p.StorageType.ToString(),
                    formula = p.Formula,            // null si no lleva
                    value = ReadFamValue(cur, p)    // valor en el tipo actual
                })
                .ToList();
            return new { currentType = cur?.Name, count = pars.Count, parameters = pars };
        }

        private static object FamListTypes(UIApplication app, JObject a)
        {
            // Returns type names in the order the FamilyManager enumerates them, plus the current
            // type's name, or null if there is none.
            Document fam = Fam(app);
            FamilyManager fm = fam.FamilyManager;
            var types = fm.Types.Cast<FamilyType>().Select(t => t.Name).ToList();
            return new { currentType = fm.CurrentType?.Name, count = types.Count, types };
        }

        // ---------- ESCRITURA ----------
        private static object FamAddParameter(UIApplication app, JObject a)
        {
            // Only a blank name is rejected here. Duplicate or otherwise invalid names are left
            // for AddParameter to refuse, which aborts the transaction.
            Document fam = Fam(app);
            string pname = StrArg(a, "name");
            if (string.IsNullOrWhiteSpace(pname)) throw new ArgumentException("Falta 'name'.");
            bool isInstance = BoolArg(a, "isInstance", false);
            // An unknown or missing dataType silently becomes Number, and an unknown group becomes
            // General. A typo therefore still creates a parameter.
            ForgeTypeId spec = SpecFromString(StrArg(a, "dataType"));
            ForgeTypeId group = GroupFromString(StrArg(a, "group"));

            // Revit refuses model changes outside an open transaction. The transaction name uses
            // the parameter name, so the undo entry is identifiable.
            using (Transaction tx = new Transaction(fam, "MCP: parámetro familia '" + pname + "'"))
            {
                tx.Start();
                fam.FamilyManager.AddParameter(pname, group, spec, isInstance);
                tx.Commit();
            }
            return new { ok = true, name = pname, isInstance, dataType = spec.TypeId };
        }

        private static object FamAddType(UIApplication app, JObject a)
        {
            // A blank name is rejected before any transaction is opened, so nothing is written for
            // bad input.
            Document fam = Fam(app);
            string name = StrArg(a, "name");
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Falta 'name'.");
            using (Transaction tx = new Transaction(fam, "MCP: tipo de familia '" + name + "'"))
            {
                tx.Start();
                var ft = fam.FamilyManager.NewType(name);
                tx.Commit();
                // The result is built after Commit but inside the using block. ft?.Name guards
                // against NewType returning null.
                return new { ok = true, name = ft?.Name, isCurrent = true };
            }
        }

        private static object FamSetParameterValue(UIApplication app, JObject a)
        {
            // Sets one parameter on the current type. Validation happens before the transaction,
            // so a missing or formula-driven parameter never opens one.
            Document fam = Fam(app);
            FamilyManager fm = fam.FamilyManager;

            string pname = StrArg(a, "parameter");
            var valTok = a["value"];
            if (string.IsNullOrWhiteSpace(pname)) throw new ArgumentException("Falta 'parameter'.");
            if (valTok == null || valTok.Type == JTokenType.Null) throw new ArgumentException("Falta 'value'.");

            FamilyParameter fp = fm.get_Parameter(pname);
            if (fp == null) throw new InvalidOperationException("La familia no tiene el parámetro '" + pname + "'.");
            // Rejects both parameters that Revit reports as formula-driven and those carrying any
            // non-null formula text.
            if (fp.IsDeterminedByFormula || fp.Formula != null)
                throw new InvalidOperationException("'" + pname + "' está controlado por una fórmula; no se puede asignar valor directo.");

            using (Transaction tx = new Transaction(fam, "MCP: valor familia '" + pname + "'"))
            {
                tx.Start();
                // A family with no types gets one named "Tipo 1" so the value has a type to land
                // in. If types exist but none is current, the first enumerated type is made
                // current.
                if (fm.Types.IsEmpty) fm.NewType("Tipo 1");                      // debe haber al menos un tipo
                else if (fm.CurrentType == null) fm.CurrentType = fm.Types.Cast<FamilyType>().First();

                // Un número JSON se escribe con punto, sea cual sea la cultura de Revit.
                string raw = valTok.Type == JTokenType.Boolean ? ((bool)valTok ? "1" : "0")
                    : valTok is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : valTok.ToString();
                // raw is the text form of the value. Booleans become "1"/"0", scalar JSON values
                // use invariant culture (so 2.5 is "2.5" in any Revit locale), and objects or
                // arrays become their JSON text.
                switch (fp.StorageType)
                {
                    case StorageType.String:
                        fm.Set(fp, raw);
                        break;
                    // Yes/no parameters are stored as integers. A JSON true becomes "True" via
                    // ToString, which bool.TryParse accepts and stores as 1. Anything else must
                    // parse as an invariant integer, or the exception aborts the change.
                    case StorageType.Integer:
                        // Revit usa 1/0 para yesno; admitir true/false también
                        if (bool.TryParse(valTok.ToString(), out bool bv)) fm.Set(fp, bv ? 1 : 0);
                        else fm.Set(fp, int.Parse(raw, CultureInfo.InvariantCulture));
                        break;
                    case StorageType.Double:
                        // NumberStyles.Any allows signs, exponents and surrounding spaces.
                        // Example: "2.5" parses to 2.5.
                        double d = double.Parse(raw, NumberStyles.Any, CultureInfo.InvariantCulture);
                        // Only Length specs are scaled, so 2.5 m is stored as about 8.2021 ft.
                        // Area, volume, angle and plain numbers are passed through unconverted.
                        if (IsLengthParam(fp)) d *= M_TO_FT;          // metros -> pies internos
                        fm.Set(fp, d);
                        break;
                    case StorageType.ElementId:
                        // The text is parsed as a raw element id number, without a culture
                        // argument.
                        fm.Set(fp, new ElementId(long.Parse(raw)));
                        break;
                    default:
                        throw new NotSupportedException("Tipo no soportado: " + fp.StorageType);
                }
                tx.Commit();
            }
            return new { ok = true, parameter = pname, currentType = fm.CurrentType?.Name };
        }

        // ---------- LÍNEA ----------
        private static object FamCreateReferencePlane(UIApplication app, JObject a)
        {
            // Both points are required. A missing x or y inside a point defaults to 0.
            Document fam = Fam(app);
            var (x1, y1) = PointXY(a, "start");
            var (x2, y2) = PointXY(a, "end");
            string name = StrArg(a, "name");

            View view = fam.ActiveView;   // el plano se crea en la vista activa
            if (view == null) throw new InvalidOperationException("No hay vista activa para dibujar el plano.");

            ReferencePlane rp;
            using (Transaction tx = new Transaction(fam, "MCP: plano de referencia"))
            {
                tx.Start();
                // The plane runs through the two points at z = 0, converted from metres to feet.
                // The cut vector is BasisZ, so the plane stands vertically along the drawn line in
                // the given view.
                rp = fam.FamilyCreate.NewReferencePlane(    // FamilyCreate vive en Autodesk.Revit.Creation
                    new XYZ(x1 * M_TO_FT, y1 * M_TO_FT, 0),
                    new XYZ(x2 * M_TO_FT, y2 * M_TO_FT, 0),
                    XYZ.BasisZ, view);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // If the requested name is rejected, the exception is swallowed and the plane
                    // keeps the name Revit assigned. The returned name shows which one was kept.
                    try { rp.Name = name; } catch { /* nombre en uso o inválido: se queda el auto */ }
                }
                tx.Commit();
            }
            // Returns the element id as its numeric value, along with the name the plane actually
            // ended up with.
            return new { ok = true, id = rp.Id.Value, name = rp.Name };
        }

        // ---------- EXTRUSIÓN ----------
        private static object FamCreateExtrusion(UIApplication app, JObject a)
        {
            // Height is read with NaN as the default, so a missing height can be told apart from a
            // real number.
            Document fam = Fam(app);
            var (x1, y1) = PointXY(a, "corner1");
            var (x2, y2) = PointXY(a, "corner2");
            double hM = DblArg(a, "height", double.NaN);   // metros
            // Only a missing or near-zero height is rejected. A negative value is passed to
            // NewExtrusion as is, after conversion.
            if (double.IsNaN(hM) || Math.Abs(hM) < 1e-9)
                throw new ArgumentException("Falta 'height' (metros) o es 0.");
            // Corners sharing an x or a y would give a zero-width profile, so they are refused
            // before any transaction opens.
            if (Math.Abs(x2 - x1) < 1e-9 || Math.Abs(y2 - y1) < 1e-9)
                throw new ArgumentException("Las esquinas no forman un rectángulo (x o y iguales).");

            // Min/max makes the corner order irrelevant. Example: corner1 (2, 1) and corner2 (0,
            // 0) give x 0..6.5617 ft and y 0..3.2808 ft.
            double minX = Math.Min(x1, x2) * M_TO_FT, maxX = Math.Max(x1, x2) * M_TO_FT;
            double minY = Math.Min(y1, y2) * M_TO_FT, maxY = Math.Max(y1, y2) * M_TO_FT;
            double h = hM * M_TO_FT;

            Extrusion ext;
            using (Transaction tx = new Transaction(fam, "MCP: extrusión de familia"))
            {
                tx.Start();
                // Perfil rectangular horizontal (plano XY) en z = 0 (origen de la familia).
                XYZ p1 = new XYZ(minX, minY, 0), p2 = new XYZ(maxX, minY, 0);
                XYZ p3 = new XYZ(maxX, maxY, 0), p4 = new XYZ(minX, maxY, 0);
                // Four lines in a closed chain p1→p2→p3→p4→p1, each starting where the previous
                // one ends. They form the single outer loop of the profile.
                CurveArray loop = new CurveArray();
                loop.Append(Line.CreateBound(p1, p2));
                loop.Append(Line.CreateBound(p2, p3));
                loop.Append(Line.CreateBound(p3, p4));
                loop.Append(Line.CreateBound(p4, p1));
                CurveArrArray prof = new CurveArrArray();
                prof.Append(loop);

                // Plano del perfil: XY en el origen de la familia.
                Plane plane = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, XYZ.Zero);
                // The profile and the sketch plane both lie on the XY plane through the family
                // origin. The profile curves must lie on this sketch plane.
                SketchPlane sp = SketchPlane.Create(fam, plane);

                // IsSolid=true; la extrusión parte de z=0 (el origen de la familia).
                ext = fam.FamilyCreate.NewExtrusion(true, prof, sp, h);
                tx.Commit();
            }
            // heightM echoes the metre value that was received, not the feet value sent to Revit.
            return new { ok = true, id = ext.Id.Value, heightM = hM };
        }

        // ---------- helpers ----------
        private static Document Fam(UIApplication app)
        {
            // Fails when no document is open, and when the active one is a project rather than a
            // family. This gives each tool a clear message instead of a failure inside
            // FamilyManager.
            Document doc = app?.ActiveUIDocument?.Document;
            if (doc == null) throw new InvalidOperationException("No hay ningún documento abierto en Revit.");
            if (!doc.IsFamilyDocument)
                throw new InvalidOperationException(
                    "Esta herramienta es para FAMILIAS (.rfa/.rft). El documento ACTIVO es un proyecto — " +
                    "abre/activa una familia en el Editor de familias, o usa las herramientas de proyecto.");
            return doc;
        }

        private static bool IsLengthParam(FamilyParameter p)
        {
            // Any exception while reading the data type, such as a missing Definition, is treated
            // as "not a length", so the value goes in unscaled.
            try { return p.Definition.GetDataType() == SpecTypeId.Length; }
            catch { return false; }
        }

        /// Valor legible del parámetro para el tipo actual de la familia.
        private static string ReadFamValue(FamilyType ft, FamilyParameter p)
        {
            // Returns null for no current type, for an unset value, or when reading throws. The
            // listing therefore never fails because of one bad parameter.
            if (ft == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:    return ft.AsString(p);
                    case StorageType.Integer:   return ft.AsInteger(p)?.ToString(CultureInfo.InvariantCulture);
                    // Prefers Revit's display string, which carries units and formatting. It falls
                    // back to the raw internal double, in feet for lengths.
                    case StorageType.Double:    return ft.AsValueString(p) ?? ft.AsDouble(p)?.ToString(CultureInfo.InvariantCulture);
                    case StorageType.ElementId: return ft.AsValueString(p);
                }
            }
            catch { }
            return null;
        }

        /// dataType en minúsculas simples -> SpecTypeId (Revit 2022+ "tipificados").
        private static ForgeTypeId SpecFromString(string s)
        {
            // Matching ignores case and surrounding spaces, and "bool" is accepted as an alias of
            // "yesno".
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "length":  return SpecTypeId.Length;
                case "number":  return SpecTypeId.Number;
                case "integer": return SpecTypeId.Int.Integer;
                case "text":    return SpecTypeId.String.Text;
                case "bool":
                case "yesno":   return SpecTypeId.Boolean.YesNo;
                case "area":    return SpecTypeId.Area;
                case "volume":  return SpecTypeId.Volume;
                case "angle":   return SpecTypeId.Angle;
                // Null, empty and unrecognised strings all fall back to Number.
                default:        return SpecTypeId.Number;
            }
        }

        private static ForgeTypeId GroupFromString(string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                // "dimensions" maps to the Geometry group. Anything not listed, including
                // "general" and null, falls to the default below.
                case "dimensions":  return GroupTypeId.Geometry;     // "Dimensiones"
                case "text":        return GroupTypeId.Text;
                case "data":        return GroupTypeId.Data;
                case "identity":    return GroupTypeId.IdentityData;
                case "constraints": return GroupTypeId.Constraints;
                case "materials":   return GroupTypeId.Materials;
                default:            return GroupTypeId.General;      // "Otros"
            }
        }

        private static string StrArg(JObject a, string key)
        {
            // A null argument object or key yields null. Non-string tokens come back as text, so a
            // number 5 becomes "5".
            var t = a?[key];
            return (t != null && t.Type != JTokenType.Null) ? t.ToString() : null;
        }

        private static bool BoolArg(JObject a, string key, bool def)
        {
            var t = a?[key];
            // A missing or null key gives def. Booleans are used directly, and strings like
            // "true"/"False" are parsed. Any other text also gives def.
            if (t == null || t.Type == JTokenType.Null) return def;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            bool v; return bool.TryParse(t.ToString(), out v) ? v : def;
        }

        private static double DblArg(JObject a, string key, double def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // First tries Newtonsoft's direct conversion. If that throws, it parses the token's
            // text with invariant culture, and returns def if both fail.
            try { return (double)t; }
            catch { double v; return double.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out v) ? v : def; }
        }

        private static (double x, double y) PointXY(JObject a, string key)
        {
            // A missing key or a non-object value (for example an array) throws. A point object
            // without x or y uses 0 for the absent coordinate.
            var o = a?[key] as JObject;
            if (o == null) throw new ArgumentException("Falta el punto '" + key + "' (se espera {x, y}).");
            return (DblArg(o, "x", 0), DblArg(o, "y", 0));
        }

        // ---------- ayudantes de esquema ----------
        private static JObject NoArgs() =>
            new JObject { ["type"] = "object", ["properties"] = new JObject() };

        /// <summary>
        /// One schema property carrying only a JSON type and a description.
        /// </summary>
        private static JProperty Prop(string name, string type, string description) =>
            new JProperty(name, new JObject { ["type"] = type, ["description"] = description });

        /// <summary>
        /// The point schema lists x and y as numbers but marks neither as required, matching
        /// PointXY's default of 0.
        /// </summary>
        private static JProperty PropPoint(string name, string description) =>
            new JProperty(name, new JObject
            {
                ["type"] = "object",
                ["description"] = description,
                ["properties"] = new JObject
                {
                    ["x"] = new JObject { ["type"] = "number" },
                    ["y"] = new JObject { ["type"] = "number" }
                }
            });

        private static JObject Schema(string[] required, params JProperty[] props)
        {
            // Properties are added in the order given. Adding the same name twice makes
            // JObject.Add throw.
            var p = new JObject();
            foreach (var pr in props) p.Add(pr);
            var o = new JObject { ["type"] = "object", ["properties"] = p };
            // The "required" array is emitted only when there is at least one required name.
            if (required != null && required.Length > 0) o["required"] = new JArray(required);
            return o;
        }
    }
}
