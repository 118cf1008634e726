using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp
{
    /// <summary>
    /// Herramientas MCP de ESCRITURA sobre el modelo. Todas crean / modifican
    /// SIEMPRE dentro de una <see cref="Transaction"/> y devuelven mensajes de
    /// error estructurados (nunca lanzan hacia arriba).
    ///
    /// Unidades: el modelo trabaja en pies. Las coordenadas y medidas que llegan
    /// en los argumentos se interpretan en METROS y se convierten aquí con la
    /// constante <see cref="M_TO_FT" />. Los valores de parámetro respetan las
    /// unidades del proyecto (lo que ves en Revit).
    /// </summary>
    internal static class RevitMcpWriteTools
    {
        /// <summary>
        /// Feet per metre (one foot is 0.3048 m). Every coordinate, height and elevation argument
        /// is multiplied by it before reaching the API, so a 3 m height becomes 3 × 3.28084 ≈
        /// 9.8425 ft. Parameter values never pass through it.
        /// </summary>
        private const double M_TO_FT = 3.280839895013123;

        /// <summary>
        /// Returns a new list of thirteen descriptors on each call; nothing is cached. Three of
        /// them (list_bindable_categories, list_project_parameters, list_family_types) are flagged
        /// IsWrite = false and open no transaction. The schemas only describe the arguments; each
        /// handler still does its own validation.
        /// </summary>
        public static List<McpTool> BuildAll()
        {
            // Registration order is the order in which the tools appear in the returned list.
            var tools = new List<McpTool>();

            // Only 'parameter' and 'value' are required by the schema. The handler itself requires
            // at least one of 'id' or 'ids' and merges the two.
            tools.Add(new McpTool
            {
                Name = "set_parameter",
                IsWrite = true,
                Description =
                    "Cambia el valor de un parámetro en uno o varios elementos. Acepta " +
                    "'id' (uno) o 'ids' (lista). El valor respeta las unidades del proyecto " +
                    "(p.ej. longitud en mm si el proyecto está en mm).",
                InputSchema = Schema(new[] { "parameter", "value" },
                    Prop("id", "integer", "Id de un elemento (alternativa a 'ids')."),
                    PropArr("ids", "integer", "Lista de Ids de elementos a modificar (alternativa a 'id')."),
                    Prop("parameter", "string", "Nombre del parámetro a cambiar (tal como aparece en Revit)."),
                    Prop("value", "string", "Nuevo valor. Para Sí/No usa true/false.")),
                Run = SetParameter
            });

            tools.Add(new McpTool
            {
                Name = "list_bindable_categories",
                IsWrite = false,
                Description =
                    "Lista las categorías del proyecto que ADMITEN parámetros (las que aparecen " +
                    "en el diálogo de Parámetros de proyecto), con el nombre exacto en el idioma " +
                    "de tu Revit. Úsala antes de create_project_parameter si dudas del nombre.",
                InputSchema = Schema(
                    Prop("filter", "string", "Filtra por texto (opcional, coincidencia parcial).")),
                Run = ListBindableCategories
            });

            tools.Add(new McpTool
            {
                Name = "list_project_parameters",
                IsWrite = false,
                Description =
                    "Lista los PARÁMETROS DE PROYECTO ya existentes (los de Gestionar → " +
                    "Parámetros de proyecto): nombre, si es compartido, de ejemplar o de tipo, " +
                    "tipo de dato, grupo y categorías asignadas.",
                InputSchema = Schema(
                    Prop("filter", "string", "Filtra por nombre (opcional, coincidencia parcial).")),
                Run = ListProjectParameters
            });

            // Only name, dataType and categories are required. An unrecognised dataType silently
            // becomes text and an unrecognised group becomes data, because of the default branches
            // in ProjSpecFromString and ProjGroupFromString.
            tools.Add(new McpTool
            {
                Name = "create_project_parameter",
                IsWrite = true,
                Description =
                    "Crea un PARÁMETRO DE PROYECTO (compartido) y lo asigna a las categorías " +
                    "indicadas: equivale a Gestionar → Parámetros de proyecto → Agregar. Si el " +
                    "parámetro ya existe, añade las categorías nuevas a las que ya tenía. Usa el " +
                    "archivo de parámetros compartidos (.txt) del proyecto; si no hay ninguno " +
                    "configurado, crea uno automáticamente.",
                InputSchema = Schema(
                    new[] { "name", "dataType", "categories" },
                    Prop("name", "string", "Nombre del parámetro (p.ej. 'Especialidad')."),
                    Prop("dataType", "string", "Tipo de dato: text | multiline | url | integer | number | length | area | volume | angle | yesno | material | currency."),
                    PropArr("categories", "string", "Categorías a las que se asigna, con el nombre que ves en Revit ('Muros', 'Vistas', 'Niveles'...). También acepta BuiltInCategory ('OST_Walls')."),
                    Prop("isInstance", "boolean", "true = parámetro de ejemplar (por defecto); false = de tipo."),
                    Prop("group", "string", "Agrupar en: data | identity | text | dimensions | constraints | materials | graphics | general | ifc | phasing | structural. Por defecto data."),
                    Prop("description", "string", "Descripción / tooltip del parámetro (opcional)."),
                    Prop("sharedGroup", "string", "Grupo dentro del archivo de parámetros compartidos (por defecto 'PRIRONIX')."),
                    Prop("sharedParameterFile", "string", "Ruta a un .txt de parámetros compartidos (opcional; si se indica pasa a ser el del proyecto).")),
                Run = CreateProjectParameter
            });

            // Elevation is taken in metres and converted to feet. A rejected name leaves the name
            // Revit assigned automatically.
            tools.Add(new McpTool
            {
                Name = "create_level",
                IsWrite = true,
                Description = "Crea un nivel a la cota indicada (en metros).",
                InputSchema = Schema(new[] { "name", "elevation" },
                    Prop("name", "string", "Nombre del nivel."),
                    Prop("elevation", "number", "Cota en metros.")),
                Run = CreateLevel
            });

            // Both end points lie at Z = 0. The optional name is applied after creation and
            // ignored if Revit refuses it.
            tools.Add(new McpTool
            {
                Name = "create_grid",
                IsWrite = true,
                Description = "Crea una rejilla (grid) recta entre dos puntos (en metros).",
                InputSchema = Schema(new[] { "start", "end" },
                    PropPoint("start", "Punto inicial {x, y} en metros."),
                    PropPoint("end", "Punto final {x, y} en metros."),
                    Prop("name", "string", "Nombre de la rejilla (opcional).")),
                Run = CreateGrid
            });

            // ResolveLevel tries levelId before levelName. With neither set, or with values that
            // match nothing, it uses the lowest level. wallTypeName is matched exactly first, then
            // as a substring, then the first wall type is used.
            tools.Add(new McpTool
            {
                Name = "create_wall",
                IsWrite = true,
                Description =
                    "Crea un muro recto entre dos puntos, sobre un nivel, con una altura. " +
                    "Puntos y altura en metros.",
                InputSchema = Schema(new[] { "start", "end", "height" },
                    PropPoint("start", "Punto inicial {x, y} en metros."),
                    PropPoint("end", "Punto final {x, y} en metros."),
                    Prop("height", "number", "Altura del muro en metros."),
                    Prop("levelName", "string", "Nombre del nivel base (opcional; por defecto el más bajo)."),
                    Prop("levelId", "integer", "Id del nivel base (opcional, prioritario sobre levelName)."),
                    Prop("wallTypeName", "string", "Nombre del tipo de muro (opcional; por defecto el primero)."),
                    Prop("structural", "boolean", "true para muro estructural (por defecto false).")),
                Run = CreateWall
            });

            // The contour is closed automatically by CreateFloor, so repeating the first point at
            // the end is optional.
            tools.Add(new McpTool
            {
                Name = "create_floor",
                IsWrite = true,
                Description =
                    "Crea un suelo/losa a partir de un contorno cerrado de puntos (en metros), " +
                    "sobre un nivel.",
                InputSchema = Schema(new[] { "points" },
                    PropPointArr("points", "Lista de puntos {x, y} en metros (mínimo 3) que forman el contorno cerrado."),
                    Prop("levelName", "string", "Nombre del nivel (opcional; por defecto el más bajo)."),
                    Prop("levelId", "integer", "Id del nivel (opcional)."),
                    Prop("floorTypeName", "string", "Nombre del tipo de suelo (opcional; por defecto el primero).")),
                Run = CreateFloor
            });

            // Read-only listing. 'limit' is clamped to between 1 and 2000 in ListFamilyTypes.
            tools.Add(new McpTool
            {
                Name = "list_family_types",
                IsWrite = false,
                Description =
                    "Lista los tipos de familia cargados (FamilySymbol) que se pueden colocar: " +
                    "id, familia, tipo y categoría. Útil antes de place_family_instance.",
                InputSchema = Schema(
                    Prop("category", "string", "Filtra por nombre de categoría (opcional, coincidencia parcial)."),
                    Prop("limit", "integer", "Máximo a devolver (por defecto 200).")),
                Run = ListFamilyTypes
            });

            // Only 'location' is required by the schema. The handler separately requires symbolId
            // or symbolName, and the presence of hostId and levelId/levelName picks which
            // NewFamilyInstance overload is used.
            tools.Add(new McpTool
            {
                Name = "place_family_instance",
                IsWrite = true,
                Description =
                    "Coloca una instancia de una familia cargada en un punto (metros). Identifica la " +
                    "familia por symbolId, o por symbolName (+ familyName opcional). Para familias " +
                    "HOSPEDADAS (puertas/ventanas en muro) pasa 'hostId' con el Id del muro anfitrión y " +
                    "un 'location' sobre ese muro.",
                InputSchema = Schema(new[] { "location" },
                    Prop("symbolId", "integer", "Id del tipo de familia (FamilySymbol) a colocar."),
                    Prop("symbolName", "string", "Nombre del tipo (alternativa a symbolId)."),
                    Prop("familyName", "string", "Nombre de la familia (opcional, para desambiguar symbolName)."),
                    PropPointZ("location", "Punto {x, y, z} en metros. Para hospedadas en muro, debe caer sobre el muro."),
                    Prop("hostId", "integer", "Id del elemento anfitrión (p.ej. un muro) para familias hospedadas como puertas/ventanas (opcional)."),
                    Prop("levelName", "string", "Nivel anfitrión (opcional)."),
                    Prop("levelId", "integer", "Id del nivel anfitrión (opcional).")),
                Run = PlaceFamilyInstance
            });

            // No property is required, because ResolveLevel falls back to the lowest level.
            tools.Add(new McpTool
            {
                Name = "create_floor_plan",
                IsWrite = true,
                Description = "Crea una vista de planta (floor plan) para un nivel.",
                InputSchema = Schema(
                    Prop("levelName", "string", "Nombre del nivel (opcional; por defecto el más bajo)."),
                    Prop("levelId", "integer", "Id del nivel (opcional)."),
                    Prop("name", "string", "Nombre de la vista (opcional).")),
                Run = CreateFloorPlan
            });

            // A title block name is matched by substring. With no match, the first title block is
            // used; with none loaded, the sheet is created without one.
            tools.Add(new McpTool
            {
                Name = "create_sheet",
                IsWrite = true,
                Description = "Crea un plano (sheet). Opcionalmente con un cajetín (title block) por nombre.",
                InputSchema = Schema(
                    Prop("number", "string", "Número de plano (opcional)."),
                    Prop("name", "string", "Nombre del plano (opcional)."),
                    Prop("titleBlockTypeName", "string", "Nombre del tipo de cajetín (opcional; por defecto el primero disponible).")),
                Run = CreateSheet
            });

            // Unlike the other write handlers, this one does not call RequireProject.
            tools.Add(new McpTool
            {
                Name = "create_text_note",
                IsWrite = true,
                Description =
                    "Crea una nota de texto en una vista (por defecto la vista activa), en una " +
                    "posición {x, y} en metros.",
                InputSchema = Schema(new[] { "text", "position" },
                    Prop("text", "string", "Texto de la nota."),
                    PropPoint("position", "Posición {x, y} en metros dentro de la vista."),
                    Prop("viewId", "integer", "Id de la vista (opcional; por defecto la vista activa)."),
                    Prop("textTypeName", "string", "Nombre del tipo de texto (opcional).")),
                Run = CreateTextNote
            });

            return tools;
        }

        // ------------------------------------------------------------------ //
        //  Tool: set_parameter
        // ------------------------------------------------------------------ //

        private static object SetParameter(UIApplication app, JObject a)
        {
            // Doc throws if no document is open, so this check comes before any argument handling.
            var doc = Doc(app);
            var param = StrArg(a, "parameter");
            if (string.IsNullOrWhiteSpace(param))
                throw new ArgumentException("Falta 'parameter'.");
            // The raw token is kept rather than a string so that ApplyValue can tell JSON booleans
            // and numbers from text.
            var value = a["value"];
            if (value == null || value.Type == JTokenType.Null)
                throw new ArgumentException("Falta 'value'.");

            // 'ids' and 'id' are merged. An 'ids' entry that cannot be converted to long makes the
            // cast throw before any transaction starts.
            var ids = new List<long>();
            if (a["ids"] is JArray arr)
                ids.AddRange(arr.Select(t => (long)t));
            // long.MinValue is the "absent" sentinel that every optional id argument in this class
            // uses.
            var singleId = LongArg(a, "id", long.MinValue);
            if (singleId != long.MinValue) ids.Add(singleId);
            if (ids.Count == 0) throw new ArgumentException("Indica 'id' o 'ids'.");

            var resultados = new List<object>();
            // A single transaction covers all elements. Per-element problems are recorded as
            // result rows instead of aborting, so the other elements are still written and the
            // transaction is committed even if every row failed.
            using (var tx = new Transaction(doc, "MCP: set_parameter '" + param + "'"))
            {
                tx.Start();
                // Distinct processes an id only once when it appears twice. For example, ids [5,
                // 7] plus id 5 gives the list 5, 7, 5, and 5 and 7 are each written once.
                foreach (var raw in ids.Distinct())
                {
                    var el = doc.GetElement(new ElementId(raw));
                    if (el == null)
                    {
                        resultados.Add(new { id = raw, ok = false, motivo = "no existe" });
                        continue;
                    }
                    // The parameter is looked up by its display name on the element, so an
                    // instance element does not expose a type parameter through this call.
                    var p = el.LookupParameter(param);
                    if (p == null)
                    {
                        resultados.Add(new { id = raw, ok = false,
                            motivo = "parámetro no encontrado" });
                        continue;
                    }
                    if (p.IsReadOnly)
                    {
                        resultados.Add(new { id = raw, ok = false, motivo = "parámetro de solo lectura" });
                        continue;
                    }
                    // Exceptions from ApplyValue are caught per element, so a bad value on one
                    // element does not stop the rest of the loop.
                    try
                    {
                        ApplyValue(p, value);
                        // ReadBack reports the value as Revit now formats it, which shows how the
                        // input was interpreted, for example which units were applied.
                        resultados.Add(new { id = raw, ok = true, valor = ReadBack(p) });
                    }
                    catch (Exception exP)
                    {
                        resultados.Add(new { id = raw, ok = false, motivo = exP.Message });
                    }
                }
                tx.Commit();
            }

            // The rows are anonymous objects of two shapes, {id, ok, motivo} and {id, ok, valor}.
            // dynamic reads the shared 'ok' member from both so successful writes can be counted.
            return new
            {
                parametro = param,
                cambiados = resultados.Count(r => (bool)((dynamic)r).ok),
                resultados
            };
        }

        // ------------------------------------------------------------------ //
        //  Tools: parámetros de proyecto
        // ------------------------------------------------------------------ //

        private static object ListBindableCategories(UIApplication app, JObject a)
        {
            // There is no RequireProject call here, so this listing also runs against a family
            // document.
            var doc = Doc(app);
            var filter = StrArg(a, "filter");
            // Only categories that accept bound parameters and have a non-empty name are kept. The
            // filter is a case-insensitive substring, and the results are sorted by the localised
            // name with the current culture.
            var cats = doc.Settings.Categories.Cast<Category>()
                .Where(c => c.AllowsBoundParameters && !string.IsNullOrEmpty(c.Name))
                .Where(c => string.IsNullOrWhiteSpace(filter)
                            || c.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => new
                {
                    nombre = c.Name,
                    // BuiltInCategory estable para comparar entre proyectos aunque el
                    // idioma cambie.
                    builtIn = BicName(c)
                })
                .ToList();
            return new { total = cats.Count, categorias = cats };
        }

        private static object ListProjectParameters(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            // Project parameter bindings only make sense in a project, so a family document is
            // rejected with the explanatory message.
            RequireProject(doc);
            var filter = StrArg(a, "filter");

            var rows = new List<KeyValuePair<string, object>>();
            // The binding map is walked with its iterator: Key is the parameter Definition and
            // Current is its Binding.
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
            {
                var def = it.Key;
                if (def == null) continue;
                // The filter is applied to the definition name only, as a case-insensitive
                // substring.
                if (!string.IsNullOrWhiteSpace(filter)
                    && def.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;

                // A binding that is not an ElementBinding yields an empty category list instead of
                // failing.
                var binding = it.Current as ElementBinding;
                var cats = binding?.Categories?.Cast<Category>()
                    .Select(c => c.Name)
                    .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                    .ToList() ?? new List<string>();

                bool compartido = false;
                string guid = null;
                // A definition counts as shared only when its id resolves to a
                // SharedParameterElement, which is also the only source of the GUID. Every other
                // definition is reported with compartido false and guid null.
                if (def is InternalDefinition idef)
                {
                    var sp = doc.GetElement(idef.Id) as SharedParameterElement;
                    if (sp != null) { compartido = true; guid = sp.GuidValue.ToString(); }
                }

                rows.Add(new KeyValuePair<string, object>(def.Name, new
                {
                    nombre = def.Name,
                    compartido,
                    guid,
                    ambito = binding is InstanceBinding ? "ejemplar" : "tipo",
                    tipoDeDato = SpecLabel(def),
                    grupo = GroupLabel(def),
                    categorias = cats
                }));
            }

            // Rows carry the name as their key so they can be sorted by name with the current
            // culture before only the payload objects are returned.
            var lista = rows.OrderBy(r => r.Key, StringComparer.CurrentCultureIgnoreCase)
                            .Select(r => r.Value).ToList();
            return new { total = lista.Count, parametros = lista };
        }

        private static object CreateProjectParameter(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            // Shared parameters can only be bound in a project, so a family document stops here
            // before the shared parameter file is touched.
            RequireProject(doc);
            var revit = app.Application;

            var name = StrArg(a, "name");
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Falta 'name'.");

            // A missing or non-array 'categories' gives an empty list, and blank entries are
            // dropped, so both cases end in the error below.
            var catsNames = (a["categories"] as JArray)?
                .Select(t => t.ToString())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList() ?? new List<string>();
            if (catsNames.Count == 0)
                throw new ArgumentException("Indica al menos una categoría en 'categories'.");

            // Parameters are created as instance parameters unless isInstance is explicitly false.
            bool isInstance = BoolArg(a, "isInstance", true);
            ForgeTypeId spec = ProjSpecFromString(StrArg(a, "dataType"));
            ForgeTypeId group = ProjGroupFromString(StrArg(a, "group"));

            // Resolver categorías contra el documento por nombre, con el BuiltInCategory
            // como plan B.
            var catSet = revit.Create.NewCategorySet();
            var noResueltas = new List<string>();
            foreach (var cn in catsNames)
            {
                var cat = ResolveBindableCategory(doc, cn);
                if (cat == null) { noResueltas.Add(cn); continue; }
                // The Contains check stops duplicates when two inputs resolve to the same
                // category, such as 'Muros' and 'OST_Walls'.
                if (!catSet.Contains(cat)) catSet.Insert(cat);
            }
            // The call fails only when no category resolved. Names that did not resolve are
            // returned to the caller in noResueltas.
            if (catSet.IsEmpty)
                throw new InvalidOperationException(
                    "Ninguna categoría válida: " + string.Join(", ", noResueltas)
                    + ". Usa list_bindable_categories para ver los nombres exactos.");

            // ABRIR (o crear) el archivo de parámetros compartidos.
            var defFile = EnsureSharedParameterFile(revit, StrArg(a, "sharedParameterFile"));

            var groupName = StrArg(a, "sharedGroup");
            if (string.IsNullOrWhiteSpace(groupName)) groupName = "PRIRONIX";
            // A missing group is created inside the shared parameter file itself.
            var defGroup = defFile.Groups[groupName] ?? defFile.Groups.Create(groupName);

            // The existing definition is searched for across every group in the file, not only
            // sharedGroup. A same-named definition anywhere in the file is reused, and in that
            // case the requested dataType and description are not applied.
            var existing = defFile.Groups.Cast<DefinitionGroup>()
                .Select(g => g.Definitions[name] as ExternalDefinition)
                .FirstOrDefault(d => d != null);

            bool nuevo = false;
            if (existing == null)
            {
                // A new definition gets the spec resolved from dataType, plus the description when
                // one was supplied.
                var opts = new ExternalDefinitionCreationOptions(name, spec);
                var desc = StrArg(a, "description");
                if (!string.IsNullOrWhiteSpace(desc)) opts.Description = desc;
                existing = defGroup.Definitions.Create(opts) as ExternalDefinition;
                nuevo = true;
            }
            if (existing == null)
                throw new InvalidOperationException(
                    $"No se pudo crear la definición compartida '{name}'.");

            // Si ya estaba asignado, conservar sus categorías actuales y añadir las nuevas.
            bool yaAsignado = false;
            string ambitoActual = null;
            // Indexing ParameterBindings by definition returns the current binding when the
            // parameter is already bound to this document.
            var bindingActual = doc.ParameterBindings[existing] as ElementBinding;
            if (bindingActual != null)
            {
                yaAsignado = true;
                ambitoActual = bindingActual is InstanceBinding ? "ejemplar" : "tipo";
                // The categories already bound are merged into catSet, because ReInsert replaces
                // the whole binding and would otherwise drop them.
                foreach (Category c in bindingActual.Categories)
                    if (!catSet.Contains(c)) catSet.Insert(c);
            }

            // El ámbito/categorías de un parámetro ya asignado se edita con ReInsert;
            // Insert solo sirve para asignarlo por primera vez.
            Binding binding = isInstance ? (Binding)revit.Create.NewInstanceBinding(catSet)
                                         : revit.Create.NewTypeBinding(catSet);

            bool ok;
            // Insert and ReInsert both need an open transaction. The transaction is committed
            // whatever the call returns, and a false result becomes an exception only after it has
            // closed.
            using (var tx = new Transaction(doc, "MCP: parámetro de proyecto '" + name + "'"))
            {
                tx.Start();
                ok = yaAsignado
                    ? doc.ParameterBindings.ReInsert(existing, binding, group)
                    : doc.ParameterBindings.Insert(existing, binding, group);
                tx.Commit();
            }
            if (!ok)
            {
                var ambitoNuevo = isInstance ? "ejemplar" : "tipo";
                // The scope-conflict explanation is given only when the parameter was already
                // bound with a different scope; every other rejection gets the generic hint.
                var conflicto = yaAsignado && ambitoActual != ambitoNuevo
                    ? $" Ya existe como parámetro de {ambitoActual} y Revit no permite cambiarlo " +
                      $"a {ambitoNuevo}: bórralo primero en Gestionar → Parámetros de proyecto."
                    : " Revisa que las categorías admitan parámetros y que el tipo de dato sea compatible.";
                throw new InvalidOperationException(
                    $"Revit rechazó asignar el parámetro '{name}'." + conflicto);
            }

            // categorias lists the merged set, old categories included. archivoCompartidos is the
            // shared file the application is actually using after EnsureSharedParameterFile.
            return new
            {
                ok = true,
                nombre = name,
                tipoDeDato = LabelOf(existing.GetDataType()),   // el de la definición asignada, que puede ser anterior
                ambito = isInstance ? "ejemplar" : "tipo",
                grupo = LabelOfGroup(group),
                categorias = catSet.Cast<Category>()
                    .Select(c => c.Name)
                    .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(),
                noResueltas = noResueltas,
                archivoCompartidos = revit.SharedParametersFilename,
                grupoCompartido = groupName,
                creado = nuevo,
                actualizado = yaAsignado
            };
        }

        // Abre el archivo de parámetros compartidos actual; si no hay ninguno (o la ruta
        // indicada no existe), lo crea en %AppData%\PRIRONIX y lo deja como activo.
        private static DefinitionFile EnsureSharedParameterFile(Autodesk.Revit.ApplicationServices.Application revit, string requestedPath)
        {
            // For a requested path, the directory and an empty UTF-8 file are created only when
            // missing, so an existing file is never overwritten. The path then becomes the
            // application's active shared parameter file.
            if (!string.IsNullOrWhiteSpace(requestedPath))
            {
                var dir = System.IO.Path.GetDirectoryName(requestedPath);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);
                if (!System.IO.File.Exists(requestedPath))
                    System.IO.File.WriteAllText(requestedPath, string.Empty, System.Text.Encoding.UTF8);
                revit.SharedParametersFilename = requestedPath;
            }

            DefinitionFile defFile = null;
            // A failed open is treated the same as no configured file, whether it throws or
            // returns null.
            try { defFile = revit.OpenSharedParameterFile(); } catch { defFile = null; }
            // This returns the requested file or the previously configured file whenever Revit can
            // open it.
            if (defFile != null) return defFile;

            // Sin archivo configurado: se crea uno propio y se deja como activo.
            var fallback = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "PRIRONIX", "PRIRONIX_SharedParameters.txt");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(fallback));
            if (!System.IO.File.Exists(fallback))
                System.IO.File.WriteAllText(fallback, string.Empty, System.Text.Encoding.UTF8);

            // The fallback file becomes the active setting before it is opened, because
            // OpenSharedParameterFile reads whatever SharedParametersFilename points to.
            revit.SharedParametersFilename = fallback;
            try { defFile = revit.OpenSharedParameterFile(); } catch { defFile = null; }
            // Only when even the fallback cannot be opened does the tool fail and point the user
            // to the manual configuration.
            if (defFile == null)
                throw new InvalidOperationException(
                    "No se pudo abrir ni crear el archivo de parámetros compartidos (.txt). " +
                    "Configura uno en Gestionar → Parámetros compartidos.");
            return defFile;
        }

        // Categoría del documento que admite parámetros, por nombre (el del idioma de
        // Revit) con fallback al BuiltInCategory.
        private static Category ResolveBindableCategory(Document doc, string nameOrBic)
        {
            // The candidate list is rebuilt on every call and has the same filter as
            // ListBindableCategories, so every name that listing shows is accepted here.
            var cats = doc.Settings.Categories.Cast<Category>()
                .Where(c => c.AllowsBoundParameters && !string.IsNullOrEmpty(c.Name))
                .ToList();

            // 1) nombre exacto (mayúsculas/minúsculas indiferentes)
            var exact = cats.FirstOrDefault(c =>
                c.Name.Equals(nameOrBic, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            // 2) BuiltInCategory
            if (nameOrBic.StartsWith("OST_", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // Enum.Parse ignores case here. An OST_ name that is not a defined member
                    // throws, the empty catch swallows it, and matching continues with the
                    // substring step.
                    var bic = (BuiltInCategory)System.Enum.Parse(typeof(BuiltInCategory), nameOrBic, true);
                    // A built-in category's Id value equals its BuiltInCategory value, so the enum
                    // is compared directly against the category ids.
                    var byBic = cats.FirstOrDefault(c => c.Id.Value == (long)bic);
                    if (byBic != null) return byBic;
                }
                catch { }
            }

            // 3) el nombre de la categoría contiene el texto
            return cats.FirstOrDefault(c =>
                c.Name.IndexOf(nameOrBic, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string BicName(Category c)
        {
            try
            {
                // The id value is cast straight to the enum. Ids that are not defined members
                // yield null instead of a numeric string.
                var bic = (BuiltInCategory)c.Id.Value;
                return Enum.IsDefined(typeof(BuiltInCategory), bic) ? bic.ToString() : null;
            }
            catch { return null; }
        }

        private static string LabelOf(ForgeTypeId spec)
        {
            // If no label is available, the raw TypeId string is returned; a null spec gives null.
            try { return LabelUtils.GetLabelForSpec(spec); } catch { return spec?.TypeId; }
        }

        private static string LabelOfGroup(ForgeTypeId group)
        {
            try { return LabelUtils.GetLabelForGroup(group); } catch { return group?.TypeId; }
        }

        private static string SpecLabel(Definition def)
        {
            // Any exception while reading the definition becomes null, so one odd row cannot stop
            // the listing.
            try { return LabelOf(def.GetDataType()); } catch { return null; }
        }

        private static string GroupLabel(Definition def)
        {
            try { return LabelOfGroup(def.GetGroupTypeId()); } catch { return null; }
        }

        // Tipo de dato desde el nombre que escribe quien llama (en inglés o en español);
        // si no lo reconoce, texto.
        private static ForgeTypeId ProjSpecFromString(string s)
        {
            // Input is trimmed and lower-cased with the invariant culture, and both accented and
            // unaccented Spanish spellings are accepted. For example, "  Longitud " becomes
            // "longitud" and maps to Length, while "text" or an empty value falls through to Text.
            var key = (s ?? "").Trim().ToLowerInvariant();
#pragma warning disable CS0618
            switch (key)
            {
                case "multiline":
                case "multilinea":
                case "multilínea":
                    return SpecTypeId.String.MultilineText;
                case "url":
                    return SpecTypeId.String.Url;
                case "integer":
                case "entero":
                    return SpecTypeId.Int.Integer;
                case "number":
                case "numero":
                case "número":
                    return SpecTypeId.Number;
                case "length":
                case "longitud":
                    return SpecTypeId.Length;
                case "area":
                case "área":
                    return SpecTypeId.Area;
                case "volumen":
                case "volume":
                    return SpecTypeId.Volume;
                case "angulo":
                case "ángulo":
                case "angle":
                    return SpecTypeId.Angle;
                case "boolean":
                case "bool":
                case "sino":
                case "yesno":
                case "si/no":
                    return SpecTypeId.Boolean.YesNo;
                case "material":
                    return SpecTypeId.Reference.Material;
                case "moneda":
                case "currency":
                    return SpecTypeId.Currency;
                default:
                    return SpecTypeId.String.Text;
            }
#pragma warning restore CS0618
        }

        private static ForgeTypeId ProjGroupFromString(string s)
        {
            // Normalised the same way as ProjSpecFromString. Note that "dimensions"/"dimensiones"
            // maps to the Geometry group, and anything unrecognised, including "data", yields
            // Data.
            var key = (s ?? "").Trim().ToLowerInvariant();
#pragma warning disable CS0618
            switch (key)
            {
                case "identity":
                case "identidad":
                    return GroupTypeId.IdentityData;
                case "text":
                case "texto":
                    return GroupTypeId.Text;
                case "dimensions":
                case "dimensiones":
                    return GroupTypeId.Geometry;
                case "constraints":
                case "restricciones":
                    return GroupTypeId.Constraints;
                case "materials":
                case "materiales":
                    return GroupTypeId.Materials;
                case "graphics":
                case "graficos":
                case "gráficos":
                    return GroupTypeId.Graphics;
                case "general":
                    return GroupTypeId.General;
                case "ifc":
                    return GroupTypeId.Ifc;
                case "fases":
                case "phasing":
                    return GroupTypeId.Phasing;
                case "structural":
                case "estructural":
                    return GroupTypeId.Structural;
                default:
                    return GroupTypeId.Data;
            }
#pragma warning restore CS0618
        }

        private static void ApplyValue(Parameter p, JToken value)
        {
            // Normalizamos a string y dejamos que Revit lo interprete con su
            // parser de unidades (acepta "3000", "3m", "120.5" ...). Para el
            // resto de tipos intentamos ValueString y, si falla, escritura directa.
            // (un número JSON, con punto decimal sea cual sea la cultura de Revit)
            var s = value.Type == JTokenType.Boolean ? ((bool)value ? "true" : "false")
                : value is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : value.ToString();

            // How the string is applied depends on how Revit stores the parameter, not on the JSON
            // type received.
            switch (p.StorageType)
            {
                case StorageType.String:
                    p.Set(s);
                    break;
                case StorageType.Integer:
                    // Booleans are tried first so Yes/No parameters accept true/false.
                    // NumberStyles.Any with the invariant culture accepts "1,000" as 1000 and
                    // "3.0" as 3, while "3.5" falls through to SetValueString.
                    if (bool.TryParse(s, out var b)) { p.Set(b ? 1 : 0); break; }
                    if (int.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var iv))
                    { p.Set(iv); break; }
                    if (!p.SetValueString(s))
                        throw new ArgumentException("No pude interpretar '" + s + "' como entero.");
                    break;
                case StorageType.Double:
                    // The display-unit parser is tried before a raw number. "3000" in a millimetre
                    // project is stored as 3000 mm, and the plain Set is used only if parsing
                    // fails, in which case the value is taken in internal units such as feet.
                    if (p.SetValueString(s)) break; // acepta "3000", "3 m", "1.5 m²"...
                    if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var dv))
                    { p.Set(dv); break; }
                    throw new ArgumentException("No pude interpretar '" + s + "' como número.");
                case StorageType.ElementId:
                    // The text must be a plain integer id. Nothing checks that the id refers to an
                    // element of a suitable kind before Set is called.
                    if (long.TryParse(s, out var lid))
                    { p.Set(new ElementId(lid)); break; }
                    throw new ArgumentException("Para este parámetro se espera un Id; recibí '" + s + "'.");
                default:
                    throw new ArgumentException("Tipo de almacenamiento no soportado.");
            }
        }

        private static string ReadBack(Parameter p)
        {
            try
            {
                // The formatted AsValueString is preferred, with the raw stored value
                // (culture-invariant) as fallback when it returns null.
                switch (p.StorageType)
                {
                    case StorageType.String:    return p.AsString();
                    case StorageType.Integer:   return p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.Double:    return p.AsValueString() ?? p.AsDouble().ToString(CultureInfo.InvariantCulture);
                    case StorageType.ElementId: return p.AsValueString() ?? p.AsElementId().Value.ToString();
                    default:                    return p.AsValueString();
                }
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------ //
        //  Tool: create_level
        // ------------------------------------------------------------------ //

        private static object CreateLevel(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);
            var name = StrArg(a, "name");
            // NaN marks a missing value. A string that cannot be parsed as a number also ends up
            // as NaN, so it gets the same error.
            var elevationM = DblArg(a, "elevation", double.NaN);
            if (double.IsNaN(elevationM)) throw new ArgumentException("Falta 'elevation' (metros).");

            Level level;
            using (var tx = new Transaction(doc, "MCP: crear nivel '" + name + "'"))
            {
                tx.Start();
                // Example: an elevation of 3 m creates the level at 3 × 3.28084 ≈ 9.8425 ft.
                level = Level.Create(doc, elevationM * M_TO_FT);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // A rejected name leaves the level's automatic name, and the returned 'nombre'
                    // reads back the name actually in use.
                    try { level.Name = name; } catch { /* nombre duplicado o inválido: se queda el auto */ }
                }
                tx.Commit();
            }
            // elevacion_m echoes the metre input rather than reading the level back.
            return new { ok = true, id = level.Id.Value, nombre = level.Name, elevacion_m = elevationM };
        }

        // ------------------------------------------------------------------ //
        //  Tool: create_grid
        // ------------------------------------------------------------------ //

        private static object CreateGrid(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);
            // A point object without x or y gets 0 for that coordinate; only a missing point
            // object is an error.
            var (x1, y1) = PointXY(a, "start");
            var (x2, y2) = PointXY(a, "end");
            var name = StrArg(a, "name");

            Grid grid;
            // If any call inside the using block throws, the transaction is disposed without a
            // commit and Revit rolls it back.
            using (var tx = new Transaction(doc, "MCP: crear rejilla"))
            {
                tx.Start();
                var line = Line.CreateBound(
                    new XYZ(x1 * M_TO_FT, y1 * M_TO_FT, 0),
                    new XYZ(x2 * M_TO_FT, y2 * M_TO_FT, 0));
                // The grid follows the line exactly, with its bubble end set by the start point.
                grid = Grid.Create(doc, line);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // A duplicate or invalid grid name is ignored, and the returned name reflects
                    // what Revit kept.
                    try { grid.Name = name; } catch { }
                }
                tx.Commit();
            }
            return new { ok = true, id = grid.Id.Value, nombre = grid.Name };
        }

        // ------------------------------------------------------------------ //
        //  Tool: create_wall
        // ------------------------------------------------------------------ //

        private static object CreateWall(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);
            var (x1, y1) = PointXY(a, "start");
            var (x2, y2) = PointXY(a, "end");
            var heightM = DblArg(a, "height", double.NaN);
            if (double.IsNaN(heightM)) throw new ArgumentException("Falta 'height' (metros).");
            var structural = BoolArg(a, "structural", false);

            // Level and wall type are resolved before the transaction so lookup errors throw
            // without any model change.
            var level = ResolveLevel(doc, a);
            // ResolveType returns null only when the project has no wall type at all, because it
            // falls back to the first one.
            var wt = ResolveType<WallType>(doc, StrArg(a, "wallTypeName"))
                     ?? throw new InvalidOperationException("No hay tipos de muro en el proyecto.");

            Wall wall;
            using (var tx = new Transaction(doc, "MCP: crear muro"))
            {
                tx.Start();
                var line = Line.CreateBound(
                    new XYZ(x1 * M_TO_FT, y1 * M_TO_FT, 0),
                    new XYZ(x2 * M_TO_FT, y2 * M_TO_FT, 0));
                // Base offset is 0 and flip is false. Height is converted to feet, so a 2.7 m wall
                // is created 8.858 ft high.
                wall = Wall.Create(doc, line, wt.Id, level.Id, heightM * M_TO_FT, 0, false, structural);
                tx.Commit();
            }
            return new
            {
                ok = true, id = wall.Id.Value,
                tipo = wt.Name, nivel = level.Name, altura_m = heightM
            };
        }

        // ------------------------------------------------------------------ //
        //  Tool: create_floor
        // ------------------------------------------------------------------ //

        private static object CreateFloor(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);
            // Entries of 'points' that are not JSON objects are skipped by PointList.
            var points = PointList(a, "points");
            // The exact tuple comparison removes a repeated closing point. For example, a square
            // sent as five points whose last equals the first becomes four corners.
            if (points.Count > 3 && points[0] == points[^1]) points.RemoveAt(points.Count - 1);   // el contorno ya se cierra solo
            if (points.Count < 3) throw new ArgumentException("'points' necesita al menos 3 puntos.");

            var level = ResolveLevel(doc, a);
            var ft = ResolveType<FloorType>(doc, StrArg(a, "floorTypeName"))
                     ?? throw new InvalidOperationException("No hay tipos de suelo en el proyecto.");

            Floor floor;
            using (var tx = new Transaction(doc, "MCP: crear suelo"))
            {
                tx.Start();
                var loop = new CurveLoop();
                // The modulo joins the last point back to the first. With four points the edges
                // are 0–1, 1–2, 2–3 and 3–0, which gives the closed loop Floor.Create needs.
                for (int i = 0; i < points.Count; i++)
                {
                    var (ax, ay) = points[i];
                    var (bx, by) = points[(i + 1) % points.Count];
                    loop.Append(Line.CreateBound(
                        new XYZ(ax * M_TO_FT, ay * M_TO_FT, 0),
                        new XYZ(bx * M_TO_FT, by * M_TO_FT, 0)));
                }
                // A single loop is passed, so the floor has an outer boundary and no openings.
                floor = Floor.Create(doc, new List<CurveLoop> { loop }, ft.Id, level.Id);
                tx.Commit();
            }
            return new { ok = true, id = floor.Id.Value, tipo = ft.Name, nivel = level.Name };
        }

        // ------------------------------------------------------------------ //
        //  Tool: list_family_types
        // ------------------------------------------------------------------ //

        private static object ListFamilyTypes(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            var cat = StrArg(a, "category");
            // The limit is clamped into 1..2000: a missing value gives 200, 0 gives 1, and 5000
            // gives 2000.
            int limit = Math.Min(Math.Max(IntArg(a, "limit", 200), 1), 2000);

            var col = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>();
            if (!string.IsNullOrWhiteSpace(cat))
                col = col.Where(s => s.Category != null
                    && s.Category.Name.IndexOf(cat, StringComparison.OrdinalIgnoreCase) >= 0);

            // Symbols are sorted by category, family and type before Take, so the cut is
            // deterministic. 'total' counts the returned rows, not every match.
            var list = col.OrderBy(s => s.Category?.Name).ThenBy(s => s.FamilyName).ThenBy(s => s.Name)
                .Take(limit)
                .Select(s => new
                {
                    id = s.Id.Value,
                    familia = s.FamilyName,
                    nombre = s.Name,
                    categoria = s.Category?.Name
                }).ToList();
            return new { total = list.Count, tipos = list };
        }

        // ------------------------------------------------------------------ //
        //  Tool: place_family_instance
        // ------------------------------------------------------------------ //

        private static object PlaceFamilyInstance(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);
            var (lx, ly, lz) = PointXYZ(a, "location");

            FamilySymbol symbol = null;
            var symbolId = LongArg(a, "symbolId", long.MinValue);
            // symbolId wins. An id that does not resolve to a FamilySymbol falls through to the
            // name lookup instead of failing.
            if (symbolId != long.MinValue)
                symbol = doc.GetElement(new ElementId(symbolId)) as FamilySymbol;
            if (symbol == null)
            {
                var sName = StrArg(a, "symbolName");
                var fName = StrArg(a, "familyName");
                if (string.IsNullOrWhiteSpace(sName))
                    throw new ArgumentException("Indica 'symbolId' o 'symbolName'.");
                // The type name must match exactly, ignoring case. familyName only narrows the
                // set, and when several families share the type name the first match is used.
                var q = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                        .Where(s => s.Name.Equals(sName, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrWhiteSpace(fName))
                    q = q.Where(s => s.FamilyName.Equals(fName, StringComparison.OrdinalIgnoreCase));
                symbol = q.FirstOrDefault()
                         ?? throw new InvalidOperationException(
                             "No encontré el tipo de familia '" + sName + "'.");
            }

            Element host = null;
            var hostId = LongArg(a, "hostId", long.MinValue);
            // An explicit hostId that resolves to nothing is an error, while a missing hostId
            // means an unhosted placement.
            if (hostId != long.MinValue)
            {
                host = doc.GetElement(new ElementId(hostId));
                if (host == null) throw new InvalidOperationException($"No existe el anfitrión (host) con Id {hostId}.");
            }

            Level level = null;
            // A level is resolved only when either level key is present. Even then, ResolveLevel
            // falls back to the lowest level if the id or name matches nothing.
            if (a["levelId"] != null || a["levelName"] != null)
                level = ResolveLevel(doc, a);

            var point = new XYZ(lx * M_TO_FT, ly * M_TO_FT, lz * M_TO_FT);

            FamilyInstance inst;
            using (var tx = new Transaction(doc, "MCP: colocar familia"))
            {
                tx.Start();
                // A symbol must be active before instances can be placed, and the regeneration
                // applies the activation before NewFamilyInstance.
                if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }

                // Four overloads are chosen by whether a host and a level are available; every
                // placement is non-structural.
                if (host != null)
                    inst = level != null
                        ? doc.Create.NewFamilyInstance(point, symbol, host, level, StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(point, symbol, host, StructuralType.NonStructural);
                else
                    inst = level != null
                        ? doc.Create.NewFamilyInstance(point, symbol, level, StructuralType.NonStructural)
                        : doc.Create.NewFamilyInstance(point, symbol, StructuralType.NonStructural);
                tx.Commit();
            }
            return new
            {
                ok = true,
                id = inst.Id.Value,
                familia = symbol.FamilyName,
                tipo = symbol.Name,
                host = host != null ? new { id = hostId, categoria = host.Category?.Name } : null
            };
        }

        // ------------------------------------------------------------------ //
        //  Tool: create_floor_plan
        // ------------------------------------------------------------------ //

        private static object CreateFloorPlan(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);
            // The level is resolved first, and it falls back to the lowest level when no levelId
            // or levelName matches.
            var level = ResolveLevel(doc, a);
            var name = StrArg(a, "name");

            // The first floor-plan view family type in collector order is used; no name selection
            // is offered.
            var vft = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                      .FirstOrDefault(v => v.ViewFamily == ViewFamily.FloorPlan);
            if (vft == null) throw new InvalidOperationException("No hay un tipo de vista de planta disponible.");

            ViewPlan vp;
            using (var tx = new Transaction(doc, "MCP: crear vista de planta"))
            {
                tx.Start();
                vp = ViewPlan.Create(doc, vft.Id, level.Id);
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // A duplicate view name is ignored, leaving the name Revit generated.
                    try { vp.Name = name; } catch { }
                }
                tx.Commit();
            }
            return new { ok = true, id = vp.Id.Value, nombre = vp.Name, nivel = level.Name };
        }

        // ------------------------------------------------------------------ //
        //  Tool: create_sheet
        // ------------------------------------------------------------------ //

        private static object CreateSheet(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);
            var number = StrArg(a, "number");
            var name = StrArg(a, "name");
            var tbName = StrArg(a, "titleBlockTypeName");

            var titleBlocks = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_TitleBlocks).OfClass(typeof(FamilySymbol))
                .Cast<FamilySymbol>();
            // The title block is found by case-insensitive substring and falls back to the first
            // title block. With none loaded, tb is null and tbId becomes InvalidElementId.
            FamilySymbol tb = !string.IsNullOrWhiteSpace(tbName)
                ? titleBlocks.FirstOrDefault(s => s.Name.IndexOf(tbName, StringComparison.OrdinalIgnoreCase) >= 0) ?? titleBlocks.FirstOrDefault()
                : titleBlocks.FirstOrDefault();

            ElementId tbId = tb?.Id ?? ElementId.InvalidElementId;
            ViewSheet sheet;
            using (var tx = new Transaction(doc, "MCP: crear plano"))
            {
                tx.Start();
                // An inactive title block symbol is activated and regenerated before being placed
                // on the sheet.
                if (tb != null && !tb.IsActive) { tb.Activate(); doc.Regenerate(); }
                // Passing InvalidElementId creates a sheet without a title block.
                sheet = ViewSheet.Create(doc, tbId);
                if (!string.IsNullOrWhiteSpace(number))
                {
                    // Number and name are set separately. A duplicate sheet number is ignored, so
                    // Revit's own number remains and is returned.
                    try { sheet.SheetNumber = number; } catch { }
                }
                if (!string.IsNullOrWhiteSpace(name))
                {
                    try { sheet.Name = name; } catch { }
                }
                tx.Commit();
            }
            return new { ok = true, id = sheet.Id.Value, numero = sheet.SheetNumber, nombre = sheet.Name };
        }

        // ------------------------------------------------------------------ //
        //  Tool: create_text_note
        // ------------------------------------------------------------------ //

        private static object CreateTextNote(UIApplication app, JObject a)
        {
            // Same document lookup as Doc(app), done through Ctx directly.
            var doc = Ctx(app).Doc;
            var text = StrArg(a, "text");
            if (string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Falta 'text'.");
            var (px, py) = PointXY(a, "position");

            View view;
            var viewId = LongArg(a, "viewId", long.MinValue);
            // With viewId given, an id that is not a View yields null and the error below. Without
            // it, the active view is used.
            view = viewId != long.MinValue ? doc.GetElement(new ElementId(viewId)) as View : doc.ActiveView;
            if (view == null) throw new InvalidOperationException("No hay una vista válida.");

            // The text type follows the same exact, substring, then first-available order as the
            // other type lookups.
            var tt = ResolveType<TextNoteType>(doc, StrArg(a, "textTypeName"))
                     ?? throw new InvalidOperationException("No hay tipos de texto en el proyecto.");

            TextNote note;
            using (var tx = new Transaction(doc, "MCP: crear nota de texto"))
            {
                tx.Start();
                // The position is converted to feet at Z = 0 and passed as the note's location in
                // the chosen view.
                note = TextNote.Create(doc, view.Id, new XYZ(px * M_TO_FT, py * M_TO_FT, 0), text, tt.Id);
                tx.Commit();
            }
            return new { ok = true, id = note.Id.Value, vista = view.Name };
        }

        // ------------------------------------------------------------------ //
        //  Helpers
        // ------------------------------------------------------------------ //

        private static (UIDocument ui, Document Doc) Ctx(UIApplication app)
        {
            // A null UIApplication or no active UI document both lead to the same error message.
            var ui = app?.ActiveUIDocument;
            if (ui == null || ui.Document == null)
                throw new InvalidOperationException("No hay ningún documento abierto en Revit.");
            // Both the UI document and its Document are returned so callers can choose either.
            return (ui, ui.Document);
        }

        private static Document Doc(UIApplication app) => Ctx(app).Doc;

        /// <summary>
        /// Las herramientas de proyecto (niveles, muros, planos…) no aplican a un
        /// documento de FAMILIA: en ese caso se explica en español qué hacer en vez
        /// de dejar que falle la API con su mensaje crudo.
        /// </summary>
        private static void RequireProject(Document doc)
        {
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException(
                    "Esta herramienta es para PROYECTOS (.rvt/.rte). El documento ACTIVO es una " +
                    "familia — usa las herramientas fam_* (modelado de familia) o activa un proyecto.");
        }

        private static Level ResolveLevel(Document doc, JObject a)
        {
            // Lookup order is id, then exact name, then name substring, then the lowest level.
            // Unknown ids or names never raise an error; they fall through to the next step.
            var lid = LongArg(a, "levelId", long.MinValue);
            if (lid != long.MinValue)
            {
                var lvl = doc.GetElement(new ElementId(lid)) as Level;
                if (lvl != null) return lvl;
            }
            var all = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            var name = StrArg(a, "levelName");
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Example: with levels "Nivel 0" and "Nivel 1", levelName "1" has no exact match,
                // and the substring step picks "Nivel 1".
                var l = all.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                     ?? all.FirstOrDefault(x => x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (l != null) return l;
            }
            // Falling back to the lowest elevation depends on the document having at least one
            // level; otherwise the caller is told to create one.
            var lowest = all.OrderBy(x => x.Elevation).FirstOrDefault();
            if (lowest == null) throw new InvalidOperationException("El modelo no tiene niveles. Crea uno con create_level.");
            return lowest;
        }

        private static T ResolveType<T>(Document doc, string name) where T : ElementType
        {
            // Same order as ResolveLevel without the id step. It returns null only when the
            // document has no element of type T.
            var all = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>();
            if (!string.IsNullOrWhiteSpace(name))
            {
                var t = all.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                        ?? all.FirstOrDefault(x => x.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
                if (t != null) return t;
            }
            return all.FirstOrDefault();
        }

        // ---------------------- extracción de argumentos ---------------------- //

        private static string StrArg(JObject a, string key)
        {
            // Non-string tokens are returned as their text, for example the number 5 as "5". An
            // explicit JSON null counts as absent.
            var t = a?[key];
            return t == null || t.Type == JTokenType.Null ? null : t.ToString();
        }

        private static int IntArg(JObject a, string key, int def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // The explicit cast handles numbers and numeric strings. Anything else is retried with
            // int.TryParse and otherwise gives the default.
            try { return (int)t; } catch { return int.TryParse(t.ToString(), out var v) ? v : def; }
        }

        private static long LongArg(JObject a, string key, long def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Same pattern as IntArg for 64-bit ids. Callers pass long.MinValue as the default so
            // a missing id can be detected.
            try { return (long)t; } catch { return long.TryParse(t.ToString(), out var v) ? v : def; }
        }

        private static double DblArg(JObject a, string key, double def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // The fallback parse uses the invariant culture, so "2.5" is read as 2.5 whatever the
            // machine culture is.
            try { return (double)t; }
            catch { return double.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : def; }
        }

        private static bool BoolArg(JObject a, string key, bool def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            // String tokens such as "True" or "false" are parsed. Anything else, including "1",
            // returns the default.
            return bool.TryParse(t.ToString(), out var v) ? v : def;
        }

        private static (double x, double y) PointXY(JObject a, string key)
        {
            // The key must hold a JSON object; missing x or y coordinates are read as 0.
            var p = a?[key] as JObject ?? throw new ArgumentException("Falta el punto '" + key + "' (se espera {x, y}).");
            return (DblArg(p, "x", 0), DblArg(p, "y", 0));
        }

        private static (double x, double y, double z) PointXYZ(JObject a, string key)
        {
            // Same as PointXY, with z also defaulting to 0 when missing.
            var p = a?[key] as JObject ?? throw new ArgumentException("Falta el punto '" + key + "' (se espera {x, y, z}).");
            return (DblArg(p, "x", 0), DblArg(p, "y", 0), DblArg(p, "z", 0));
        }

        private static List<(double x, double y)> PointList(JObject a, string key)
        {
            var arr = a?[key] as JArray ?? throw new ArgumentException("Falta la lista '" + key + "'.");
            var list = new List<(double, double)>();
            // OfType silently drops array entries that are not objects, so the count checked by
            // CreateFloor covers object entries only.
            foreach (JObject p in arr.OfType<JObject>())
                list.Add((DblArg(p, "x", 0), DblArg(p, "y", 0)));
            return list;
        }

        // ------------------------ schema JSON helpers ------------------------ //

        private static JProperty Prop(string name, string type, string description) =>
            new JProperty(name, new JObject { ["type"] = type, ["description"] = description });

        /// <summary>
        /// Array property whose items all have the given JSON type.
        /// </summary>
        private static JProperty PropArr(string name, string itemType, string description) =>
            new JProperty(name, new JObject
            {
                ["type"] = "array",
                ["items"] = new JObject { ["type"] = itemType },
                ["description"] = description
            });

        /// <summary>
        /// Describes an {x, y} object; the individual coordinates are not marked as required.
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

        private static JProperty PropPointZ(string name, string description) =>
            new JProperty(name, new JObject
            {
                ["type"] = "object",
                ["description"] = description,
                ["properties"] = new JObject
                {
                    ["x"] = new JObject { ["type"] = "number" },
                    ["y"] = new JObject { ["type"] = "number" },
                    ["z"] = new JObject { ["type"] = "number" }
                }
            });

        /// <summary>
        /// Array of {x, y} objects, used for the floor contour.
        /// </summary>
        private static JProperty PropPointArr(string name, string description) =>
            new JProperty(name, new JObject
            {
                ["type"] = "array",
                ["description"] = description,
                ["items"] = new JObject
                {
                    ["type"] = "object",
                    ["properties"] = new JObject
                    {
                        ["x"] = new JObject { ["type"] = "number" },
                        ["y"] = new JObject { ["type"] = "number" }
                    }
                }
            });

        /// <summary>
        /// Schema with no required properties.
        /// </summary>
        private static JObject Schema(params JProperty[] props) => Schema(null, props);

        private static JObject Schema(string[] required, params JProperty[] props)
        {
            var p = new JObject();
            // Properties are added in argument order, and adding two properties with the same name
            // throws.
            foreach (var kv in props) p.Add(kv);
            var schema = new JObject { ["type"] = "object", ["properties"] = p };
            // The 'required' array is emitted only when at least one name is given.
            if (required != null && required.Length > 0)
                schema["required"] = new JArray(required);
            return schema;
        }
    }
}
