/*
 * Provides two read-only Revit tools for taking off quantities from a category, one that lists
 * what can be measured and filtered and one that sums the chosen measure into sorted rows.
 * BuildAll packages both with their JSON input schemas, and each tool's Run delegate resolves the
 * active project document and the category, then gathers the category's instances through
 * Elementos. Measurement flows through Medir, which tries native parameters, curve geometry and
 * name matches, converts internal units and rounds to three decimals. Grouping and filtering read
 * parameter values as text through ValorDe and Texto, and compare names after Pelar strips accents
 * and case.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp
{
    // ═══════════════════════════════════════════════════════════════════════════════════════════════
    //  EL BOTÓN «METRADO» — los dos gestos que lo componen
    //
    //   · list_takeoff_parameters → «Qué quieres metrar y por qué criterio»: las medidas con valor
    //     real en la categoría (m², m³, ml, kg, unidades) y los parámetros por los que se puede
    //     filtrar o agrupar, con sus valores existentes y cuántos elementos hay de cada uno.
    //   · quantity_takeoff        → «El metrado»: suma la medida pedida por tipo/nivel/parámetro y
    //     la devuelve ya ordenada, con el total. Es de solo lectura y se puede volver a llamar para
    //     ACTUALIZAR: las cantidades son las de Revit en ese instante.
    // ═══════════════════════════════════════════════════════════════════════════════════════════════
    internal static partial class RevitMcpTakeoffTools
    {
        // Cuántos elementos se miran para contar valores posibles.
        private const int MUESTRA = 4000;

        /// <summary>
        /// Builds a fresh list of tool descriptors on each call; each Run delegate receives the
        /// UIApplication and the raw JSON arguments and returns an anonymous object as the result.
        /// </summary>
        public static List<McpTool> BuildAll()
        {
            List<McpTool> t = new List<McpTool>();

            // Only 'category' is required; when the other arguments are absent or null, maxValues
            // falls back to 40 and includeTypeParameters to true inside ListTakeoffParameters.
            t.Add(new McpTool
            {
                Name = "list_takeoff_parameters",
                IsWrite = false,
                Description =
                    "Paso 2 del botón «Metrado»: qué se puede MEDIR en una categoría y por qué se puede " +
                    "FILTRAR o AGRUPAR. Devuelve 'measures' (cuáles de m2, m3, ml, kg y und tienen valor " +
                    "de verdad en esta categoría, y de qué parámetro sale cada una: no ofrezcas las que " +
                    "vengan available:false) y 'parameters' (los parámetros comunes con sus valores " +
                    "distintos y cuántos elementos hay de cada uno, listos para enseñarlos como lista " +
                    "para clicar). Nunca inventes nombres de parámetro ni unidades: usa los de aquí, que " +
                    "vienen en el idioma del Revit del usuario.",
                InputSchema = Schema(new[] { "category" },
                    Prop("category", "string", "Nombre de la categoría (el que devolvió list_type_categories) o su BuiltInCategory (p.ej. OST_Walls)."),
                    Prop("maxValues", "integer", "Cuántos valores distintos como mucho por parámetro (por defecto 40)."),
                    Prop("includeTypeParameters", "boolean", "true (por defecto) = incluye también los parámetros de TIPO, que es por donde se filtra casi siempre.")),
                Run = ListTakeoffParameters
            });

            // 'where' is declared as an array of objects, and each object is read by LeerFiltros;
            // a missing 'unit' becomes "und", a missing 'groupBy' becomes "type" and a missing
            // 'limit' becomes 200.
            t.Add(new McpTool
            {
                Name = "quantity_takeoff",
                IsWrite = false,
                Description =
                    "Paso 3 del botón «Metrado»: la tabla de cantidades. Suma la medida pedida (unit: m2 " +
                    "| m3 | ml | kg | und) de todos los elementos de una categoría, agrupada por lo que " +
                    "diga 'groupBy' y filtrada por 'where'. Devuelve las filas ya ordenadas de mayor a " +
                    "menor, el total, el parámetro del que salió la medida y cuántos elementos se quedaron " +
                    "sin medir. Las cantidades son las de Revit en el instante de llamarla: para " +
                    "ACTUALIZAR un metrado basta con volver a llamarla con los mismos argumentos. Da los " +
                    "números tal cual vienen, no los redondees por tu cuenta ni los recalcules.",
                InputSchema = Schema(new[] { "category" },
                    Prop("category", "string", "Categoría a metrar (la que devolvió list_type_categories)."),
                    Prop("unit", "string", "Qué se mide: m2 (área) | m3 (volumen) | ml (longitud) | kg (peso) | und (contar elementos). Por defecto und."),
                    Prop("groupBy", "string", "Cómo se agrupa: 'type' (por defecto), 'level', 'family', 'none' (una sola fila), o el nombre de cualquier parámetro."),
                    PropArr("where", "object", "Filtros: [{\"parameter\":\"Nivel\",\"values\":[\"Nivel 1\",\"Nivel 2\"]}] o [{\"parameter\":\"Comentarios\",\"contains\":\"vaciado\"}]. Se aplican todos a la vez (y lógico)."),
                    Prop("limit", "integer", "Máximo de filas (por defecto 200).")),
                Run = QuantityTakeoff
            });

            return t;
        }

        // ── list_takeoff_parameters ───────────────────────────────────────────────────────────

        private static object ListTakeoffParameters(UIApplication app, JObject a)
        {
            // Throws when no document is open or the active document is a family, before any
            // argument is read.
            Document doc = Doc(app);
            RequireProject(doc);
            Category cat = Categoria(doc, RevitMcpTypeTools.StrArg(a, "category"));
            // Clamps the requested count into 1..200, so 0 becomes 1 and 500 becomes 200; a value
            // that cannot be read falls back to 40.
            int maxValores = (int)Math.Min(Math.Max(LongArg(a, "maxValues", 40), 1), 200);
            bool conTipo = BoolArg(a, "includeTypeParameters", true);

            // Materialises every instance so the total count is exact, but only the first MUESTRA
            // (4000) elements are inspected for values; sampleOnly in the result reports when the
            // category is larger than that.
            List<Element> elementos = Elementos(doc, cat).ToList();
            List<Element> muestra = elementos.Take(MUESTRA).ToList();

            // ¿Qué medidas tienen valor de verdad en esta categoría, y de qué parámetro salen?
            List<object> medidas = new List<object>();
            // Probes the five units in a fixed order, so the 'measures' array always has these
            // five entries in this order, each marked available or not.
            foreach (string u in new[] { "und", "m2", "m3", "ml", "kg" })
            {
                // Counting needs no parameter: it is available whenever the category has at least
                // one instance, and the sample is the full element count, not just the inspected
                // sample.
                if (u == "und")
                {
                    medidas.Add(new
                    {
                        unit = "und",
                        available = elementos.Count > 0,
                        source = "(contar elementos)",
                        sample = (double?)elementos.Count
                    });
                    continue;
                }
                string fuente = null;
                double? ejemplo = null;
                // Stops at the first of at most 200 sampled elements that yields a positive
                // measure; a category whose first 200 elements lack the measure reports it
                // unavailable even if later elements have it.
                foreach (Element e in muestra.Take(200))
                {
                    string nombre;
                    double? v = Medir(e, u, out nombre);
                    if (v.HasValue && v.Value > 0)
                    {
                        fuente = nombre;
                        ejemplo = Redondear(v.Value);
                        break;
                    }
                }
                medidas.Add(new { unit = u, available = fuente != null, source = fuente, sample = ejemplo });
            }

            // Parámetros comunes: nombre, clase, valores distintos y en cuántos elementos aparecen.
            var contadores = new Dictionary<string, Acumulado>(StringComparer.CurrentCultureIgnoreCase);
            // Registers the synthetic Tipo and Nivel entries first so they are counted from
            // NombreTipo and NombreNivel, and so the real parameters with those exact names are
            // skipped below.
            Apunta(contadores, "Tipo", "sintetico", false);
            Apunta(contadores, "Nivel", "sintetico", false);
            foreach (Element e in muestra)
            {
                Suma(contadores, "Tipo", NombreTipo(doc, e));
                Suma(contadores, "Nivel", NombreNivel(doc, e));
            }
            // Counts one hit per element for each non-blank value, so a type parameter shared by
            // 30 instances of one type adds 30 to that value's count.
            foreach (Element e in muestra)
            {
                foreach (var par in ParametrosDe(doc, e, conTipo))
                {
                    Parameter p = par.p;
                    string nombre = p.Definition?.Name;
                    // Skips exactly "Tipo" and "Nivel" by ordinal comparison, even though the
                    // dictionary itself ignores case.
                    if (string.IsNullOrEmpty(nombre) || nombre == "Tipo" || nombre == "Nivel") continue;
                    // Double-stored parameters such as lengths and areas are left out of the
                    // grouping list, which is why Clase never returns "numero" for the entries
                    // listed here.
                    if (p.StorageType == StorageType.Double) continue; // medidas: no se agrupan
                    // Apunta keeps the first class and instance/type flag it sees for a name;
                    // instance parameters are yielded before type parameters, so a name found on
                    // both is reported as an instance parameter.
                    Apunta(contadores, nombre, Clase(p), par.esDeTipo);
                    Suma(contadores, nombre, Texto(doc, p));
                }
            }

            // Drops entries that never received a non-blank value, then orders Tipo first, Nivel
            // second, then parameters with up to 60 distinct values before those with more,
            // alphabetically within each group; values are listed by element count descending,
            // ties by text, cut to maxValores.
            var parametros = contadores.Values
                .Where(v => v.Valores.Count > 0)
                .OrderBy(v => v.Nombre == "Tipo" ? 0 : v.Nombre == "Nivel" ? 1 : 2)
                .ThenBy(v => v.Valores.Count > 60 ? 1 : 0) // los de demasiados valores distintos se van al fondo
                .ThenBy(v => v.Nombre, StringComparer.CurrentCultureIgnoreCase)
                .Select(v => new
                {
                    name = v.Nombre,
                    kind = v.Clase, // texto | numero | entero | referencia | sintetico
                    isTypeParameter = v.EsDeTipo,
                    distinctCount = v.Valores.Count,
                    values = v.Valores
                        .OrderByDescending(kv => kv.Value)
                        .ThenBy(kv => kv.Key, StringComparer.CurrentCultureIgnoreCase)
                        .Take(maxValores)
                        .Select(kv => new { value = kv.Key, elements = kv.Value })
                        .ToList()
                })
                .ToList();

            // elementCount is the full instance count while inspected is capped at 4000, so e.g.
            // 5200 walls give inspected 4000 and sampleOnly true.
            return new
            {
                category = cat.Name,
                elementCount = elementos.Count,
                inspected = muestra.Count,
                sampleOnly = elementos.Count > muestra.Count,
                measures = medidas,
                parameters = parametros
            };
        }

        // ── quantity_takeoff ──────────────────────────────────────────────────────────────────

        private static object QuantityTakeoff(UIApplication app, JObject a)
        {
            Document doc = Doc(app);
            RequireProject(doc);
            Category cat = Categoria(doc, RevitMcpTypeTools.StrArg(a, "category"));
            // The unit is trimmed and lowercased with the invariant culture, so "M2" and " m2 "
            // both become "m2", and "M²" becomes "m²", which the next line maps to "m2".
            string unidad = (RevitMcpTypeTools.StrArg(a, "unit") ?? "und").Trim().ToLowerInvariant();
            if (unidad == "m²") unidad = "m2";
            if (unidad == "m³") unidad = "m3";
            // A bare "m" or "ml." is taken as linear metres, the same as "ml".
            if (unidad == "m" || unidad == "ml." || unidad == "mL") unidad = "ml";
            if (!(new[] { "und", "m2", "m3", "ml", "kg" }).Contains(unidad))
                throw new ArgumentException("'unit' no vale: " + unidad + ". Es m2, m3, ml, kg o und.");
            string agrupar = (RevitMcpTypeTools.StrArg(a, "groupBy") ?? "type").Trim();
            // Clamps the number of returned rows into 1..2000; the total below is still summed
            // over every row, not only the returned ones.
            int limit = (int)Math.Min(Math.Max(LongArg(a, "limit", 200), 1), 2000);
            var filtros = LeerFiltros(a["where"] as JArray);

            // Rows are keyed case-insensitively in the current culture, so group keys differing
            // only in case merge into the first spelling seen.
            var filas = new Dictionary<string, Fila>(StringComparer.CurrentCultureIgnoreCase);
            int totalElementos = 0, sinMedir = 0, filtrados = 0;
            string fuenteComun = null;

            // Streams the collector rather than materialising it, and every element passes through
            // all three counters: scanned, filtered out or unmeasurable, or added to a row.
            foreach (Element e in Elementos(doc, cat))
            {
                totalElementos++;
                // Filters run before measuring, so an element rejected by 'where' is never counted
                // as unmeasurable.
                if (!Pasa(doc, e, filtros)) { filtrados++; continue; }

                string nombre;
                double? v = Medir(e, unidad, out nombre);
                // Medir returns null both when no parameter gives a positive measure and when
                // reading throws, and either case lands in notMeasurable.
                if (!v.HasValue) { sinMedir++; continue; }
                // The reported source is the parameter name of the first element measured; later
                // elements may have taken their measure from a different parameter.
                if (fuenteComun == null && nombre != null) fuenteComun = nombre;

                // Clave never returns null: each of its branches ends in a name or a placeholder
                // such as "(sin tipo)" or "(sin valor)".
                string clave = Clave(doc, e, agrupar);
                if (!filas.TryGetValue(clave, out Fila f))
                    filas[clave] = f = new Fila { Key = clave };
                f.Count++;
                f.Valor += v.Value;
            }

            // Largest quantity first, then more elements, then key alphabetically, so rows with
            // equal values stay in a stable order.
            var ordenadas = filas.Values
                .OrderByDescending(f => f.Valor)
                .ThenByDescending(f => f.Count)
                .ThenBy(f => f.Key, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // Example: 10 instances, 2 failing the filters and 1 without area give scanned 10,
            // notMatchingFilters 2, notMeasurable 1 and measured 7; for "und" the source is the
            // fixed label, because Medir gives no parameter name when counting.
            return new
            {
                category = cat.Name,
                unit = unidad,
                unitLabel = Etiqueta(unidad),
                groupedBy = agrupar,
                source = unidad == "und" ? "(contar elementos)" : fuenteComun,
                scanned = totalElementos,
                notMatchingFilters = filtrados,
                measured = totalElementos - filtrados - sinMedir,
                notMeasurable = sinMedir,
                total = Redondear(ordenadas.Sum(f => f.Valor)),
                totalCount = ordenadas.Sum(f => f.Count),
                truncated = ordenadas.Count > limit,
                rows = ordenadas.Take(limit).Select(f => new
                {
                    key = f.Key,
                    count = f.Count,
                    value = Redondear(f.Valor)
                }).ToList(),
                warning = sinMedir > 0 && unidad != "und"
                    ? $"{sinMedir} elemento(s) no tienen {Etiqueta(unidad)}: no entran en el total."
                    : null
            };
        }

        // ── medir un elemento ──────────────────────────────────────────────────────────────────

        /// <summary>Cuánto mide un elemento y de qué parámetro sale; null si no se puede medir.</summary>
        private static double? Medir(Element e, string unidad, out string parametro)
        {
            // The out name stays null for "und" and whenever every strategy fails.
            parametro = null;
            try
            {
                // An unknown unit falls through the switch to null; QuantityTakeoff only passes
                // the five validated units.
                switch (unidad)
                {
                    case "und":
                        return 1;

                    case "m2":
                        return Convertir(PorSpec(e, SpecTypeId.Area, BuiltInParameter.HOST_AREA_COMPUTED, out parametro), UnitTypeId.SquareMeters);

                    case "m3":
                        return Convertir(PorSpec(e, SpecTypeId.Volume, BuiltInParameter.HOST_VOLUME_COMPUTED, out parametro), UnitTypeId.CubicMeters);

                    case "ml":
                    {
                        // Tries the native curve-length parameter first, then the length of the
                        // location curve, then any positive double whose name mentions longitud or
                        // length on the element or its type.
                        Parameter pr = e.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH);
                        if (pr != null && pr.HasValue && pr.StorageType == StorageType.Double)
                        {
                            parametro = pr.Definition?.Name ?? "Longitud";
                            return Convertir(pr.AsDouble(), UnitTypeId.Meters);
                        }
                        // Muros, vigas, cables… que miden porque lo SON, no porque lo diga un parámetro.
                        if (e.Location is LocationCurve lc && lc.Curve != null)
                        {
                            parametro = "(longitud de su eje)";
                            return Convertir(lc.Curve.Length, UnitTypeId.Meters);
                        }
                        // The name search returns feet from the internal units, which Convertir
                        // turns into metres; if nothing matches, Convertir returns null.
                        return Convertir(PorNombre(e, out parametro, "longitud", "length"), UnitTypeId.Meters);
                    }

                    case "kg":
                    {
                        // Mass has no preferred built-in parameter here, so only the element's own
                        // parameters typed as mass are scanned.
                        double? v = PorSpec(e, SpecTypeId.Mass, BuiltInParameter.INVALID, out parametro);
                        if (v.HasValue) return Convertir(v, UnitTypeId.Kilograms);
                        // The name-matched weight value is returned rounded to three decimals
                        // without a call to Convertir, unlike every other branch.
                        double? p = PorNombre(e, out parametro, "peso", "weight", "masa", "mass");
                        return p.HasValue ? Redondear(p.Value) : (double?)null;
                    }
                }
            }
            catch { }
            // Any exception inside the switch is swallowed, so the element is treated as not
            // measurable rather than failing the whole takeoff.
            return null;
        }

        /// <summary>Un parámetro medida: el nativo si existe, si no el primero con ese «data type» no nulo.</summary>
        private static double? PorSpec(Element e, ForgeTypeId spec, BuiltInParameter preferido, out string nombre)
        {
            nombre = null;
            try
            {
                // The preferred built-in is only accepted when it holds a positive double; a zero
                // computed area falls through to the scan by data type.
                if (preferido != BuiltInParameter.INVALID)
                {
                    Parameter n = e.get_Parameter(preferido);
                    if (n != null && n.HasValue && n.StorageType == StorageType.Double && n.AsDouble() > 0)
                    {
                        nombre = n.Definition?.Name;
                        return n.AsDouble();
                    }
                }
                // Scans only the element's own parameters, not its type's, and returns the first
                // positive one whose data type equals the requested spec, in the order Revit
                // enumerates them.
                foreach (Parameter p in e.Parameters)
                {
                    if (p == null || !p.HasValue || p.StorageType != StorageType.Double) continue;
                    ForgeTypeId tipo = null;
                    try { tipo = p.Definition?.GetDataType(); } catch { }
                    // Definitions whose data type cannot be read are treated as a non-match
                    // instead of aborting the scan.
                    if (tipo == null || tipo != spec) continue;
                    double v = p.AsDouble();
                    if (v <= 0) continue;
                    nombre = p.Definition?.Name;
                    return v;
                }
            }
            catch { }
            return null;
        }

        /// <summary>Un número cuyo nombre contiene algo de la lista (en cualquier idioma).</summary>
        private static double? PorNombre(Element e, out string nombre, params string[] agujas)
        {
            nombre = null;
            try
            {
                // Looks at the instance first and its type second, so an instance parameter wins
                // over a type parameter with a matching name.
                foreach (Element fuente in new[] { e, TipoDe(e) })
                {
                    if (fuente == null) continue;
                    foreach (Parameter p in fuente.Parameters)
                    {
                        if (p == null || !p.HasValue || p.StorageType != StorageType.Double) continue;
                        string n = p.Definition?.Name;
                        if (string.IsNullOrEmpty(n)) continue;
                        // A parameter matches when RevitMcpTypeTools.Contiene accepts its name
                        // against any one of the given words.
                        if (!agujas.Any(x => RevitMcpTypeTools.Contiene(n, x))) continue;
                        double v = p.AsDouble();
                        if (v <= 0) continue;
                        nombre = n;
                        return v;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>De unidades internas de Revit (pies, pies², pies³, slug…) a la de verdad.</summary>
        private static double? Convertir(double? interno, ForgeTypeId unidad)
        {
            // Converts from Revit internal units, e.g. 10 internal feet to 3.048 m and 100 square
            // feet to 9.290 m²; if conversion throws, the unconverted value is returned rounded.
            if (!interno.HasValue) return null;
            try { return Redondear(UnitUtils.ConvertFromInternalUnits(interno.Value, unidad)); }
            catch { return Redondear(interno.Value); }
        }

        /// <summary>
        /// Rounds to three decimals with midpoints away from zero; this is the precision of every
        /// number the tools return.
        /// </summary>
        private static double Redondear(double v) => Math.Round(v, 3, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Display label used in the result and the warning; any unit other than the four listed,
        /// including "und", shows as "und".
        /// </summary>
        private static string Etiqueta(string u)
        {
            switch (u)
            {
                case "m2": return "m²";
                case "m3": return "m³";
                case "ml": return "m";
                case "kg": return "kg";
                default: return "und";
            }
        }

        // ── agrupar y filtrar ──────────────────────────────────────────────────────────────────

        /// <summary>La fila a la que pertenece un elemento, según lo que se ha pedido agrupar.</summary>
        private static string Clave(Document doc, Element e, string agrupar)
        {
            // The four keywords are matched case-insensitively; any other text is taken as a
            // parameter name.
            switch ((agrupar ?? "type").ToLowerInvariant())
            {
                case "none":
                    return "Todo";
                case "type":
                    return NombreTipo(doc, e);
                case "level":
                    return NombreNivel(doc, e);
                case "family":
                    return NombreFamilia(doc, e);
            }
            // «Tipo» / «Nivel» también dichos abreviados
            if (RevitMcpTypeTools.Contiene("Tipo", agrupar) && agrupar.Length <= 5) return NombreTipo(doc, e);
            if (RevitMcpTypeTools.Contiene("Nivel", agrupar) && agrupar.Length <= 6) return NombreNivel(doc, e);
            // Elements with no value for the requested parameter are grouped together under "(sin
            // valor)".
            return ValorDe(doc, e, agrupar) ?? "(sin valor)";
        }

        /// <summary>
        /// One 'where' condition: Contiene is a substring test and Valores an exact match against
        /// any listed value; when both are set, both must hold.
        /// </summary>
        internal sealed class Filtro
        {
            public string Parametro;
            public List<string> Valores = new List<string>();
            public string Contiene;
        }

        /// <summary>
        /// Running total of one output row: how many elements fell into it and the sum of their
        /// measures in the requested unit.
        /// </summary>
        private sealed class Fila
        {
            public string Key;
            public int Count;
            public double Valor;
        }

        /// <summary>Lee el array 'where' que llega del modelo.</summary>
        internal static List<Filtro> LeerFiltros(JArray arr)
        {
            // A missing 'where' gives an empty list, and Pasa then lets every element through.
            List<Filtro> lista = new List<Filtro>();
            if (arr == null) return lista;
            foreach (JToken t in arr)
            {
                if (!(t is JObject o)) continue;
                Filtro f = new Filtro { Parametro = RevitMcpTypeTools.StrArg(o, "parameter") };
                if (string.IsNullOrWhiteSpace(f.Parametro)) continue;
                f.Contiene = RevitMcpTypeTools.StrArg(o, "contains");
                // Values from the 'values' array and a single 'value' are merged into one list;
                // null entries become empty strings.
                if (o["values"] is JArray vs)
                    foreach (JToken x in vs) f.Valores.Add(x?.ToString() ?? "");
                // A filter with a parameter but neither values nor contains is kept and lets every
                // element through.
                string suelto = RevitMcpTypeTools.StrArg(o, "value");
                if (!string.IsNullOrEmpty(suelto)) f.Valores.Add(suelto);
                lista.Add(f);
            }
            return lista;
        }

        /// <summary>El elemento cumple TODOS los filtros (y lógico).</summary>
        internal static bool Pasa(Document doc, Element e, List<Filtro> filtros)
        {
            // Any failing filter rejects the element at once; a missing parameter is compared as
            // the empty string.
            foreach (Filtro f in filtros)
            {
                string valor = ValorDe(doc, e, f.Parametro) ?? "";
                if (!string.IsNullOrEmpty(f.Contiene) && !RevitMcpTypeTools.Contiene(valor, f.Contiene)) return false;
                // Values are compared after Pelar, so "Nivel 1", "nivel 1" and " NIVEL 1 " all
                // match, and accents are ignored.
                if (f.Valores.Count > 0 && !f.Valores.Any(x => string.Equals(Pelar(valor), Pelar(x), StringComparison.Ordinal))) return false;
            }
            return true;
        }

        /// <summary>El valor de un parámetro cualquiera del elemento o de su tipo, dicho como texto.</summary>
        internal static string ValorDe(Document doc, Element e, string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            string buscado = Pelar(nombre);
            // The synthetic names are checked first, in Spanish or English, so a filter on "Nivel"
            // or "Level" uses NombreNivel rather than a parameter with that name.
            if (buscado == "tipo" || buscado == "type") return NombreTipo(doc, e);
            if (buscado == "nivel" || buscado == "level") return NombreNivel(doc, e);
            if (buscado == "familia" || buscado == "family") return NombreFamilia(doc, e);
            try
            {
                // Returns the first parameter, instance before type, whose stripped name matches
                // and whose text is non-empty; an empty instance value lets the type's value be
                // used instead.
                foreach (Element fuente in new[] { e, TipoDe(e) })
                {
                    if (fuente == null) continue;
                    foreach (Parameter p in fuente.Parameters)
                    {
                        if (p?.Definition == null) continue;
                        if (Pelar(p.Definition.Name) != buscado) continue;
                        string v = Texto(doc, p);
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>Un parámetro como texto, sea del tipo que sea.</summary>
        private static string Texto(Document doc, Parameter p)
        {
            try
            {
                // Every path returns a string, never null; missing values, unresolved references
                // and exceptions all give "".
                if (p == null || !p.HasValue) return "";
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return (p.AsString() ?? "").Trim();
                    case StorageType.Integer:
                        // Prefers Revit's display text, such as a yes/no label, and falls back to
                        // the raw integer in invariant culture when there is none.
                        string si = p.AsValueString();
                        return string.IsNullOrEmpty(si) ? p.AsInteger().ToString(CultureInfo.InvariantCulture) : si;
                    case StorageType.ElementId:
                        ElementId idEl = p.AsElementId();
                        // Negative ids mean no referenced element, so they give "" rather than a
                        // lookup.
                        if (idEl == null || idEl.Value < 0) return "";
                        return doc.GetElement(idEl)?.Name ?? "";
                    default:
                        return (p.AsValueString() ?? "").Trim();
                }
            }
            catch { return ""; }
        }

        // ── inventario de parámetros ──────────────────────────────────────────────────────────

        private sealed class Acumulado
        {
            public string Nombre;
            public string Clase;
            public bool EsDeTipo;
            public Dictionary<string, int> Valores = new Dictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// First registration wins: later calls with the same name, in any case, never change its
        /// class or type flag.
        /// </summary>
        private static void Apunta(Dictionary<string, Acumulado> d, string nombre, string clase, bool esDeTipo)
        {
            if (!d.ContainsKey(nombre))
                d[nombre] = new Acumulado { Nombre = nombre, Clase = clase, EsDeTipo = esDeTipo };
        }

        private static void Suma(Dictionary<string, Acumulado> d, string nombre, string valor)
        {
            // Blank values are not counted, and names that were never registered through Apunta
            // are ignored.
            if (string.IsNullOrWhiteSpace(valor)) return;
            if (!d.TryGetValue(nombre, out Acumulado acu)) return;
            acu.Valores[valor] = acu.Valores.TryGetValue(valor, out int n) ? n + 1 : 1;
        }

        /// <summary>
        /// Kind label shown in the parameter list; Double and any other storage type fall to
        /// "numero".
        /// </summary>
        private static string Clase(Parameter p)
        {
            switch (p.StorageType)
            {
                case StorageType.String: return "texto";
                case StorageType.Integer: return "entero";
                case StorageType.ElementId: return "referencia";
                default: return "numero";
            }
        }

        /// <summary>Parámetros del elemento y, si procede, de su tipo.</summary>
        private static IEnumerable<(Parameter p, bool esDeTipo)> ParametrosDe(Document doc, Element e, bool conTipo)
        {
            // Lazy sequence: instance parameters are yielded first, then the type's when conTipo
            // is true and the element has a type.
            foreach (Parameter p in e.Parameters) yield return (p, false);
            if (!conTipo) yield break;
            Element t = TipoDe(e);
            if (t == null) yield break;
            foreach (Parameter p in t.Parameters) yield return (p, true);
        }

        private static Element TipoDe(Element e)
        {
            try
            {
                ElementId id = e?.GetTypeId();
                // Ids of zero or below mean no type, so elements without a type return null
                // instead of a lookup.
                if (id == null || id.Value <= 0) return null;
                return e.Document.GetElement(id);
            }
            catch { return null; }
        }

        private static string NombreTipo(Document doc, Element e)
        {
            try
            {
                Element t = TipoDe(e);
                if (t == null) return "(sin tipo)";
                string fam = NombreFamilia(doc, e);
                // Combines family and type as "Family: Type", e.g. "Basic Wall: Generic - 200mm";
                // without a known family only the type name is used.
                return !string.IsNullOrEmpty(fam) && fam != "(sin familia)"
                    ? fam + ": " + t.Name
                    : (t.Name ?? "(sin tipo)");
            }
            catch { return "(sin tipo)"; }
        }

        private static string NombreFamilia(Document doc, Element e)
        {
            try
            {
                Element t = TipoDe(e);
                // Loadable family types carry the family directly; other types are read through
                // the family-name built-in parameter.
                if (t is FamilySymbol fs) return fs.Family?.Name ?? "(sin familia)";
                string fam = t?.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString();
                return string.IsNullOrEmpty(fam) ? "(sin familia)" : fam;
            }
            catch { return "(sin familia)"; }
        }

        // ── contexto ───────────────────────────────────────────────────────────────────────────

        /// <summary>Los ejemplares (no tipos) de la categoría: lo que casi siempre se quiere metrar.</summary>
        private static IEnumerable<Element> Elementos(Document doc, Category cat)
        {
            // Instances only, element types excluded; the query is lazy and runs again on each
            // enumeration.
            return new FilteredElementCollector(doc)
                .OfCategoryId(cat.Id)
                .WhereElementIsNotElementType()
                .Where(e => e != null);
        }

        private static Category Categoria(Document doc, string txt)
        {
            if (string.IsNullOrWhiteSpace(txt))
                throw new ArgumentException("Falta 'category': la categoría a metrar (la da list_type_categories).");
            // Blank text and an unknown category both throw ArgumentException with a message meant
            // for the caller.
            Category cat = RevitMcpTypeTools.BuscarCategoria(doc, txt);
            if (cat == null)
                throw new ArgumentException("No encuentro la categoría «" + txt + "» en este modelo.");
            return cat;
        }

        private static string Pelar(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            StringBuilder sb = new StringBuilder();
            // Decomposes accented letters so their marks become separate characters, e.g. "Área "
            // becomes "area" after marks are dropped, letters lowercased and the result trimmed.
            string d = s.Normalize(NormalizationForm.FormD);
            for (int i = 0; i < d.Length; i++)
            {
                char c = d[i];
                // Only non-spacing marks are removed; spaces and punctuation inside the text are
                // kept.
                if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString().Trim();
        }

        // ── comunes ────────────────────────────────────────────────────────────────────────────

        private static Document Doc(UIApplication app)
            => app?.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No hay ningún documento abierto en Revit.");

        /// <summary>
        /// Takeoffs need project instances, so family documents are refused before any collection.
        /// </summary>
        private static void RequireProject(Document doc)
        {
            if (doc.IsFamilyDocument) throw new InvalidOperationException("El metrado es de un proyecto, no del editor de familias.");
        }

        private static long LongArg(JObject a, string key, long def)
        {
            JToken v = a?[key];
            if (v == null || v.Type == JTokenType.Null) return def;
            // Tries a direct cast, then parses the token's text, then falls back to the default.
            try { return (long)v; }
            catch { return long.TryParse(v.ToString(), out long n) ? n : def; }
        }

        private static bool BoolArg(JObject a, string key, bool def)
        {
            JToken v = a?[key];
            if (v == null || v.Type == JTokenType.Null) return def;
            // Accepts a JSON boolean or text such as "true" or "False"; anything else gives the
            // default.
            if (v.Type == JTokenType.Boolean) return (bool)v;
            return bool.TryParse(v.ToString(), out bool b) ? b : def;
        }

        private static JProperty Prop(string name, string type, string description)
            => new JProperty(name, new JObject { ["type"] = type, ["description"] = description });

        private static JProperty PropArr(string name, string itemType, string description)
            => new JProperty(name, new JObject { ["type"] = "array", ["items"] = new JObject { ["type"] = itemType }, ["description"] = description });

        /// <summary>
        /// Builds an object schema whose properties come from Prop and PropArr in the order given;
        /// the "required" list is added only when names are supplied.
        /// </summary>
        private static JObject Schema(string[] required, params JProperty[] props)
        {
            JObject p = new JObject();
            foreach (JProperty q in props) p.Add(q);
            JObject s = new JObject { ["type"] = "object", ["properties"] = p };
            if (required != null && required.Length > 0)
                s["required"] = new JArray(required.Cast<object>().ToArray());
            return s;
        }
    }
}
