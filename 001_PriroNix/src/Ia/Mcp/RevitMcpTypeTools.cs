/*
 * Exposes Revit type editing as a list of tool descriptors. Each handler takes the running
 * application and a JSON argument object and returns an anonymous object for the caller to
 * serialize. The flow runs from listing categories to listing types, duplicating one, listing and
 * filling its parameters, and finally editing the layer structure of host types, with each step
 * handing Ids to the next. Read-only handlers only collect, filter and sort elements, while write
 * handlers wrap their model changes in one Revit transaction and report what happened per item.
 * Shared helpers match accent-free text, parse loosely typed JSON arguments and convert between
 * metres and Revit's internal feet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

// El botón «Tipo» termina en un cuadro rellenable de tipo, calcado al de Revit:
// aquí están las tools que lo hacen posible.
//
// El recorrido es: CATEGORÍA → elementos de ese tipo → TIPOS → DUPLICAR el tipo con
// nombre → PARÁMETROS DE TIPO agrupados en sus carpetas (Construcción, Gráficos,
// Materiales…) → RELLENAR → y, si es un muro/suelo con estructura por capas, la
// ESTRUCTURA de capas (función + espesor + material).
//
// Reglas que vienen de la propia API de Revit y que dan todo el sentido al diseño:
//  · Los tipos NO se editan a pelo: hay que Duplicar() un tipo y modificar ese. Modificar
//    el tipo original de fábrica cambiaría todos los elementos de la familia que ya existan.
//  · El ESPESOR de un muro/suelo/techo NO se escribe: sale de la estructura compuesta.
//    Los parámetros «Anchura» / «Grosor» llevan ReadOnly:yes → para cambiarlo se actúa
//    sobre las CAPAS (CompoundStructure.SetLayerWidth), no sobre el parámetro.
//  · Para ajustarlo hay dos caminos y las dos los ofrece la tool: dar el espesor TOTAL en
//    metros (la tool reparte o ajusta las capas) o dar cada capa con su función y material.
namespace PriroNix.Ia.Mcp
{
    /// <summary>
    /// Holds no state: every handler resolves the active document on each call, so tools can be
    /// invoked in any order as long as the Ids they receive still exist in the model.
    /// </summary>
    internal static class RevitMcpTypeTools
    {
        /// <summary>
        /// Metres in one foot; used to report Revit's internal lengths, which are in feet, as
        /// metres, e.g. 0.65617 ft × 0.3048 ≈ 0.20 m.
        /// </summary>
        private const double FT_TO_M = 0.3048;
        /// <summary>
        /// Reciprocal of FT_TO_M, used on the way in: 0.20 m becomes about 0.6562 ft before it
        /// reaches a layer width.
        /// </summary>
        private const double M_TO_FT = 3.280839895013123;

        /// <summary>
        /// Returns a fresh list of eight descriptors on every call. Each pairs a name, a write
        /// flag, text for the consuming client, a JSON Schema built with Schema/Prop and the
        /// handler in Run. The descriptions refer to one another by tool name (list_types,
        /// set_compound_structure…), so renaming a tool means updating that text as well.
        /// </summary>
        public static List<McpTool> BuildAll()
        {
            return new List<McpTool>
            {
                new McpTool
                {
                    // The name is the identifier clients call; the Spanish description tells the
                    // client how to present the result and which tool comes next.
                    Name = "list_type_categories",
                    IsWrite = false,
                    Description =
                        "Paso 1 del botón «Tipo»: categorías del modelo que TIENEN tipos que se puedan duplicar " +
                        "(Muros, Suelos, Techos, Cubiertas, Puertas, Ventanas, Pilares…), con cuántos tipos y cuántos " +
                        "elementos colocados hay de cada una. Con 'filter' hace la búsqueda rápida ('mur' → Muros). " +
                        "Enseña el resultado como lista numerada (1) 2) 3)…) acabando en pregunta para que el usuario " +
                        "la clique. Nunca inventes nombres de categoría: usa los " +
                        "que devuelve esta tool (vienen en el idioma del Revit del usuario).",
                    Run = ListTypeCategories,
                    InputSchema = Schema(
                        Prop("filter", "string", "Búsqueda rápida por nombre de categoría (parcial, sin distinguir mayúsculas ni tildes)."),
                        Prop("onlyUsed", "boolean", "true = solo categorías con elementos ya colocados en el modelo. Por defecto false (todas las que tengan tipos)."),
                        Prop("includeAnnotation", "boolean", "true = incluye también categorías de anotación (textos, cotas, etiquetas). Por defecto false: solo modelo."),
                        Prop("limit", "integer", "Máximo a devolver (por defecto 60).")
                    )
                },
                new McpTool
                {
                    Name = "list_types",
                    IsWrite = false,
                    Description =
                        "Paso 2 del botón «Tipo»: los tipos que ya existen en una categoría, con su Id, familia, si es " +
                        "familia de sistema y cuántos elementos usan cada uno. Marca 'isMostUsed' en el más utilizado " +
                        "(el candidato natural a «el de por defecto») y devuelve 'count' para responder a «¿cuántos tipos " +
                        "hay?». Enséñalos numerados para que el usuario elija de un clic cuál duplicar.",
                    Run = ListTypes,
                    InputSchema = Schema(
                        new[] { "category" },
                        Prop("category", "string", "Nombre de la categoría (el que devolvió list_type_categories) o su BuiltInCategory (p.ej. OST_Walls)."),
                        Prop("filter", "string", "Búsqueda rápida dentro de los tipos, por nombre de tipo o de familia (opcional)."),
                        Prop("limit", "integer", "Máximo a devolver (por defecto 200).")
                    )
                },
                new McpTool
                {
                    Name = "duplicate_type",
                    IsWrite = true,
                    Description =
                        "Paso 3 del botón «Tipo»: duplica un tipo existente con el nombre nuevo que dé el usuario (es el " +
                        "«Duplicar…» del cuadro Propiedades de tipo). Vale igual para familias de sistema (Muro básico, " +
                        "Suelo) y cargadas (puertas, ventanas). Identifica el original por 'typeId' (lo da list_types) o por " +
                        "'typeName' + 'category'. Devuelve el Id del tipo NUEVO: pásalo a list_type_parameters y " +
                        "set_type_parameters. Si el nombre YA EXISTE no rompe nada: devuelve ok:false, alreadyExists:true y el " +
                        "Id del que hay, para que le preguntes al usuario si seguimos con ese o le pone otro nombre. Ojo: " +
                        "si la llamada anterior dio timeout, lo normal es que ese sea justo el que acabas de crear.",
                    Run = DuplicateType,
                    InputSchema = Schema(
                        new[] { "newName" },
                        Prop("typeId", "integer", "Id del tipo a duplicar (lo da list_types)."),
                        Prop("typeName", "string", "Nombre del tipo a duplicar (alternativa a typeId)."),
                        Prop("category", "string", "Categoría, para desambiguar typeName (opcional si pasas typeId)."),
                        Prop("newName", "string", "Nombre del tipo NUEVO, tal cual lo escribió el usuario."),
                        Prop("useExisting", "boolean", "true = si ya hay un tipo con ese nombre, no duplica: sigue con ese y lo devuelve como si acabara de crearlo. Solo con el sí del usuario.")
                    )
                },
                new McpTool
                {
                    Name = "list_type_parameters",
                    IsWrite = false,
                    Description =
                        "Paso 4 del botón «Tipo»: TODOS los parámetros de un tipo, agrupados en las MISMAS carpetas que " +
                        "el cuadro Propiedades de tipo de Revit (Construcción, Gráficos, Materiales y acabados, Cotas, " +
                        "Propiedades analíticas, Datos de identidad, Parámetros IFC…) y en el mismo orden. Cada parámetro " +
                        "trae su valor actual, su tipo de dato y si es de SOLO LECTURA (esos no los ofrezcas para " +
                        "rellenar). Recórrelo carpeta a carpeta: enseña la carpeta, pregunta qué quiere rellenar de ella " +
                        "con lista numerada, y aplica con set_type_parameters antes de pasar a la siguiente. " +
                        "Si el tipo lleva capas (muro, suelo, techo, cubierta) también devuelve 'compoundStructure': " +
                        "ahí es donde se toca el espesor, porque «Anchura»/«Grosor» es de solo lectura.",
                    Run = ListTypeParameters,
                    InputSchema = Schema(
                        new[] { "typeId" },
                        Prop("typeId", "integer", "Id del tipo (el que devolvió duplicate_type o list_types)."),
                        Prop("group", "string", "Solo una carpeta (p.ej. «Datos de identidad», «Construcción», «IFC»). Omítelo para verlas todas."),
                        Prop("onlyEditable", "boolean", "true (por defecto) = oculta los de solo lectura, que no se pueden rellenar. false = los devuelve marcados con readOnly."),
                        Prop("onlyEmpty", "boolean", "true = solo los que están vacíos, para ir directo a lo que falta por llenar. Por defecto false.")
                    )
                },
                new McpTool
                {
                    Name = "set_type_parameters",
                    IsWrite = true,
                    Description =
                        "Rellena de una tacada varios parámetros de un tipo (es el «Aceptar» del cuadro Propiedades de tipo). " +
                        "Manda las parejas nombre/valor de la carpeta que acabas de preguntar; devuelve, uno a uno, si entró " +
                        "y con qué valor quedó. Los números van " +
                        "con las unidades del proyecto ('0.20', '20 cm'); los Sí/No con true/false; los de material, con el " +
                        "nombre del material (list_materials) o su Id. Para el espesor de muros/suelos usa " +
                        "set_compound_structure, no esta tool.",
                    Run = SetTypeParameters,
                    InputSchema = Schema(
                        new[] { "typeId", "values" },
                        Prop("typeId", "integer", "Id del tipo a rellenar."),
                        Prop("values", "object", "Objeto {\"Nota clave\": \"Md.1\", \"Comentarios de tipo\": \"...\", \"Costo\": 120} con el nombre del parámetro tal cual sale en list_type_parameters."),
                        Prop("newName", "string", "Renombra además el tipo (opcional)."),
                        Prop("ignoreMissing", "boolean", "true (por defecto) = si un parámetro no existe lo informa y sigue con los demás. false = corta al primer fallo.")
                    )
                },
                new McpTool
                {
                    Name = "get_compound_structure",
                    IsWrite = false,
                    Description =
                        "Las CAPAS de un tipo con estructura por capas (muro, suelo, techo, cubierta): función de cada " +
                        "capa, espesor en metros y material. Devuelve también el espesor total. Es la carpeta " +
                        "«Construcción → Estructura» del cuadro de Revit, y el único sitio desde el que se cambia de " +
                        "verdad la «Anchura» de un muro.",
                    Run = GetCompoundStructure,
                    InputSchema = Schema(
                        new[] { "typeId" },
                        Prop("typeId", "integer", "Id del tipo (muro, suelo, techo o cubierta).")
                    )
                },
                new McpTool
                {
                    Name = "set_compound_structure",
                    IsWrite = true,
                    Description =
                        "Cambia las capas de un muro/suelo/techo/cubierta. Dos maneras: 'totalWidth' (metros) para dejar " +
                        "el espesor total pedido — si hay una sola capa la ajusta, y si hay varias reparte la diferencia " +
                        "en la capa estructural —, o 'layers' para rehacer la estructura capa a capa con su función, " +
                        "espesor y material. Hazlo SIEMPRE sobre el tipo duplicado, nunca sobre el original: la estructura la comparten todos los elementos de ese tipo.",
                    Run = SetCompoundStructure,
                    InputSchema = Schema(
                        new[] { "typeId" },
                        Prop("typeId", "integer", "Id del tipo (el duplicado)."),
                        Prop("totalWidth", "number", "Espesor TOTAL en metros (p.ej. 0.20 para un muro de 20 cm)."),
                        PropArr("layers", "object", "Capas de fuera a dentro: [{\"function\":\"estructura\",\"thickness\":0.15,\"material\":\"Concreto\"}, …]. 'thickness' en metros; 'function' = estructura|sustrato|aislamiento|acabado1|acabado2|membrana; 'material' por nombre o 'materialId' por Id."),
                        Prop("dryRun", "boolean", "true = solo dice cómo quedaría, sin tocar el modelo.")
                    )
                },
                new McpTool
                {
                    Name = "list_materials",
                    IsWrite = false,
                    Description =
                        "Los materiales que existen en el modelo (nombre, Id y clase), para la carpeta «Materiales y " +
                        "acabados» y para las capas. Con 'filter' hace búsqueda rápida. Enséñalos numerados para que el " +
                        "usuario clique; no inventes materiales que no estén en esta lista.",
                    Run = ListMaterials,
                    InputSchema = Schema(
                        Prop("filter", "string", "Búsqueda rápida por nombre (parcial, sin distinguir mayúsculas ni tildes)."),
                        Prop("limit", "integer", "Máximo a devolver (por defecto 100).")
                    )
                }
            };
        }

        // ---------------------------------------------------------- list_type_categories

        private static object ListTypeCategories(UIApplication app, JObject a)
        {
            // Doc throws when no document is open, so everything after this line can assume a
            // non-null document.
            var doc = Doc(app);
            // Counting and duplicating types only makes sense in a project; a family document is
            // rejected before any collection work.
            RequireProject(doc);

            var filtro = StrArg(a, "filter");
            var onlyUsed = BoolArg(a, "onlyUsed", false);
            var incAnn = BoolArg(a, "includeAnnotation", false);
            // Clamps the requested limit to 1..500, so 0 becomes 1 and 5000 becomes 500; a missing
            // or unparsable value gives 60.
            var limit = (int)Math.Min(Math.Max(LongArg(a, "limit", 60), 1), 500);

            // tipos por categoría + nombres de familia
            var tipos = new Dictionary<long, int>();
            var fams = new Dictionary<long, HashSet<string>>();
            // First pass over every element type counts types per category id and gathers family
            // names. Rows are later built from this pass only, so a category that has placed
            // elements but no types never appears.
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsElementType())
            {
                var cat = e.Category;
                // Types with no category or a blank category name cannot be shown to the user and
                // are skipped.
                if (cat == null || string.IsNullOrEmpty(cat.Name)) continue;
                // Annotation and other non-model categories are dropped unless includeAnnotation
                // is true.
                if (!incAnn && cat.CategoryType != CategoryType.Model) continue;
                var id = cat.Id.Value;
                // Increment-or-insert: the first type seen stores 1 and each later one adds 1.
                tipos[id] = tipos.TryGetValue(id, out var n) ? n + 1 : 1;
                // The out variable fs is assigned the new set as well, so the Add below goes into
                // the instance stored in the dictionary.
                if (!fams.TryGetValue(id, out var fs)) fams[id] = fs = new HashSet<string>();
                var fam = FamiliaDe(e);
                if (!string.IsNullOrEmpty(fam)) fs.Add(fam);
            }

            // elementos colocados por categoría
            var colocados = new Dictionary<long, int>();
            // Second pass over every placed instance counts elements per category id; instances
            // with a null category are ignored.
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                var cat = e.Category;
                if (cat == null) continue;
                var id = cat.Id.Value;
                colocados[id] = colocados.TryGetValue(id, out var n) ? n + 1 : 1;
            }

            var rows = new List<(Category cat, int tipos, int colocados)>();
            foreach (var kv in tipos)
            {
                // Turns the stored id back into a Category; Categoria yields null on failure and
                // such rows are dropped.
                var cat = Categoria(doc, kv.Key);
                if (cat == null) continue;
                var c = colocados.TryGetValue(kv.Key, out var k) ? k : 0;
                // onlyUsed drops categories with zero placed elements; the text filter then
                // matches case- and accent-insensitively through Contiene, so "mur" finds "Muros".
                if (onlyUsed && c == 0) continue;
                if (!string.IsNullOrWhiteSpace(filtro) && !Contiene(cat.Name, filtro)) continue;
                rows.Add((cat, kv.Value, c));
            }

            // orden: primero las que tienen elementos colocados, luego por número de tipos y por nombre
            var ordenado = rows.OrderByDescending(f => f.colocados).ThenByDescending(f => f.tipos)
                               .ThenBy(f => f.cat.Name, StringComparer.CurrentCultureIgnoreCase)
                               .ToList();

            // total and hayMas are computed before Take, so hayMas tells the client that more
            // categories exist than were returned. familiasMuestra holds at most six family names
            // in alphabetical order.
            return new
            {
                total = ordenado.Count,
                hayMas = ordenado.Count > limit,
                categorias = ordenado.Take(limit).Select(f => new
                {
                    name = f.cat.Name,
                    bic = BicName(f.cat),
                    id = f.cat.Id.Value,
                    tiposMaquina = f.tipos,
                    elementosColocados = f.colocados,
                    familiasMuestra = fams.TryGetValue(f.cat.Id.Value, out var fs)
                        ? fs.OrderBy(x => x, StringComparer.CurrentCultureIgnoreCase).Take(6).ToList()
                        : new List<string>()
                }).ToList()
            };
        }

        // -------------------------------------------------------------- list_types

        private static object ListTypes(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);

            var catTxt = StrArg(a, "category");
            if (string.IsNullOrWhiteSpace(catTxt)) throw new ArgumentException(
                "Falta 'category': la categoría cuyos tipos quieres ver (la da list_type_categories).");
            // Accepts a localized category name or a BuiltInCategory name such as OST_Walls;
            // BuscarCategoria sets the order in which they are tried.
            var cat = BuscarCategoria(doc, catTxt);
            if (cat == null) throw new ArgumentException(
                $"No encuentro la categoría «{catTxt}» en este modelo. Llama a list_type_categories y usa uno de esos nombres.");

            var filtro = StrArg(a, "filter");
            // Clamped to 1..2000, with 200 as the default.
            var limit = (int)Math.Min(Math.Max(LongArg(a, "limit", 200), 1), 2000);

            // cuántos elementos usa cada tipo
            var uso = new Dictionary<long, int>();
            // Counts placed instances per type id within the category. Elements whose type id is
            // not positive, such as the invalid id -1, are skipped by the test below.
            foreach (var e in new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType())
            {
                var id = e.GetTypeId()?.Value ?? -1;
                if (id <= 0) continue;
                uso[id] = uso.TryGetValue(id, out var n) ? n + 1 : 1;
            }

            // One row per type in the category, with family, name and usage count. The filter
            // accepts a match on either the type name or the family name, and sorting by family
            // and then name keeps types of one family together in the numbered list.
            var tipos = new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsElementType()
                .Cast<Element>()
                .Select(et => new
                {
                    el = et,
                    fam = FamiliaDe(et),
                    nom = SafeName(et),
                    usos = uso.TryGetValue(et.Id.Value, out var n) ? n : 0
                })
                .Where(x => string.IsNullOrWhiteSpace(filtro)
                         || Contiene(x.nom, filtro) || Contiene(x.fam, filtro))
                .OrderBy(x => x.fam, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.nom, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // el más usado solo cuenta si de verdad lo usa algún elemento
            var top = tipos.Count == 0 ? null : tipos.OrderByDescending(x => x.usos).First();
            // OrderByDescending is stable, so on a tie the first type in family/name order wins.
            // The value -1 means no type is used; it becomes a null tipoMasUsadoId and no row is
            // flagged esElMasUsado.
            var masUsado = top != null && top.usos > 0 ? top.el.Id.Value : -1L;

            // esFamiliaDeSistema is inferred only from not being a FamilySymbol. tieneCapas asks
            // Capas, so each row tells the client whether set_compound_structure applies to it.
            var lista = tipos.Take(limit).Select(x => new
            {
                id = x.el.Id.Value,
                nombre = x.nom,
                familia = x.fam,
                esFamiliaDeSistema = !(x.el is FamilySymbol),
                tieneCapas = Capas(x.el) != null,
                elementosUsandoEsteTipo = x.usos,
                esElMasUsado = x.el.Id.Value == masUsado
            }).ToList();

            // tipos carries the full filtered count while tipos_relleno holds at most limit rows;
            // hayMas flags the difference.
            return new
            {
                categoria = cat.Name,
                tipos = tipos.Count,
                hayMas = tipos.Count > limit,
                tipoMasUsadoId = masUsado > 0 ? (long?)masUsado : null,
                tipos_relleno = lista
            };
        }

        // -------------------------------------------------------------- duplicate_type

        private static object DuplicateType(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);

            var nuevo = StrArg(a, "newName");
            if (string.IsNullOrWhiteSpace(nuevo))
                throw new ArgumentException("Falta 'newName': el nombre del tipo nuevo.");
            // Trimmed before both the existence check and Duplicate, so " Muro 20 " and "Muro 20"
            // are treated as the same name.
            nuevo = nuevo.Trim();

            // ResolverTipo throws for unknown Ids or names and returns null only when neither
            // typeId nor typeName was given, which is the case this message covers.
            var tipo = ResolverTipo(doc, a) as ElementType;
            if (tipo == null) throw new ArgumentException(
                "Indica 'typeId', o 'typeName' (+ 'category') del tipo a duplicar.");
            var cat = tipo.Category;

            // si ya hay un tipo con ese nombre, Duplicate lanza error: avisamos antes
            var usarExistente = BoolArg(a, "useExisting", false);
            // The existence check needs a category to scope its search; a type with no category
            // skips it and relies on Duplicate throwing on a clash.
            if (cat != null)
            {
                // Names are compared case-insensitively under the current culture. For loadable
                // families only a type of the same family counts as a clash, while for system
                // families any type in the category does.
                var existente = new FilteredElementCollector(doc).OfCategoryId(cat.Id)
                    .WhereElementIsElementType()
                    .FirstOrDefault(t => string.Equals(SafeName(t), nuevo, StringComparison.CurrentCultureIgnoreCase)
                                         && (!(tipo is FamilySymbol) || FamiliaDe(t) == FamiliaDe(tipo)));   // el nombre es único en su familia
                // Without useExisting, nothing is changed and the existing Id is returned so the
                // client can ask the user. A retried call after a timed-out first attempt also
                // lands here.
                if (existente != null && !usarExistente)
                    return new
                    {
                        ok = false,
                        alreadyExists = true,
                        existingTypeId = existente.Id.Value,
                        existingName = SafeName(existente),
                        categoria = cat.Name,
                        tieneCapas = Capas(existente) != null,
                        motivo = $"Ya hay un tipo llamado «{nuevo}» en {cat.Name} (Id {existente.Id.Value}). No lo he tocado.",
                        siguiente =
                            "Pregúntale al usuario: 1) seguir con ese mismo tipo (repite duplicate_type con useExisting:true, " +
                            "o usa directamente ese Id), o 2) darle otro nombre. Si el intento anterior dio timeout, ese tipo " +
                            "es seguramente el que acabas de crear tú."
                    };
                // ya existe y decidió seguir con él: no duplica nada
                if (existente != null)
                    return new
                    {
                        ok = true,
                        reused = true,
                        typeId = existente.Id.Value,
                        name = SafeName(existente),
                        familia = FamiliaDe(existente),
                        categoria = cat.Name,
                        tieneCapas = Capas(existente) != null,
                        motivo = "No he duplicado nada: sigo con el tipo que ya existía. Llámalo con list_type_parameters."
                    };
            }

            // The duplicate is the only model change and gets its own transaction. If Duplicate
            // throws, control leaves the using block before Commit, so the transaction is disposed
            // without being committed.
            using (var tx = new Transaction(doc, "MCP: duplicar tipo → " + nuevo))
            {
                tx.Start();
                var copia = tipo.Duplicate(nuevo);   // lanza si el nombre ya existe
                tx.Commit();

                // typeId of the new type is the value that list_type_parameters,
                // set_type_parameters and set_compound_structure expect next.
                return new
                {
                    ok = true,
                    typeId = copia.Id.Value,
                    name = SafeName(copia),
                    familia = FamiliaDe(copia),
                    categoria = cat?.Name,
                    duplicadoDesde = new { id = tipo.Id.Value, nombre = SafeName(tipo) },
                    tieneCapas = Capas(copia) != null,
                    siguiente = "Llama a list_type_parameters con newTypeId y recorre las carpetas una a una."
                };
            }
        }

        // --------------------------------------------------------- list_type_parameters

        private static object ListTypeParameters(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            // Unlike list_types, this handler makes no project check; any open document that
            // contains the given type Id works.
            var tipo = ResolverTipo(doc, a);
            if (tipo == null)
                throw new ArgumentException("Falta 'typeId': el Id del tipo a inspeccionar.");

            var grupo = StrArg(a, "group");
            var onlyEditable = BoolArg(a, "onlyEditable", true);
            var onlyEmpty = BoolArg(a, "onlyEmpty", false);

            System.Collections.Generic.List<Autodesk.Revit.DB.Parameter> parametros;
            // GetOrderedParameters follows the order of Revit's Type Properties dialog. If it
            // throws, the unordered Parameters set is used, so the listing still works without
            // that order.
            try { parametros = tipo.GetOrderedParameters().ToList(); }
            catch { parametros = tipo.Parameters.Cast<Autodesk.Revit.DB.Parameter>().ToList(); }

            // orden records the order in which group labels are first seen, because Dictionary
            // enumeration order is not guaranteed to follow insertion.
            var orden = new List<string>();
            var porCarpeta = new Dictionary<string, List<object>>();
            // These counters let the reply say how many parameters each filter hid; only
            // parameters inside the requested group are counted.
            int ocultosSoloLectura = 0, ocultosConValor = 0;

            foreach (var p in parametros)
            {
                if (p?.Definition == null) continue;
                var carpeta = GrupoDe(p);
                // The group filter is a partial normalized match, so "construccion" selects
                // "Construcción" and "IFC" selects any group with IFC in its label.
                if (!string.IsNullOrWhiteSpace(grupo) && !Contiene(carpeta, grupo)) continue;

                var soloLectura = p.IsReadOnly;
                var valor = ReadBack(p);
                // Besides blank text, a value read back as "0" or "-1" counts as unfilled, which
                // is what onlyEmpty relies on.
                var vacio = string.IsNullOrWhiteSpace(valor) || valor == "0" || valor == "-1";

                // The read-only test runs first, so an empty read-only parameter is counted among
                // the hidden read-only ones, never among those hidden for having a value.
                if (onlyEditable && soloLectura) { ocultosSoloLectura++; continue; }
                if (onlyEmpty && !vacio) { ocultosConValor++; continue; }

                // A group gets its list and its place in orden only when one of its parameters
                // survives the filters, so groups with nothing to show are omitted entirely.
                if (!porCarpeta.TryGetValue(carpeta, out var lista))
                {
                    porCarpeta[carpeta] = lista = new List<object>();
                    orden.Add(carpeta);
                }
                lista.Add(new
                {
                    name = p.Definition.Name,
                    value = valor,
                    vacio,
                    readOnly = soloLectura,
                    storageType = p.StorageType.ToString(),
                    unidad = SpecLabel(p.Definition),
                    seCompartePorProyecto = p.IsShared,
                    bip = BipName(p)
                });
            }

            // Rebuilds the groups in first-seen order, each with its parameter count.
            var carpetas = orden.Select(g => new { carpeta = g, count = porCarpeta[g].Count, parametros = porCarpeta[g] }).ToList();

            // Non-null only for host types with layers; the reply then also carries the layer
            // summary and a note that sends thickness changes to set_compound_structure.
            var cs = Capas(tipo);

            return new
            {
                typeId = tipo.Id.Value,
                nombre = SafeName(tipo),
                familia = FamiliaDe(tipo),
                categoria = tipo.Category?.Name,
                numeroDeCarpetas = carpetas.Count,
                numeroDeParametros = carpetas.Sum(g => g.count),
                ocultosSoloLectura = ocultosSoloLectura,
                ocultosQueYaTienenValor = ocultosConValor,
                carpetas,
                compoundStructure = cs == null ? null : ResumenCapas(doc, cs),
                notaEspesor = cs == null ? null :
                    "El espesor («Anchura»/«Grosor») es de SOLO LECTURA: sale de las capas. Para cambiarlo usa set_compound_structure, no set_type_parameters."
            };
        }

        // --------------------------------------------------------------- set_type_parameters

        private static object SetTypeParameters(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            var tipo = ResolverTipo(doc, a);
            if (tipo == null)
                throw new ArgumentException("Falta 'typeId': el Id del tipo a rellenar.");

            // values must be a JSON object; any other token is treated as absent.
            var valores = a?["values"] as JObject;
            var nuevoNombre = StrArg(a, "newName");
            // Either values or newName is enough, so a call with only newName just renames the
            // type.
            if ((valores == null || !valores.Properties().Any()) && string.IsNullOrWhiteSpace(nuevoNombre))
                throw new ArgumentException("Falta 'values': un objeto {\"parámetro\": valor, …} con lo que hay que rellenar.");

            // Defaults to true: failures are recorded and the loop moves on. With false, the first
            // failure rolls back the whole transaction, including a rename already applied.
            var seguirSiFalla = BoolArg(a, "ignoreMissing", true);
            var resultados = new List<object>();
            string resultNombre = SafeName(tipo);

            // One transaction covers the rename and every parameter, so a rollback undoes all of
            // them together.
            using (var tx = new Transaction(doc, "MCP: rellenar tipo «" + SafeName(tipo) + "»"))
            {
                tx.Start();

                // 1) el nombre del tipo, si lo piden, va antes que los parámetros
                if (!string.IsNullOrWhiteSpace(nuevoNombre))
                {
                    // resultNombre changes only after a successful rename; if the rename fails,
                    // the reply keeps the old name.
                    try { tipo.Name = nuevoNombre.Trim(); resultNombre = tipo.Name; }
                    catch (Exception e)
                    {
                        resultados.Add(new { parametro = "(nombre de tipo)", ok = false, motivo = e.Message });
                        if (!seguirSiFalla) { tx.RollBack(); return new { ok = false, typeId = tipo.Id.Value, detalle = resultados }; }
                    }
                }

                // 2) cada parámetro
                foreach (var prop in valores?.Properties() ?? Enumerable.Empty<JProperty>())
                {
                    var nombre = prop.Name;
                    // The lookup tolerates differences in case and accents; see BuscarParametro.
                    var p = BuscarParametro(tipo, nombre);
                    if (p == null)
                    {
                        resultados.Add(new { parametro = nombre, ok = false, motivo = "no existe en este tipo" });
                        if (seguirSiFalla) continue;
                        tx.RollBack();
                        return new { ok = false, typeId = tipo.Id.Value, detalle = resultados };
                    }
                    if (p.IsReadOnly)
                    {
                        resultados.Add(new { parametro = nombre, ok = false, motivo = "de solo lectura (Revit no deja escribirlo)" });
                        if (seguirSiFalla) continue;
                        tx.RollBack();
                        return new { ok = false, typeId = tipo.Id.Value, detalle = resultados };
                    }
                    try
                    {
                        // Reading the value back after the write reports it as Revit stored it,
                        // possibly formatted in project units rather than as sent.
                        ApplyValue(doc, p, prop.Value);
                        resultados.Add(new { parametro = nombre, ok = true, valor = ReadBack(p) });
                    }
                    catch (Exception e)
                    {
                        resultados.Add(new { parametro = nombre, ok = false, motivo = e.Message });
                        if (!seguirSiFalla) { tx.RollBack(); return new { ok = false, typeId = tipo.Id.Value, detalle = resultados }; }
                    }
                }

                tx.Commit();
            }

            // Each result is an anonymous object with an ok flag but otherwise different members,
            // so dynamic reads the flag across those shapes.
            var entraron = resultados.Count(r => { dynamic d = r; return (bool)d.ok; });
            // ok is true only when every recorded attempt succeeded. A rename-only call that
            // succeeds records nothing and so reports ok true with aplicados 0.
            return new
            {
                ok = entraron == resultados.Count,
                typeId = tipo.Id.Value,
                nombre = resultNombre,
                aplicados = entraron,
                rechazados = resultados.Count - entraron,
                detalle = resultados
            };
        }

        // ------------------------------------------------- get_ / set_compound_structure

        private static object GetCompoundStructure(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            // Any type Id is accepted here; the layer check below decides whether the type is
            // usable.
            var tipo = ResolverTipo(doc, a);
            if (tipo == null)
                throw new ArgumentException("Falta 'typeId'.");
            var cs = Capas(tipo);
            // Capas returns null both for non-host types and for host types without layers, and
            // both cases end in this message.
            if (cs == null)
                throw new InvalidOperationException($"«{SafeName(tipo)}» no tiene estructura por capas (solo la tienen muros básicos, suelos, techos y cubiertas). Sus medidas se rellenan con set_type_parameters.");
            return new
            {
                typeId = tipo.Id.Value,
                nombre = SafeName(tipo),
                categoria = tipo.Category?.Name,
                compoundStructure = ResumenCapas(doc, cs)
            };
        }

        private static object SetCompoundStructure(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            RequireProject(doc);
            // Only host types (walls, floors, ceilings, roofs) are HostObjAttributes. Any other
            // type, or a call with no type given, becomes null and triggers the message below.
            var tipo = ResolverTipo(doc, a) as HostObjAttributes;   // muros, suelos, techos y cubiertas
            if (tipo == null)
                throw new ArgumentException("Falta 'typeId' de un muro, suelo, techo o cubierta.");
            // A host type can still lack a layered structure; null here stops the handler before
            // any argument parsing.
            var cs = tipo.GetCompoundStructure();
            if (cs == null)
                throw new InvalidOperationException($"«{SafeName(tipo)}» no tiene estructura por capas: no se le puede fijar el espesor por aquí.");

            var dryRun = BoolArg(a, "dryRun", false);
            // layers wins when both it and totalWidth are given; the NaN default from DblArg marks
            // totalWidth as absent.
            var layersArg = a?["layers"] as JArray;
            double totalM = DblArg(a, "totalWidth", double.NaN);
            if ((layersArg == null || layersArg.Count == 0) && double.IsNaN(totalM))
                throw new ArgumentException("Indica 'totalWidth' (metros) o 'layers'.");

            // Captured before any change so the reply can show the width before and after, in
            // metres.
            double totalAntesM = cs.GetWidth() * FT_TO_M;
            string comoQueda;

            if (layersArg != null && layersArg.Count > 0)
            {
                // rehacer la estructura capa a capa
                var nuevas = new List<CompoundStructureLayer>();
                // Non-object entries in the array are skipped silently; each object becomes one
                // layer, in the given outside-to-inside order.
                foreach (var o in layersArg.OfType<JObject>())
                {
                    // Thickness arrives in metres and is converted to feet when the layer is
                    // built, e.g. 0.15 m becomes about 0.4921 ft.
                    double esp = DblArg(o, "thickness", double.NaN);
                    if (double.IsNaN(esp) || esp <= 0)
                        throw new ArgumentException("Cada capa necesita 'thickness' en metros y mayor que cero.");
                    // Missing or unrecognized function text falls back to structure inside
                    // FuncionCapa.
                    var funcion = FuncionCapa(StrArg(o, "function"));
                    var material = ResolverMaterial(doc, o);
                    // A layer without material gets InvalidElementId, meaning no material
                    // assigned.
                    nuevas.Add(new CompoundStructureLayer(esp * M_TO_FT, funcion, material ?? ElementId.InvalidElementId));
                }
                // The new structure replaces the old one entirely; nothing from the previous
                // layers is kept.
                cs = CompoundStructure.CreateSimpleCompoundStructure(nuevas);
                // la capa estructural define la línea de definición del muro
                var idxEstructural = nuevas.FindIndex(c => c.Function == MaterialFunctionAssignment.Structure);
                // With no structure layer in the list, the first layer becomes the structural
                // index.
                if (idxEstructural < 0) idxEstructural = 0;
                // Errors from this assignment are swallowed, so an index Revit rejects leaves
                // whatever default the new structure had instead of failing the tool.
                try { cs.StructuralMaterialIndex = idxEstructural; } catch { }
                // This sum comes from the requested widths; the final reply reads the stored
                // structure separately after commit.
                comoQueda = $"{nuevas.Count} capas, {Math.Round(nuevas.Sum(c => c.Width) * FT_TO_M, 4)} m en total";
            }
            else
            {
                // Resizes one layer so the total matches; it throws if the other layers alone
                // already reach or exceed the target.
                cs = ConEspesorTotal(cs, totalM, out comoQueda);
            }

            // Dry run returns the planned description without opening a transaction, so the model
            // is untouched.
            if (dryRun)
                return new { dryRun = true, typeId = tipo.Id.Value, nombre = SafeName(tipo), anchuraActualM = Math.Round(totalAntesM, 4), como = comoQueda };

            // The structure is written to the type inside its own transaction; every element of
            // that type picks up the change.
            using (var tx = new Transaction(doc, "MCP: capas de «" + SafeName(tipo) + "»"))
            {
                tx.Start();
                tipo.SetCompoundStructure(cs);
                tx.Commit();
            }

            // Read back after commit so the reported width and layers are what the type now holds.
            var despues = tipo.GetCompoundStructure();
            return new
            {
                ok = true,
                typeId = tipo.Id.Value,
                nombre = SafeName(tipo),
                anchuraAntesM = Math.Round(totalAntesM, 4),
                anchuraAhoraM = Math.Round(despues.GetWidth() * FT_TO_M, 4),
                como = comoQueda,
                compoundStructure = ResumenCapas(doc, despues)
            };
        }

        private static object ListMaterials(UIApplication app, JObject a)
        {
            var doc = Doc(app);
            var filtro = StrArg(a, "filter");
            // Clamped to 1..1000, with 100 as the default.
            var limit = (int)Math.Min(Math.Max(LongArg(a, "limit", 100), 1), 1000);

            // Collects every Material element, filters by partial normalized name and sorts
            // alphabetically before the limit is applied.
            var mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                .Where(m => string.IsNullOrWhiteSpace(filtro) || Contiene(m.Name, filtro))
                .OrderBy(m => m.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            // SafeClase yields null when the class cannot be read, so one bad material does not
            // fail the listing.
            return new
            {
                total = mats.Count,
                hayMas = mats.Count > limit,
                materiales = mats.Take(limit).Select(m => new
                {
                    id = m.Id.Value,
                    nombre = m.Name,
                    clase = SafeClase(m)
                }).ToList()
            };
        }

        // -------------------------------------------------------------- utilidades comunes

        internal static object ResumenCapas(Document doc, CompoundStructure cs)
        {
            var lista = cs.GetLayers().ToList();
            int nucIni = -1, nucFin = -1;
            // If the core indices cannot be read they stay -1, and then no layer is flagged
            // delNucleo.
            try { nucIni = cs.GetFirstCoreLayerIndex(); nucFin = cs.GetLastCoreLayerIndex(); } catch { }
            // Widths are reported in metres, rounded to four decimals, so a 0.4921 ft layer shows
            // as 0.15. A layer with no material gets a null name and materialId -1.
            return new
            {
                numeroDeCapas = lista.Count,
                anchuraTotalM = Math.Round(cs.GetWidth() * FT_TO_M, 4),
                capaEstructuralIndice = cs.StructuralMaterialIndex,
                capas = lista.Select((c, i) => new
                {
                    indice = i,
                    funcion = FuncionTxt(c.Function),
                    espesorM = Math.Round(c.Width * FT_TO_M, 4),
                    material = c.MaterialId != null && c.MaterialId != ElementId.InvalidElementId
                        ? SafeName(doc.GetElement(c.MaterialId)) : null,
                    materialId = c.MaterialId?.Value ?? -1,
                    delNucleo = nucIni >= 0 && i >= nucIni && i <= nucFin
                }).ToList()
            };
        }

        /// <summary>
        /// Deja la estructura con el espesor total pedido. Con una sola capa la ajusta; con
        /// varias reparte la diferencia en la capa estructural.
        /// </summary>
        internal static CompoundStructure ConEspesorTotal(CompoundStructure cs, double totalM, out string comoQueda)
        {
            // Zero and negative totals are rejected. NaN does not reach here from
            // SetCompoundStructure, which only takes this path after totalWidth has parsed.
            if (totalM <= 0)
                throw new ArgumentException("El espesor tiene que ser mayor que cero (en metros).");
            double totalFt = totalM * M_TO_FT;

            // Indices in this list match those used by SetLayerWidth. Only layers that are not
            // membranes and have a positive width are candidates to absorb the difference.
            var capas = cs.GetLayers().ToList();
            // candidatos: las capas con espesor variable (la de membrana no tiene espesor)
            var candidatas = Enumerable.Range(0, capas.Count)
                .Where(i => capas[i].Function != MaterialFunctionAssignment.Membrane && capas[i].Width > 0)
                .ToList();
            if (candidatas.Count == 0)
                throw new InvalidOperationException("Este tipo no tiene ninguna capa con espesor que se pueda ajustar.");

            // donde se acomoda la diferencia: la estructural si está entre ellas; si no, la primera
            int diana = candidatas.FirstOrDefault(i => capas[i].Function == MaterialFunctionAssignment.Structure);
            // FirstOrDefault returns 0 when no candidate is a structure layer, and index 0 may not
            // be a candidate at all; this check then falls back to the first candidate. For
            // candidates {1, 2} with no structure layer, the target is 1.
            if (!candidatas.Contains(diana)) diana = candidatas[0];
            // With more than one candidate, Revit's structural material index takes precedence
            // over the first structure layer when it points at a candidate.
            if (candidatas.Count > 1 && cs.StructuralMaterialIndex >= 0 && candidatas.Contains(cs.StructuralMaterialIndex))
                diana = cs.StructuralMaterialIndex;

            // Worked example: layers of 0.02 m finish, 0.15 m structure and 0.03 m finish with a
            // 0.25 m target give 0.05 m fixed, so the structure layer becomes 0.20 m. Membranes
            // and zero-width layers are not part of this sum.
            double fijoFt = candidatas.Where(i => i != diana).Sum(i => capas[i].Width);
            double nuevaDianaFt = totalFt - fijoFt;
            // A target at or below what the other layers already measure cannot be reached by
            // resizing one layer, e.g. a 0.04 m target against 0.05 m fixed.
            if (nuevaDianaFt <= 0)
                throw new InvalidOperationException(
                    $"No llego a {totalM} m: las otras capas ya suman {Math.Round(fijoFt * FT_TO_M, 4)} m. " +
                    "Hay que rehacer la estructura entera capa a capa.");

            // Changes the passed structure object itself, which is also the one returned; nothing
            // is written to the model here.
            cs.SetLayerWidth(diana, nuevaDianaFt);
            // Layer numbers in the message are one-based for the user, so index 1 is reported as
            // "la capa 2".
            comoQueda = capas.Count == 1
                ? $"capa única a {totalM} m"
                : $"la capa {diana + 1} ({FuncionTxt(capas[diana].Function)}) pasa a {Math.Round(nuevaDianaFt * FT_TO_M, 4)} m para dar {totalM} m en total";
            return cs;
        }

        /// <summary>Capas del tipo, si lo es (muros básicos, suelos, techos, cubiertas).</summary>
        internal static CompoundStructure Capas(Element tipo)
        {
            // Non-host types give null through the as-cast, and any exception from
            // GetCompoundStructure is also mapped to null, so callers treat null as "no layers".
            try { return (tipo as HostObjAttributes)?.GetCompoundStructure(); } catch { return null; }
        }

        internal static MaterialFunctionAssignment FuncionCapa(string s)
        {
            // The input is normalized first, so "Aislamiento", "AISLAMIENTO " and "aislamiento"
            // all map to insulation; Spanish and English words are both accepted.
            switch (Normalizar(s))
            {
                case "estructura": case "structure": return MaterialFunctionAssignment.Structure;
                case "substrate": case "sustrato": return MaterialFunctionAssignment.Substrate;
                case "insulation": case "aislamiento": return MaterialFunctionAssignment.Insulation;
                case "acabado2": case "finish2": return MaterialFunctionAssignment.Finish2;
                case "membrana": case "membrane": return MaterialFunctionAssignment.Membrane;
                case "acabado1": case "acabado": case "finish1": case "finish": return MaterialFunctionAssignment.Finish1;
                // Empty, missing or unrecognized text becomes structure rather than an error.
                default: return MaterialFunctionAssignment.Structure;
            }
        }

        internal static string FuncionTxt(MaterialFunctionAssignment f)
        {
            // Produces the same Spanish words FuncionCapa accepts, so a layer listed by
            // get_compound_structure can be sent back to set_compound_structure unchanged. Other
            // enum values fall back to their enum name.
            switch (f)
            {
                case MaterialFunctionAssignment.Structure:   return "estructura";
                case MaterialFunctionAssignment.Substrate:   return "sustrato";
                case MaterialFunctionAssignment.Insulation:  return "aislamiento";
                case MaterialFunctionAssignment.Finish1:     return "acabado1";
                case MaterialFunctionAssignment.Finish2:     return "acabado2";
                case MaterialFunctionAssignment.Membrane:    return "membrana";
                default:                                     return f.ToString();
            }
        }

        private static ElementId ResolverMaterial(Document doc, JObject t)
        {
            // A positive materialId wins over the name and is used as given, with no check here
            // that it refers to a material.
            long id = LongArg(t, "materialId", -1);
            if (id > 0) return new ElementId(id);
            var nombre = StrArg(t, "material");
            // Null means "no material"; each caller decides whether that is acceptable.
            if (string.IsNullOrWhiteSpace(nombre)) return null;

            var mats = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().ToList();
            // Exact case-insensitive name first, then the first partial normalized match in
            // collector order, so "concreto" can pick a longer material name when no exact one
            // exists.
            var m = mats.FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.CurrentCultureIgnoreCase))
                 ?? mats.FirstOrDefault(x => Contiene(x.Name, nombre));
            if (m == null)
                throw new ArgumentException($"No hay ningún material llamado «{nombre}» en el modelo. Enséñale al usuario list_materials y que elija uno.");
            return m.Id;
        }

        /// <summary>El tipo indicado: por Id, o por nombre dentro de una categoría.</summary>
        private static Element ResolverTipo(Document doc, JObject a)
        {
            // typeId is preferred, with id as an alias; zero or a negative value means absent.
            long id = LongArg(a, "typeId", -1);
            if (id <= 0) id = LongArg(a, "id", -1);
            if (id > 0)
            {
                var e = doc.GetElement(new ElementId(id));
                if (e == null) throw new ArgumentException($"No existe ningún elemento con Id {id} en este modelo.");
                // Placed instances are rejected, so later steps only ever duplicate or edit types.
                if (!(e is ElementType))
                    throw new ArgumentException($"El Id {id} es un elemento colocado, no un TIPO. Los Ids de tipo los da list_types.");
                return e;
            }

            var nombre = StrArg(a, "typeName");
            // No Id and no name yields null, which each handler turns into its own
            // missing-argument message.
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            var catTxt = StrArg(a, "category");

            // Without a category the search covers every element type in the document; with one,
            // BuscarCategoria's matching applies and an unknown category throws.
            IEnumerable<Element> pool = new FilteredElementCollector(doc).WhereElementIsElementType();
            if (!string.IsNullOrWhiteSpace(catTxt))
            {
                var c = BuscarCategoria(doc, catTxt);
                if (c == null) throw new ArgumentException($"No encuentro la categoría «{catTxt}».");
                pool = new FilteredElementCollector(doc).OfCategoryId(c.Id).WhereElementIsElementType();
            }
            // Whole names are compared case-insensitively; more than one hit throws instead of
            // guessing.
            var candidatos = pool.Where(e => string.Equals(SafeName(e), nombre, StringComparison.CurrentCultureIgnoreCase)).ToList();
            if (candidatos.Count == 0)
                throw new ArgumentException($"No hay ningún tipo llamado «{nombre}»{(string.IsNullOrWhiteSpace(catTxt) ? "" : " en " + catTxt)}. Míralos con list_types.");
            if (candidatos.Count > 1)
                throw new ArgumentException($"Hay {candidatos.Count} tipos llamados «{nombre}» en categorías distintas ({string.Join(", ", candidatos.Select(h => h.Category?.Name).Distinct())}). Pasa 'typeId' o concreta 'category'.");
            return candidatos[0];
        }

        internal static Parameter BuscarParametro(Element e, string nombre)
        {
            // LookupParameter tries the exact name first. The fallback compares normalized names,
            // so "comentarios de tipo" finds a parameter written with accents or capitals.
            var p = e.LookupParameter(nombre);
            if (p != null) return p;
            var nm = Normalizar(nombre);
            return e.Parameters.Cast<Parameter>().FirstOrDefault(x => x?.Definition != null && Normalizar(x.Definition.Name) == nm);
        }

        internal static Category BuscarCategoria(Document doc, string txt)
        {
            // Categories with empty names are left out of all three matching stages.
            var cats = doc.Settings.Categories.Cast<Category>().Where(c => !string.IsNullOrEmpty(c.Name)).ToList();
            // The stages run in order: whole normalized name, then a BuiltInCategory name such as
            // OST_Walls compared by id value, then the first partial normalized match. A partial
            // input like "mur" is only tried in the last stage.
            var exacta = cats.FirstOrDefault(c => Normalizar(c.Name) == Normalizar(txt));
            if (exacta != null) return exacta;
            BuiltInCategory bic;
            if (Enum.TryParse(txt, true, out bic))
            {
                var porBic = cats.FirstOrDefault(c => c.Id.Value == (long)bic);
                if (porBic != null) return porBic;
            }
            return cats.FirstOrDefault(c => Contiene(c.Name, txt));
        }

        private static Category Categoria(Document doc, long id)
        {
            // Failures become null so the caller can skip that row.
            try { return Category.GetCategory(doc, new ElementId(id)); } catch { return null; }
        }

        private static string BicName(Category c)
        {
            try
            {
                // Built-in category ids equal their BuiltInCategory values; ids that are not
                // defined members yield null.
                var bic = (BuiltInCategory)c.Id.Value;
                return Enum.IsDefined(typeof(BuiltInCategory), bic) ? bic.ToString() : null;
            }
            catch { return null; }
        }

        internal static string FamiliaDe(Element et)
        {
            try
            {
                // FamilySymbol is tested first; other ElementTypes, such as system wall types,
                // report their FamilyName, and anything else or an exception gives null.
                if (et is FamilySymbol fs) return fs.FamilyName;
                if (et is ElementType t) return t.FamilyName;
            }
            catch { }
            return null;
        }

        internal static string GrupoDe(Parameter p)
        {
            try
            {
                // The label is the localized group name shown in Revit's dialog; a blank label or
                // a failure puts the parameter in "Otros".
                var g = LabelUtils.GetLabelForGroup(p.Definition.GetGroupTypeId());
                return string.IsNullOrWhiteSpace(g) ? "Otros" : g;
            }
            catch { return "Otros"; }
        }

        internal static string SpecLabel(Definition def)
        {
            // Human-readable label for the parameter's data type; null when it cannot be read.
            try { return LabelUtils.GetLabelForSpec(def.GetDataType()); }
            catch { return null; }
        }

        private static string BipName(Parameter p)
        {
            try
            {
                // Only internal definitions tied to a built-in parameter get a name; -1 marks the
                // absence of one.
                if (p.Definition is InternalDefinition idef && (long)idef.BuiltInParameter != -1)
                { return idef.BuiltInParameter.ToString(); }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Reading Name can throw for some elements; null is returned instead, so a listing never
        /// fails because of one element.
        /// </summary>
        internal static string SafeName(Element e) { try { return e?.Name; } catch { return null; } }

        /// <summary>
        /// MaterialClass read under the same rule: failure yields null.
        /// </summary>
        private static string SafeClase(Material m) { try { return m.MaterialClass; } catch { return null; } }

        /// <summary>
        /// Escribe un valor en un parámetro respetando su tipo de dato. El texto manda: los
        /// números se interpretan con las unidades del proyecto («0.20», «20 cm»), los Sí/No
        /// admiten true/false y «sí/no», y los de material aceptan el Id o el nombre.
        /// </summary>
        internal static void ApplyValue(Document doc, Parameter p, JToken value)
        {
            // Un número JSON va con punto decimal, sea cual sea la cultura de Revit.
            var txt = value.Type == JTokenType.Boolean ? ((bool)value ? "true" : "false")
                : value is JValue v ? Convert.ToString(v.Value, CultureInfo.InvariantCulture) : value.ToString();

            // The branch follows the parameter's storage type, not the JSON token type. Booleans
            // arrive as "true"/"false", scalars as invariant-culture text (0.2 becomes "0.2") and
            // objects or arrays as JSON text, so the number 120 sent to a text parameter is stored
            // as "120".
            switch (p.StorageType)
            {
                case StorageType.String:
                    // Null text is stored as an empty string.
                    p.Set(txt ?? "");
                    return;

                case StorageType.Integer:
                {
                    bool b;
                    // Tried in order: boolean words, then sí/yes/no after normalization (so "Sí"
                    // counts), then a plain integer, then Revit's own parsing; e.g. "true" sets 1
                    // and "no" sets 0.
                    if (bool.TryParse(txt, out b)) { p.Set(b ? 1 : 0); return; }
                    var n = Normalizar(txt);
                    if (n == "si" || n == "yes") { p.Set(1); return; }
                    if (n == "no") { p.Set(0); return; }
                    int i;
                    if (int.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out i)) { p.Set(i); return; }
                    // As a last resort Revit parses the text as displayed; a false result is
                    // turned into an error.
                    if (!p.SetValueString(txt)) throw new ArgumentException($"No pude interpretar «{txt}» para este parámetro.");
                    return;
                }

                case StorageType.Double:
                    // SetValueString entiende unidades y expresiones («0.20», «20 cm», «3 m*2»)
                    if (!p.SetValueString(txt))
                    {
                        // si no lo entiende, se intenta como número tal cual
                        double d;
                        // The raw fallback sets the value in Revit's internal units, so it only
                        // applies when SetValueString refused the text.
                        if (double.TryParse(txt, NumberStyles.Any, CultureInfo.InvariantCulture, out d)) { p.Set(d); return; }
                        throw new ArgumentException($"No pude interpretar «{txt}» como número.");
                    }
                    return;

                case StorageType.ElementId:
                {
                    long id;
                    // Any integer text is taken as an element Id without checking what it refers
                    // to; other text is looked up as a material name, which throws if nothing
                    // matches.
                    if (long.TryParse(txt, out id)) { p.Set(new ElementId(id)); return; }
                    var mat = ResolverMaterial(doc, new JObject { ["material"] = txt });
                    // ResolverMaterial returns null only for blank text, so this message covers an
                    // empty value.
                    if (mat == null) throw new ArgumentException($"Para este parámetro esperaba un Id o el nombre de un material; recibí «{txt}».");
                    p.Set(mat);
                    return;
                }

                default:
                    throw new ArgumentException("Tipo de almacenamiento no soportado.");
            }
        }

        internal static string ReadBack(Parameter p)
        {
            try
            {
                // AsValueString gives the display form in project units; when it returns null, the
                // raw value in invariant culture is used instead.
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString();
                    case StorageType.Integer: return p.AsValueString() ?? p.AsInteger().ToString(CultureInfo.InvariantCulture);
                    case StorageType.Double: return p.AsValueString() ?? p.AsDouble().ToString(CultureInfo.InvariantCulture);
                    case StorageType.ElementId: return p.AsValueString() ?? p.AsElementId().Value.ToString(CultureInfo.InvariantCulture);
                    // Any failure reading the parameter yields null, which list_type_parameters
                    // then counts as empty.
                    default: return p.AsValueString();
                }
            }
            catch { return null; }
        }

        internal static string Normalizar(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            // FormD splits accented letters into a base letter plus a combining mark. Dropping
            // NonSpacingMark removes the accent, and the result is lowercased and trimmed, e.g. "
            // Construcción" → "construccion".
            var norm = s.Normalize(NormalizationForm.FormD);
            foreach (var ch in norm)
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Both sides are normalized and compared ordinally. An empty needle matches any non-empty
        /// text, which is why callers skip filtering when the filter is blank; null or empty text
        /// never matches.
        /// </summary>
        internal static bool Contiene(string texto, string aguja)
            => !string.IsNullOrEmpty(texto) && Normalizar(texto).IndexOf(Normalizar(aguja), StringComparison.Ordinal) >= 0;

        // ------------------------------------------------------------------ helpers genéricos

        private static Document Doc(UIApplication app) =>
            app?.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No hay ningún documento abierto en Revit.");

        /// <summary>
        /// Only the handlers that count placed elements or change types call this; the others work
        /// in any open document.
        /// </summary>
        private static void RequireProject(Document doc)
        {
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException("Esto solo funciona en un proyecto, no dentro del editor de familias.");
        }

        internal static string StrArg(JObject a, string key)
        {
            // Any token type is returned as its text, so a numeric argument comes back in string
            // form; a JSON null counts as missing.
            var t = a?[key];
            return t == null || t.Type == JTokenType.Null ? null : t.ToString();
        }

        private static long LongArg(JObject a, string key, long def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Tries a direct numeric conversion, then parses the token's text; input that cannot
            // be parsed silently yields the default.
            try { return (long)t; } catch { return long.TryParse(t.ToString(), out var v) ? v : def; }
        }
        private static double DblArg(JObject a, string key, double def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Parsing uses the invariant culture, so fractional text needs a decimal point;
            // anything that cannot be parsed yields the default, NaN in the case of totalWidth.
            try { return (double)t; } catch { return double.TryParse(t.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var v) ? v : def; }
        }
        private static bool BoolArg(JObject a, string key, bool def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Real booleans pass through and the strings "true"/"false" in any case are parsed;
            // anything else, including 1 or "sí", gives the default.
            if (t.Type == JTokenType.Boolean) return (bool)t;
            return bool.TryParse(t.ToString(), out var v) ? v : def;
        }

        // ---------------------------------------------------------------- esquema de las tools

        private static JProperty Prop(string name, string type, string description) =>
            new JProperty(name, new JObject { ["type"] = type, ["description"] = description });

        /// <summary>
        /// Array property whose items share one JSON type; used for the layers argument.
        /// </summary>
        private static JProperty PropArr(string name, string itemType, string description) =>
            new JProperty(name, new JObject
            {
                ["type"] = "array",
                ["items"] = new JObject { ["type"] = itemType },
                ["description"] = description
            });

        /// <summary>
        /// Shorthand for schemas with no required fields.
        /// </summary>
        private static JObject Schema(params JProperty[] props) => Schema(null, props);

        private static JObject Schema(string[] required, params JProperty[] props)
        {
            var properties = new JObject();
            foreach (var p in props) properties.Add(p);
            var obj = new JObject { ["type"] = "object", ["properties"] = properties };
            // "required" is emitted only when the list is non-empty; without it every property is
            // optional.
            if (required != null && required.Length > 0)
                obj["required"] = new JArray(required);
            return obj;
        }
    }
}
