/*
 * Exposes a catalogue of MCP tools that read Revit models, each pairing a name, description and
 * JSON input schema with a handler that takes the Revit application and the call arguments and
 * returns an anonymous object for serialization. BuildAll registers the read-only tools defined
 * here and then appends the lists built by the write, family, CAD, level, type, creative, takeoff,
 * room and tarrajeo tool classes. Most handlers first call ResolveDoc, which picks an open
 * document by the optional documentTitle argument or falls back to the active one, so several
 * projects can be queried without switching windows. The remaining private helpers share argument
 * parsing, id conversion, safe name and parameter formatting, and schema building.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp
{
    /// <summary>Catálogo básico de herramientas MCP expuestas como <c>tools/call</c>.</summary>
    internal static class RevitMcpTools
    {
        /// <summary>
        /// Revit stores lengths internally in feet; multiplying by this factor gives metres, e.g.
        /// 10 ft becomes 3.048 m.
        /// </summary>
        private const double FT_TO_M = 0.3048;

        /// <summary>
        /// Builds a new list on each call; tools appear in the order added, with the local read
        /// tools first and the other catalogues appended after them.
        /// </summary>
        public static List<McpTool> BuildAll()
        {
            var tools = new List<McpTool>();

            tools.Add(new McpTool
            {
                Name = "list_open_documents",
                Description = "Lista TODOS los documentos/proyectos abiertos en Revit (no solo el activo): título, cuál es el activo, ruta y si es un vínculo. Úsala primero para saber qué proyectos hay; luego pasa 'documentTitle' a las demás herramientas de lectura para consultar uno concreto sin cambiar de ventana.",
                InputSchema = NoArgs(),
                Run = ListOpenDocuments,
            });

            tools.Add(new McpTool
            {
                Name = "get_project_info",
                Description = "Información general del proyecto Revit abierto: título, datos de Información del proyecto, vista activa, unidades y conteos básicos.",
                InputSchema = Schema(DocProp()),
                Run = GetProjectInfo,
            });

            tools.Add(new McpTool
            {
                Name = "list_levels",
                Description = "Lista los niveles del modelo con su elevación (en metros y pies).",
                InputSchema = Schema(DocProp()),
                Run = ListLevels,
            });

            tools.Add(new McpTool
            {
                Name = "list_phases",
                Description = "Lista las fases del proyecto.",
                InputSchema = Schema(DocProp()),
                Run = ListPhases,
            });

            tools.Add(new McpTool
            {
                Name = "list_worksets",
                Description = "Lista los worksets de usuario (si el modelo es colaborativo/workshared).",
                InputSchema = Schema(DocProp()),
                Run = ListWorksets,
            });

            tools.Add(new McpTool
            {
                Name = "list_categories",
                Description = "Cuenta los elementos del modelo agrupados por categoría (ordenado por cantidad). Útil para saber qué hay en el modelo.",
                InputSchema = Schema(DocProp()),
                Run = ListCategories,
            });

            tools.Add(new McpTool
            {
                Name = "list_elements",
                Description = "Lista elementos del modelo. Filtra opcionalmente por categoría (nombre, p.ej. 'Muros', 'Walls'). Soporta paginación.",
                InputSchema = Schema(
                    DocProp(),
                    Prop("category", "string", "Nombre de la categoría a filtrar (opcional). Coincidencia parcial sin distinguir mayúsculas."),
                    Prop("limit", "integer", "Máximo de elementos a devolver (por defecto 50, máximo 500)."),
                    Prop("offset", "integer", "Desde qué posición empezar (por defecto 0).")),
                Run = ListElements,
            });

            tools.Add(new McpTool
            {
                Name = "get_element",
                Description = "Devuelve todos los parámetros de un elemento por su Id, además de su categoría y tipo.",
                InputSchema = Schema(new[] { "id" },
                    Prop("id", "integer", "Id del elemento (ElementId) a inspeccionar."), DocProp()),
                Run = GetElement,
            });

            tools.Add(new McpTool
            {
                Name = "get_selection",
                Description = "Devuelve los elementos actualmente seleccionados por el usuario en Revit.",
                InputSchema = NoArgs(),
                Run = GetSelection,
            });

            tools.Add(new McpTool
            {
                Name = "list_views",
                Description = "Lista las vistas del proyecto (no plantillas): nombre, tipo y escala.",
                InputSchema = Schema(DocProp(), Prop("limit", "integer", "Máximo de vistas a devolver (por defecto 200).")),
                Run = ListViews,
            });

            tools.Add(new McpTool
            {
                Name = "model_health",
                Description = "Salud del modelo: número de advertencias (warnings) con su detalle agrupado, y conteos de elementos, tipos, familias, vistas, planos y grupos.",
                InputSchema = Schema(DocProp()),
                Run = ModelHealth,
            });

            // Herramientas de escritura.
            tools.AddRange(RevitMcpWriteTools.BuildAll());
            // Familias.
            tools.AddRange(RevitMcpFamilyTools.BuildAll());
            // CAD.
            tools.AddRange(RevitMcpCadTools.BuildAll());
            // Niveles.
            tools.AddRange(RevitMcpLevelTools.BuildAll());
            // Tipos de elemento.
            tools.AddRange(RevitMcpTypeTools.BuildAll());
            // Herramientas creativas.
            tools.AddRange(RevitMcpCreativeTools.BuildAll());
            // Metrados extendidos.
            tools.AddRange(RevitMcpTakeoffTools.BuildAll());
            // Habitaciones y espacios.
            tools.AddRange(RevitMcpRoomTools.BuildAll());
            // Tarrajeo.
            tools.AddRange(RevitMcpTarrajeoTools.BuildAll());

            return tools;
        }

        // ---------- Implementaciones ----------

        private static object GetProjectInfo(UIApplication app, JObject args)
        {
            // The document is resolved before anything else, so an unknown documentTitle or no
            // open document throws before any data is gathered.
            Document doc = ResolveDoc(app, args);
            FormatOptions lenFmt = doc.GetUnits().GetFormatOptions(SpecTypeId.Length);

            // Enriquecido con el origen + datos de familia cuando se lee un .rfa.
            ProjectInfo pi = null;
            // If reading ProjectInformation throws, pi stays null and every projectInformation
            // field below is reported as null instead of failing the call.
            try { pi = doc.ProjectInformation; } catch { /* familias pueden no tenerlo */ }
            string kind = DocKind(doc);
            bool isFamily = doc.IsFamilyDocument;
            // Family details are gathered only for family documents; for projects the family field
            // is null.
            object family = doc.IsFamilyDocument ? FamilyInfo(doc) : null;

            return new
            {
                title = doc.Title,
                kind,
                isFamilyDocument = isFamily,
                family,
                path = doc.PathName,
                isWorkshared = doc.IsWorkshared,
                activeView = doc.ActiveView?.Name,
                projectInformation = new
                {
                    name = pi?.Name,
                    number = pi?.Number,
                    client = pi?.ClientName,
                    organizationName = pi?.OrganizationName,
                    buildingName = pi?.BuildingName,
                    address = pi?.Address,
                    author = pi?.Author,
                    status = pi?.Status,
                    issueDate = pi?.IssueDate,
                },
                units = new { length = lenFmt?.GetUnitTypeId()?.TypeId },
                counts = new
                {
                    elements = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount(),
                    levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).GetElementCount(),
                    views = new FilteredElementCollector(doc).OfClass(typeof(View)).GetElementCount(),
                },
            };
        }

        private static object ListLevels(UIApplication app, JObject args)
        {
            Document doc = ResolveDoc(app, args);
            // Levels are sorted by their internal elevation in feet before conversion, so the
            // order matches height.
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new
                {
                    id = IdValue(l.Id),
                    name = l.Name,
                    elevationMeters = Math.Round(l.Elevation * FT_TO_M, 4),
                    elevationFeet = Math.Round(l.Elevation, 4),
                })
                .ToList();
            return new { count = levels.Count, levels };
        }

        private static object ListPhases(UIApplication app, JObject args)
        {
            Document doc = ResolveDoc(app, args);
            var phases = doc.Phases.Cast<Phase>()
                .Select(p => new { id = IdValue(p.Id), name = p.Name })
                .ToList();
            return new { count = phases.Count, phases };
        }

        private static object ListWorksets(UIApplication app, JObject args)
        {
            Document doc = ResolveDoc(app, args);
            // Non-workshared models return an empty worksets array and no count field, so callers
            // should check isWorkshared first.
            if (!doc.IsWorkshared)
            {
                return new { isWorkshared = false, worksets = new object[0] };
            }

            // Only user worksets are listed; other workset kinds are left out by the OfKind
            // filter.
            var worksets = new FilteredWorksetCollector(doc)
                .OfKind(WorksetKind.UserWorkset)
                .Select(w => new { id = w.Id.IntegerValue, name = w.Name })
                .ToList();
            return new { isWorkshared = true, count = worksets.Count, worksets };
        }

        private static object ListCategories(UIApplication app, JObject args)
        {
            Document doc = ResolveDoc(app, args);
            // Elements with no category or an empty category name are skipped; categories sharing
            // a name merge into one group.
            var groups = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.Category != null && !string.IsNullOrEmpty(e.Category.Name))
                .GroupBy(e => e.Category.Name)
                .Select(g => new { category = g.Key, count = g.Count() })
                .OrderByDescending(g => g.count)
                .ToList();
            return new { count = groups.Count, categories = groups };
        }

        private static object ListElements(UIApplication app, JObject args)
        {
            Document doc = ResolveDoc(app, args);
            string category = StrArg(args, "category");
            // The limit is clamped to 1..500 with 50 as default, e.g. 0 becomes 1 and 1000 becomes
            // 500; a negative offset becomes 0.
            int limit = Math.Min(Math.Max(IntArg(args, "limit", 50), 1), 500);
            int offset = Math.Max(IntArg(args, "offset", 0), 0);

            // Only instances with a category are considered, which also makes e.Category safe to
            // dereference in the filter below.
            IEnumerable<Element> q = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .Where(e => e.Category != null);
            if (!string.IsNullOrWhiteSpace(category))
            {
                // Partial, case-insensitive match on the category name, e.g. "mur" matches
                // "Muros".
                q = q.Where(e => e.Category.Name.IndexOf(category, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            // The whole filtered set is materialized so the total count can be reported alongside
            // the page; an offset past the end yields an empty page with the real total.
            List<Element> all = q.ToList();
            var page = all.Skip(offset).Take(limit)
                .Select(e => new
                {
                    id = IdValue(e.Id),
                    name = SafeName(e),
                    category = e.Category?.Name,
                    type = doc.GetElement(e.GetTypeId())?.Name,
                })
                .ToList();

            return new
            {
                total = all.Count,
                offset,
                returned = page.Count,
                category = string.IsNullOrWhiteSpace(category) ? "(todas)" : category,
                elements = page,
            };
        }

        private static object GetElement(UIApplication app, JObject args)
        {
            Document doc = ResolveDoc(app, args);
            // long.MinValue marks a missing id; a value that cannot be read as a number also falls
            // back to it, so both raise the same error.
            long id = LongArg(args, "id", long.MinValue);
            if (id == long.MinValue)
            {
                throw new ArgumentException("Falta el argumento 'id'.");
            }

            Element e = doc.GetElement(MakeId(id));
            if (e == null)
            {
                throw new ArgumentException($"No existe ningún elemento con Id {id}.");
            }

            // Parameters are sorted by definition name ignoring case, with a missing definition
            // sorting as an empty name; each value is formatted by ParamValue.
            var parameters = e.Parameters.Cast<Parameter>()
                .OrderBy(p => p.Definition?.Name ?? "", StringComparer.OrdinalIgnoreCase)
                .Select(p => new { name = p.Definition?.Name, value = ParamValue(p), storage = p.StorageType.ToString(), readOnly = p.IsReadOnly })
                .ToList();

            return new
            {
                id = IdValue(e.Id),
                name = SafeName(e),
                category = e.Category?.Name,
                type = doc.GetElement(e.GetTypeId())?.Name,
                parameterCount = parameters.Count,
                parameters,
            };
        }

        private static object GetSelection(UIApplication app, JObject args)
        {
            (UIDocument ui, Document doc) = Ctx(app);
            // Ids that no longer resolve to an element are dropped instead of producing null
            // entries.
            var items = ui.Selection.GetElementIds()
                .Select(id => doc.GetElement(id)).Where(e => e != null)
                .Select(e => new
                {
                    id = IdValue(e.Id),
                    name = SafeName(e),
                    category = e.Category?.Name,
                    type = doc.GetElement(e.GetTypeId())?.Name,
                })
                .ToList();
            return new { count = items.Count, elements = items };
        }

        private static object ListViews(UIApplication app, JObject args)
        {
            Document doc = ResolveDoc(app, args);
            // The limit is clamped to 1..2000 with 200 as default.
            int limit = Math.Min(Math.Max(IntArg(args, "limit", 200), 1), 2000);
            // Templates are excluded, the rest sorted by view type text and then name, and the
            // limit is applied after sorting, so the first types alphabetically fill the page
            // first.
            var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate)
                .OrderBy(v => v.ViewType.ToString()).ThenBy(v => v.Name)
                .Take(limit)
                .Select(v => new { id = IdValue(v.Id), name = v.Name, viewType = v.ViewType.ToString(), scale = v.Scale })
                .ToList();
            return new { count = views.Count, views };
        }

        /// <summary>Salud del modelo: conteos generales + advertencias (warnings) agrupadas por descripción.</summary>
        private static object ModelHealth(UIApplication app, JObject args)
        {
            Document doc = ResolveDoc(app, args);

            IList<FailureMessage> warnings = doc.GetWarnings();
            // Warnings with identical description text form one group; only the 30 largest groups
            // are returned, while count below still covers every warning.
            var grouped = warnings
                .GroupBy(w => w.GetDescriptionText())
                .Select(g => new { warning = g.Key, count = g.Count() })
                .OrderByDescending(g => g.count)
                .Take(30)
                .ToList();

            return new
            {
                warnings = new
                {
                    count = warnings.Count,
                    groups = grouped,
                },
                counts = new
                {
                    elements = new FilteredElementCollector(doc).WhereElementIsNotElementType().GetElementCount(),
                    elementTypes = new FilteredElementCollector(doc).WhereElementIsElementType().GetElementCount(),
                    families = new FilteredElementCollector(doc).OfClass(typeof(Family)).GetElementCount(),
                    views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Count(v => !v.IsTemplate),
                    sheets = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).GetElementCount(),
                    groups = new FilteredElementCollector(doc).OfClass(typeof(Group)).GetElementCount(),
                    linkedModels = new FilteredElementCollector(doc).OfClass(typeof(RevitLinkInstance)).GetElementCount(),
                },
            };
        }

        // ---------- Docs y formato ----------

        private static (UIDocument ui, Document doc) Ctx(UIApplication app)
        {
            UIDocument ui = app?.ActiveUIDocument;
            if (ui == null || ui.Document == null)
            {
                throw new InvalidOperationException("No hay ningún documento abierto en Revit.");
            }

            return (ui, ui.Document);
        }

        /// <summary>Resuelve el documento a consultar: si <c>documentTitle</c> viene informado, busca entre
        /// los documentos abiertos no vinculados (coincidencia exacta primero, luego contiene, sin distinguir mayúsculas)
        /// — así se pueden leer varios proyectos sin cambiar de ventana; si no, el activo.</summary>
        private static Document ResolveDoc(UIApplication app, JObject args)
        {
            // An empty or whitespace title is treated as absent and falls through to the active
            // document.
            string wanted = StrArg(args, "documentTitle");
            if (!string.IsNullOrWhiteSpace(wanted))
            {
                Document exact = null, loose = null;
                // An exact title match stops the search at once; otherwise the first document
                // whose title contains the text is kept. E.g. with "Torre A" and "Torre A -
                // Estructura" open, "torre a" picks the first and "Estructura" the second. Linked
                // documents are never chosen.
                foreach (Document d in app.Application.Documents)
                {
                    if (d.IsLinked) continue;
                    if (d.Title.Equals(wanted, StringComparison.OrdinalIgnoreCase)) { exact = d; break; }
                    if (loose == null && d.Title.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0) loose = d;
                }
                Document res = exact ?? loose;
                if (res == null)
                    throw new InvalidOperationException("No hay un documento abierto que coincida con '" + wanted + "'. Usa list_open_documents para ver los títulos disponibles.");
                return res;
            }

            UIDocument ui = app?.ActiveUIDocument;
            if (ui == null || ui.Document == null)
                throw new InvalidOperationException("No hay ningún documento abierto en Revit.");
            return ui.Document;
        }

        /// <summary>
        /// Lists every open document, linked ones included, marking which one is active; active is
        /// null when no UI document is open.
        /// </summary>
        private static object ListOpenDocuments(UIApplication app, JObject args)
        {
            Document active = app?.ActiveUIDocument?.Document;
            var docs = new List<object>();
            foreach (Document d in app.Application.Documents)
            {
                docs.Add(new
                {
                    title = d.Title,
                    kind = DocKind(d),
                    ext = DocExt(d),
                    isFamilyDocument = d.IsFamilyDocument,
                    isActive = active != null && d == active,
                    isLinked = d.IsLinked,
                    path = d.PathName,
                });
            }
            return new { count = docs.Count, activeTitle = active?.Title, documents = docs };
        }

        private static string DocExt(Document d)
        {
            // Unsaved documents have an empty path and yield an empty extension; any exception
            // from path parsing also yields empty. The result is lower-cased so ".RVT" is matched
            // as ".rvt".
            try { return string.IsNullOrEmpty(d.PathName) ? "" : Path.GetExtension(d.PathName).ToLowerInvariant(); }
            catch { return ""; }
        }

        /// <summary>
        /// Maps the file extension to a human-readable kind; any other extension, including none
        /// for unsaved documents, falls to the default branch, which decides between project and
        /// family by IsFamilyDocument.
        /// </summary>
        private static string DocKind(Document d)
        {
            string ext = DocExt(d);
            switch (ext)
            {
                case ".rvt": return "Proyecto (.rvt)";
                case ".rfa": return "Familia (.rfa)";
                case ".rft": return "Plantilla de familia (.rft)";
                case ".rte": return "Plantilla de proyecto (.rte)";
                default:
                    if (!d.IsFamilyDocument) return "Proyecto (sin guardar)";
                    return "Familia (sin guardar)";
            }
        }

        /// <summary>
        /// Summarizes the family manager for a family document: owner category, parameter and type
        /// counts, and the current type name; missing parts give null or 0, and any exception
        /// returns null.
        /// </summary>
        private static object FamilyInfo(Document d)
        {
            try
            {
                FamilyManager fm = d.FamilyManager;
                string category = d.OwnerFamily?.FamilyCategory?.Name;
                return new { category, hasFamilyManager = fm != null, parameterCount = fm?.Parameters?.Size ?? 0, typeCount = fm?.Types?.Size ?? 0, currentType = fm?.CurrentType?.Name };
            }
            catch { return null; }
        }

        // ---------- Helpers de Id ----------

        private static long IdValue(ElementId id)
        {
            return id.Value;
        }

        private static ElementId MakeId(long v)
        {
            return new ElementId(v);
        }

        /// <summary>
        /// Reading Name can throw for some elements; the placeholder keeps listings from failing on
        /// one element.
        /// </summary>
        private static string SafeName(Element e)
        {
            try { return e.Name; }
            catch { return "(sin nombre)"; }
        }

        /// <summary>
        /// Returns null when the parameter is missing or has no value, or if any read throws.
        /// </summary>
        private static string ParamValue(Parameter p)
        {
            if (p == null || !p.HasValue)
            {
                return null;
            }

            try
            {
                // The display string from AsValueString, which carries the document's unit
                // formatting, is preferred; when it is null, the raw value is written with the
                // invariant culture so decimals use a dot.
                switch (p.StorageType)
                {
                    case StorageType.String:
                        return p.AsString();
                    case StorageType.Integer:
                        return p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.Double:
                        return p.AsValueString() ?? p.AsDouble().ToString(CultureInfo.InvariantCulture);
                    case StorageType.ElementId:
                        ElementId id = p.AsElementId();
                        // For element references the fallback is the numeric id of the referenced
                        // element.
                        return p.AsValueString() ?? (id == null ? null : IdValue(id).ToString());
                    default:
                        return p.AsValueString();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A missing key or a JSON null gives null; any other token is returned as its text, e.g. a
        /// number 5 becomes "5".
        /// </summary>
        private static string StrArg(JObject a, string key)
        {
            JToken t = a?[key];
            return t == null || t.Type == JTokenType.Null ? null : t.ToString();
        }

        /// <summary>
        /// Missing or null tokens return the default; if the direct cast throws, the token text is
        /// parsed, and text that is not an integer, e.g. "abc", also returns the default.
        /// </summary>
        private static int IntArg(JObject a, string key, int def)
        {
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null)
            {
                return def;
            }

            try { return (int)t; }
            catch { return int.TryParse(t.ToString(), out int v) ? v : def; }
        }

        /// <summary>
        /// Same rules as IntArg with 64-bit values, used for element ids.
        /// </summary>
        private static long LongArg(JObject a, string key, long def)
        {
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null)
            {
                return def;
            }

            try { return (long)t; }
            catch { return long.TryParse(t.ToString(), out long v) ? v : def; }
        }

        // ---------- Esquemas JSON Schema ----------

        private static JObject NoArgs()
        {
            return new JObject { ["type"] = "object", ["properties"] = new JObject() };
        }

        /// <summary>Propiedad opcional común: documento a consultar por título (para leer varios docs).</summary>
        private static JProperty DocProp()
        {
            return Prop("documentTitle", "string", "Título del documento/proyecto abierto a consultar (opcional; por defecto el activo). Usa list_open_documents para ver los títulos disponibles.");
        }

        /// <summary>
        /// Builds one schema property entry with its JSON type name and description.
        /// </summary>
        private static JProperty Prop(string name, string type, string description)
        {
            return new JProperty(name, new JObject { ["type"] = type, ["description"] = description });
        }

        /// <summary>
        /// Convenience overload for schemas in which every property is optional.
        /// </summary>
        private static JObject Schema(params JProperty[] props)
        {
            return Schema(null, props);
        }

        /// <summary>
        /// Properties keep the order given; JObject.Add throws if two share a name, so each name
        /// must be unique.
        /// </summary>
        private static JObject Schema(string[] required, params JProperty[] props)
        {
            var properties = new JObject();
            foreach (JProperty p in props)
            {
                properties.Add(p);
            }

            var schema = new JObject { ["type"] = "object", ["properties"] = properties };
            // The required array is written only when at least one name is given, so optional-only
            // schemas omit it.
            if (required != null && required.Length > 0)
            {
                schema["required"] = new JArray(required);
            }

            return schema;
        }
    }
}
