/*
 * Exposes four Revit level tools to an MCP client. BuildAll pairs each tool name with a JSON input
 * schema and a handler that takes the active UIApplication and the JSON arguments. The handlers
 * read the active document through Doc and parse loosely typed arguments with StrArg, BoolArg,
 * LongArg and Cotas. They return anonymous objects whose Spanish fields and ready-made messages
 * steer the assistant's next step. Elevations arrive in metres and are converted to and from
 * Revit's internal feet with FT, while TOL decides when two elevations count as the same level.
 * The write handlers make their model changes inside one Transaction whose failure handler deletes
 * warnings, and the tool descriptions set the call order: list_plan_view_options first,
 * delete_levels with dryRun before a real delete, then create_levels and later update_levels.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp
{
    /// <summary>
    /// Tools MCP de NIVELES por cota. Pensado para cuando la foto es, por ejemplo, un corte donde
    /// el usuario marca las cotas de los niveles (N.P.T. -0.10, -0.80, -1.30, -1.80…) y quiere los
    /// niveles en el modelo con su convención, una vista de planta por cada uno y su plantilla de vista.
    /// Cuatro herramientas: list_plan_view_options (lo que el modelo tiene de verdad),
    /// create_levels, update_levels y delete_levels.
    /// </summary>
    internal static class RevitMcpLevelTools
    {
        // Revit trabaja en FT; las cotas se piden en METROS, que es como están en una foto.
        private const double FT = 0.3048;
        /// <summary>
        /// Compared against metres, not feet. An existing level at -0.7995 m is 0.0005 from a
        /// requested -0.80 m, so it is treated as the same level, and Cotas uses the same margin to
        /// drop repeated inputs.
        /// </summary>
        private const double TOL = 0.001;    // ±1 mm: por debajo no se considera un nivel nuevo

        /// <summary>
        /// Builds the four tool descriptors. Each Description is text addressed to the assistant,
        /// each InputSchema is a JSON Schema object built with Schema, Prop and PropArr, and Run
        /// points at the handler below.
        /// </summary>
        public static List<McpTool> BuildAll()
        {
            var list = new List<McpTool>();

            // Read-only listing: the only tool with IsWrite false and the only one whose schema
            // has no properties.
            list.Add(new McpTool
            {
                Name = "list_plan_view_options",
                IsWrite = false,
                Description =
                    "Lista lo que el modelo TIENE de verdad para crear vistas de planta: las plantillas de " +
                    "vista (view templates) aplicables a plantas, los tipos de vista de planta y los niveles " +
                    "actuales. Llámala ANTES de create_levels y enseña las plantillas al usuario como lista " +
                    "numerada (1) 2) 3)…) acabando en pregunta, para que las elija de un clic. Nunca inventes " +
                    "nombres de plantilla: usa los que devuelve esta tool.",
                InputSchema = Schema(),
                Run = ListPlanViewOptions
            });

            // Only 'elevations' is required; every other option falls back to a default inside
            // CreateLevels.
            list.Add(new McpTool
            {
                Name = "create_levels",
                IsWrite = true,
                Description =
                    "Crea varios niveles de golpe a partir de sus cotas EN METROS (p.ej. de una foto de un " +
                    "corte: -0.10, -0.80, -1.30) y, si se pide, una vista de planta por cada nivel nuevo con " +
                    "la plantilla elegida. Nombra como «N.P.T. +2.15m» (prefijo, signo, 2 decimales y la m al " +
                    "final). Si ya hay un nivel a esa cota (±1 mm) no lo duplica: lo renombra. Toma la " +
                    "plantilla de list_plan_view_options.",
                InputSchema = Schema(new[] { "elevations" },
                    PropArr("elevations", "number", "Cotas en METROS, tal cual salen del corte: [-0.10, -0.80, -1.30, -1.80]."),
                    Prop("pattern", "string", "Patrón del nombre. Por defecto «N.P.T. {+/-}{cota}m». {+/-} = signo, {cota} = número con 2 decimales."),
                    Prop("signStyle", "string", "ascii (por defecto: +2.15m, -0.80m, +0.00m) o typographic (+, − y ± para el cero, como la ventana OmniLevel)."),
                    Prop("createPlanView", "boolean", "true (por defecto) = crea una vista de planta por cada nivel NUEVO."),
                    Prop("viewTemplateName", "string", "Nombre de la plantilla de vista a aplicar. Omítelo para no aplicar ninguna."),
                    Prop("viewTemplateId", "integer", "Id de la plantilla (alternativa a viewTemplateName, tiene prioridad)."),
                    Prop("planViewTypeName", "string", "Nombre del tipo de vista de planta (opcional; por defecto planta estructural si existe).")),
                Run = CreateLevels
            });

            // No required fields. With no arguments, UpdateLevels renames every level and its plan
            // views using each level's own prefix.
            list.Add(new McpTool
            {
                Name = "update_levels",
                IsWrite = true,
                Description =
                    "Pone al día el NOMBRE de los niveles con su cota real (por si alguien movió el nivel y " +
                    "el nombre quedó viejo) y arrastra el cambio a las vistas de planta de cada nivel, " +
                    "respetando sufijos como «AF Y AC». El prefijo lo saca del parámetro «000. Nivel» si " +
                    "existe; si no, de la primera palabra del nombre actual.",
                InputSchema = Schema(
                    Prop("pattern", "string", "Fuerza un patrón para TODOS («N.P.T. {+/-}{cota}m»). Omítelo para conservar el prefijo propio de cada nivel."),
                    Prop("signStyle", "string", "ascii (por defecto) o typographic."),
                    Prop("prefixParameter", "string", "Parámetro del que sacar el prefijo. Por defecto «000. Nivel»."),
                    Prop("updateViews", "boolean", "true (por defecto) = renombra también las vistas de planta de cada nivel."),
                    PropArr("levelIds", "integer", "Solo estos niveles (opcional; por defecto todos)."),
                    Prop("dryRun", "boolean", "true = solo informa de lo que cambiaría, sin tocar el modelo.")),
                Run = UpdateLevels
            });

            // 'levelIds' is required by the schema, and DeleteLevels also rejects a missing or
            // empty array.
            list.Add(new McpTool
            {
                Name = "delete_levels",
                IsWrite = true,
                Description =
                    "Borra niveles por Id. OJO: al borrar un nivel Revit se lleva TODO lo que cuelga de él " +
                    "(vistas de planta, muros, suelos, columnas…). Llámala SIEMPRE primero con dryRun:true, " +
                    "enséñale al usuario cuántos elementos se perderían y espera su sí antes de borrar de " +
                    "verdad. Úsala cuando el usuario diga que quiere reemplazar los niveles actuales, y " +
                    "después create_levels. Revit no deja quedarse sin ningún nivel.",
                InputSchema = Schema(new[] { "levelIds" },
                    PropArr("levelIds", "integer", "Ids de los niveles a borrar (los da list_plan_view_options)."),
                    Prop("dryRun", "boolean", "true = solo cuenta qué se perdería, sin tocar el modelo. Empieza SIEMPRE por aquí.")),
                Run = DeleteLevels
            });

            return list;
        }

        // ─────────────────────────────────────────────────────────────────────────────────────
        // delete_levels
        // ─────────────────────────────────────────────────────────────────────────────────────
        private static object DeleteLevels(UIApplication app, JObject a)
        {
            // Deletes the requested levels, or with dryRun only measures what the deletion would
            // take. In both modes the real Revit deletion runs, so the counts include every
            // dependent element Revit removes.
            Document doc = Doc(app);
            RequireProject(doc);

            JArray arr = a?["levelIds"] as JArray;
            // Each id token is cast to long and duplicates collapse in the set; ids that do not
            // belong to a level are simply not matched below.
            var pedidos = arr == null ? null : new HashSet<long>(arr.Select(t => (long)t));
            if (pedidos == null || pedidos.Count == 0)
                throw new ArgumentException("Falta 'levelIds': los Ids de los niveles a borrar.");
            bool dryRun = BoolArg(a, "dryRun", false);

            var todos = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            // Ids are matched only against the levels of this model, so ids of other element kinds
            // are ignored without error.
            var aBorrar = todos.Where(l => pedidos.Contains(l.Id.Value)).ToList();
            if (aBorrar.Count == 0)
                throw new ArgumentException("Ninguno de esos Ids es un nivel de este modelo.");
            // Revit needs at least one level. In a model with 3 levels, a request for all 3 is
            // refused before any transaction is opened.
            if (aBorrar.Count >= todos.Count)
                throw new InvalidOperationException(
                    $"No se pueden borrar los {todos.Count} niveles: Revit exige que quede al menos uno. " +
                    "Crea antes los nuevos con create_levels y borra los viejos después.");

            var ids = aBorrar.Select(l => l.Id).ToList();
            // Captured before the deletion, while the Level objects are still valid; elevation is
            // reported in metres rounded to 3 decimals.
            var resumen = aBorrar.Select(l => new { id = l.Id.Value, nombre = l.Name, cota_m = Math.Round(l.Elevation * FT, 3) }).ToList();

            // En el dryRun la transacción se revierte siempre: así el usuario ve qué se llevaría
            // el borrado sin que cambie nada.
            using (var tx = new Transaction(doc, dryRun ? "MCP: simular borrado de niveles" : "MCP: borrar niveles"))
            {
                tx.Start();
                // SwallowWarnings deletes the warnings the deletion raises so they do not stop the
                // transaction.
                var opts = tx.GetFailureHandlingOptions().SetFailuresPreprocessor(new SwallowWarnings());
                tx.SetFailureHandlingOptions(opts);
                ICollection<ElementId> borrados;
                // doc.Delete returns the ids of everything it removed: the levels plus whatever
                // depends on them.
                try { borrados = doc.Delete(ids); }
                catch (Exception ex)
                {
                    // The transaction is rolled back only if it is still open, and the Revit
                    // message is passed on in the new error.
                    if (tx.GetStatus() == TransactionStatus.Started) tx.RollBack();
                    throw new InvalidOperationException("Revit no dejó borrar esos niveles: " + ex.Message);
                }
                int elementos = borrados == null ? 0 : borrados.Count;
                // Dependent elements beyond the levels themselves. Deleting 2 levels that remove
                // 14 elements in total gives 12; Math.Max keeps the figure at 0 or above.
                int ajenos = Math.Max(0, elementos - aBorrar.Count);

                if (dryRun)
                {
                    // Rolling back undoes the deletion, so the counts above come from a real
                    // delete that never stays in the model.
                    tx.RollBack();
                    return new
                    {
                        ok = true,
                        dryRun = true,
                        borraria = resumen,
                        elementosQueSePerderian = elementos,
                        otrosElementosQueArrastraria = ajenos,
                        aviso = ajenos > 0
                            ? $"Aviso al usuario, con estas cifras: borrar esos {aBorrar.Count} nivel(es) se lleva además " +
                              $"{ajenos} elemento(s) que cuelgan de ellos (vistas, muros, suelos…). Pregúntale si sigue " +
                              "adelante y no borres sin su sí."
                            : $"Borrar esos {aBorrar.Count} nivel(es) no arrastra nada más. Aun así, pregúntale antes de borrar."
                    };
                }

                // Reached only without dryRun; the deletion becomes permanent here.
                tx.Commit();
                return new
                {
                    ok = true,
                    borrados = aBorrar.Count,
                    elementosBorrados = elementos,
                    otrosElementosArrastrados = ajenos,
                    niveles = resumen,
                    siguiente = "Ahora crea los niveles nuevos con create_levels."
                };
            }
        }

        // ─────────────────────────────────────────────────────────────────────────────────────
        // list_plan_view_options
        // ─────────────────────────────────────────────────────────────────────────────────────
        private static object ListPlanViewOptions(UIApplication app, JObject a)
        {
            // Reads the model without opening a transaction. The lists are sorted so the order is
            // deterministic for a given model: templates by name, types by family then name,
            // levels by elevation.
            Document doc = Doc(app);

            // Plantillas de vista: solo las de PLANTA sirven para vistas de planta (una de alzado o
            // sección no se deja aplicar a una vista de planta, Revit da error).
            var todas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                        .Where(v => v.IsTemplate).OrderBy(v => v.Name).ToList();
            // EsPlanta splits the templates: plan templates are offered, and the rest are reported
            // separately as otherTemplates.
            var plantillasDePlanta = todas.Where(EsPlanta).ToList();
            var otrasTemplates = todas.Where(v => !EsPlanta(v)).ToList();

            // Tipos de vista de planta: planta arquitectura, planta estructural y cielo raso.
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .Where(v => v.ViewFamily == ViewFamily.FloorPlan
                                 || v.ViewFamily == ViewFamily.StructuralPlan
                                 || v.ViewFamily == ViewFamily.CeilingPlan)
                        .OrderBy(v => v.ViewFamily.ToString()).ThenBy(v => v.Name).ToList();

            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                          .OrderBy(l => l.Elevation).ToList();

            // Frase ya redactada para el asistente, según haya plantillas de planta, de otro tipo o ninguna.
            string mensaje;
            if (plantillasDePlanta.Count > 0)
                mensaje = "Enséñale las de viewTemplates como lista numerada (1) 2) 3)…), añade una última " +
                          "opción «Sin plantilla» y acaba preguntando cuál aplica: así le salen como botones. " +
                          "Si hay otherTemplates, menciona en una línea que existen pero son de alzado/sección " +
                          "y no valen para plantas.";
            else if (otrasTemplates.Count == 0)
                mensaje = "El modelo no tiene ninguna plantilla de vista. Dile al usuario que las vistas " +
                          "irán sin plantilla.";
            else
                mensaje = "El modelo tiene plantillas, pero ninguna es de PLANTA (las de otherTemplates son de " +
                          "alzado/sección/3D y Revit no las acepta en una vista de planta). Dile eso en una línea " +
                          "y sigue sin plantilla.";

            // numero starts at 1 so it lines up with the numbered list the assistant is told to
            // show. The ids are the long values that create_levels accepts as viewTemplateId and
            // delete_levels accepts as levelIds.
            return new
            {
                ok = true,
                viewTemplates = plantillasDePlanta.Select((v, i) => new { numero = i + 1, id = v.Id.Value, nombre = v.Name, tipo = v.ViewType.ToString() }).ToList(),
                planViewTypes = tipos.Select(v => new { id = v.Id.Value, nombre = v.Name, familia = FamiliaTxt(v.ViewFamily) }).ToList(),
                otherTemplates = otrasTemplates.Select(v => new { id = v.Id.Value, nombre = v.Name, tipo = v.ViewType.ToString() }).ToList(),
                levels = niveles.Select(l => new { id = l.Id.Value, nombre = l.Name, cota_m = Math.Round(l.Elevation * FT, 3) }).ToList(),
                mensaje = mensaje
            };
        }

        // Vista de tipo planta: planta, planta estructural, cielo raso o planta de áreas.
        internal static bool EsPlanta(View v)
        {
            // EngineeringPlan is the view type of structural plans, which matches the
            // StructuralPlan family offered in planViewTypes.
            return v.ViewType == ViewType.FloorPlan
                || v.ViewType == ViewType.EngineeringPlan
                || v.ViewType == ViewType.CeilingPlan
                || v.ViewType == ViewType.AreaPlan;
        }

        // ─────────────────────────────────────────────────────────────────────────────────────
        // create_levels
        // ─────────────────────────────────────────────────────────────────────────────────────
        private static object CreateLevels(UIApplication app, JObject a)
        {
            // Creates or renames one level per requested elevation, in the order given. It can
            // also create a plan view, with a template, for each newly created level; all changes
            // share one transaction.
            Document doc = Doc(app);
            RequireProject(doc);

            // Cotas already drops non-numbers and near-duplicates, so an input made only of text
            // ends in the error below.
            var cotas = Cotas(a, "elevations");
            if (cotas.Count == 0)
                throw new ArgumentException("Falta 'elevations': las cotas en metros, p.ej. [-0.10, -0.80, -1.30].");

            string patron = StrArg(a, "pattern");
            // Default pattern when none is given; LevelNaming.ConstruirNombre fills in {+/-} and
            // {cota}.
            if (string.IsNullOrWhiteSpace(patron)) patron = "N.P.T. {+/-}{cota}m";
            LevelNaming.Signo signo = EstiloSigno(StrArg(a, "signStyle"));
            // Views are created by default; an explicit false skips the view type lookup entirely.
            bool crearVistas = BoolArg(a, "createPlanView", true);

            // Tipo de vista de planta.
            ViewFamilyType tipoVista = null;
            if (crearVistas)
            {
                // Candidate view types are the same three plan families that
                // list_plan_view_options reports.
                var plantas = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .Where(v => v.ViewFamily == ViewFamily.FloorPlan
                             || v.ViewFamily == ViewFamily.StructuralPlan
                             || v.ViewFamily == ViewFamily.CeilingPlan).ToList();
                string tipoPedido = StrArg(a, "planViewTypeName");
                // A requested type name is tried first as an exact case-insensitive match, then as
                // a substring, so 'estructural' can match a type whose name contains that word.
                if (!string.IsNullOrWhiteSpace(tipoPedido))
                    tipoVista = plantas.FirstOrDefault(v => v.Name.Equals(tipoPedido, StringComparison.OrdinalIgnoreCase))
                             ?? plantas.FirstOrDefault(v => v.Name.IndexOf(tipoPedido, StringComparison.OrdinalIgnoreCase) >= 0);
                // When there is no request or no match, a structural plan type is preferred, then
                // any plan type.
                tipoVista ??= plantas.FirstOrDefault(v => v.ViewFamily == ViewFamily.StructuralPlan) ?? plantas.FirstOrDefault();
                // Levels are still created in that case; only their views are skipped.
                if (tipoVista == null) crearVistas = false;   // no hay tipo de planta: no se pueden crear vistas
            }

            // Plantilla de vista elegida (por Id o por nombre).
            View plantillaVista = ResolverPlantilla(doc, a);

            // These counters feed the summary; 'niveles' in the result is the count of newly
            // created levels only.
            int creados = 0, renombrados = 0, sinCambio = 0, vistasCreadas = 0, plantillasAplicadas = 0;
            var salida = new List<object>();

            using (var tx = new Transaction(doc, "MCP: niveles desde cotas"))
            {
                tx.Start();
                var opts = tx.GetFailureHandlingOptions().SetFailuresPreprocessor(new SwallowWarnings());
                tx.SetFailureHandlingOptions(opts);

                // Snapshot of the existing levels. Each new level is added to it, so later
                // elevations are checked against it too.
                var existentes = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();

                foreach (var cotaM in cotas)
                {
                    string nombre = LevelNaming.ConstruirNombre(cotaM, patron, signo);
                    // The closest level within TOL is reused. For a requested -0.80 with levels at
                    // -0.7995 and -0.8008 m, the one at -0.7995 (0.0005 away) is chosen.
                    var existente = existentes
                                    .Where(l => Math.Abs(l.Elevation * FT - cotaM) <= TOL)
                                    .OrderBy(l => Math.Abs(l.Elevation * FT - cotaM))
                                    .FirstOrDefault();
                    if (existente != null)
                    {
                        // Same elevation and same name: nothing is written.
                        if (existente.Name == nombre) { sinCambio++; salida.Add(new { cota_m = cotaM, nombre = existente.Name, accion = "sin cambios" }); }
                        else
                        {
                            // Otherwise the existing level is renamed instead of duplicated, and
                            // no view is created for it.
                            string usado = LevelNaming.PonerNombreUnico(n => existente.Name = n, nombre);
                            renombrados++;
                            salida.Add(new { cota_m = cotaM, nombre = usado, accion = "renombrado" });
                        }
                        continue;
                    }

                    // Revit guarda la cota en pies (es su unidad interna): de metros a pies.
                    var nuevo = Level.Create(doc, cotaM / FT);
                    // The returned name, which may differ from the requested one, is the name the
                    // view and the report use.
                    string nombreNivel = LevelNaming.PonerNombreUnico(n => nuevo.Name = n, nombre);
                    existentes.Add(nuevo);
                    creados++;

                    string vistaUsada = null;
                    if (crearVistas)
                    {
                        // tipoVista is non-null here, because crearVistas was turned off when no
                        // plan type was found.
                        var plan = ViewPlan.Create(doc, tipoVista.Id, nuevo.Id);
                        // The view takes the level's final name as its own.
                        vistaUsada = LevelNaming.PonerNombreUnico(n => plan.Name = n, nombreNivel);
                        vistasCreadas++;
                        // The template is null when none was asked for, when the user chose none,
                        // or when nothing matched. plantillasAplicadas grows only when the
                        // assignment does not throw.
                        if (plantillaVista != null)
                        {
                            // Algunas plantillas rechazan ciertas vistas (distinto tipo,
                            // categoría…): se ignora en vez de abortar todo el lote.
                            try { plan.ViewTemplateId = plantillaVista.Id; plantillasAplicadas++; }
                            catch { }
                        }
                    }
                    salida.Add(new { cota_m = cotaM, nombre = nombreNivel, accion = "creado", vista = vistaUsada });
                }

                // One commit covers every level, view and template change in the batch; an
                // exception before it disposes the open transaction, which rolls back.
                tx.Commit();
            }

            return new
            {
                ok = true,
                niveles = creados,
                renombrados,
                sinCambio,
                vistasCreadas,
                plantillasAplicadas,
                viewTemplateAplicada = plantillaVista != null ? plantillaVista.Name : null,
                detalle = salida,
                aviso = "Recuérdale al usuario que guarde en Revit (Ctrl+S) y ofrécele update_levels si quiere poner al día los nombres de los niveles que ya existían."
            };
        }

        // ─────────────────────────────────────────────────────────────────────────────────────
        // update_levels
        // ─────────────────────────────────────────────────────────────────────────────────────
        private static object UpdateLevels(UIApplication app, JObject a)
        {
            // Recomputes each level's name from its current elevation and, unless disabled,
            // renames its plan views to match; dryRun only reports.
            Document doc = Doc(app);
            RequireProject(doc);

            string patron = StrArg(a, "pattern");
            LevelNaming.Signo signo = EstiloSigno(StrArg(a, "signStyle"));
            string parametro = StrArg(a, "prefixParameter");
            // The parameter is used only when it holds text; see ValorParametro.
            if (string.IsNullOrWhiteSpace(parametro)) parametro = "000. Nivel";
            bool actualizarVistas = BoolArg(a, "updateViews", true);
            bool dryRun = BoolArg(a, "dryRun", false);

            var arr = a?["levelIds"] as JArray;
            // Without levelIds every level is processed. An empty array processes none, because
            // the set then exists but is empty.
            var pedidos = arr == null ? null : new HashSet<long>(arr.Select(t => (long)t));

            // Sorted by elevation so the report reads from the lowest level to the highest.
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                          .Where(l => pedidos == null || pedidos.Contains(l.Id.Value))
                          .OrderBy(l => l.Elevation).ToList();

            // Vistas de planta por nivel (para arrastrar el cambio de cabecera).
            var vistasPorNivel = new Dictionary<long, List<ViewPlan>>();
            if (actualizarVistas)
            {
                // Every non-template plan view is grouped under the id of the level it is
                // generated from.
                foreach (var v in new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Where(v => !v.IsTemplate))
                {
                    Level gen = null;
                    // Reading GenLevel can throw for some views; those views, and views with no
                    // level, are left out.
                    try { gen = v.GenLevel; } catch { }
                    if (gen == null) continue;
                    if (!vistasPorNivel.TryGetValue(gen.Id.Value, out var lista))
                        vistasPorNivel[gen.Id.Value] = lista = new List<ViewPlan>();
                    lista.Add(v);
                }
            }

            int nivelesCambian = 0, nivelesIguales = 0, vistasCambian = 0;
            var filas = new List<object>();

            // Primero se calcula, igual para el modo de prueba y el real.
            var plan = new List<(Level lvl, string nombreNuevo)>();
            // The prefix comes from the parameter when it has text, otherwise from
            // LevelNaming.PrefijoDe applied to the current name. With no pattern argument, each
            // level gets its own prefix plus ' {+/-}{cota}m'.
            foreach (var lvl in niveles)
            {
                // Elevation is stored in feet; multiplying by FT gives metres, so 7.0538 ft gives
                // about 2.15 m.
                double cotaM = lvl.Elevation * FT;
                string prefijo = ValorParametro(lvl, parametro);
                if (string.IsNullOrWhiteSpace(prefijo)) prefijo = LevelNaming.PrefijoDe(lvl.Name);
                string patronLvl = string.IsNullOrWhiteSpace(patron) ? prefijo + " {+/-}{cota}m" : patron;
                plan.Add((lvl, LevelNaming.ConstruirNombre(cotaM, patronLvl, signo)));
            }

            // The dry run returns before any transaction starts, so the model is never touched;
            // view renames are not reported in this mode.
            if (dryRun)
            {
                foreach (var (lvl, nuevoNombre) in plan)
                {
                    bool cambia = lvl.Name != nuevoNombre;
                    if (cambia) nivelesCambian++; else nivelesIguales++;
                    filas.Add(new { id = lvl.Id.Value, cota_m = Math.Round(lvl.Elevation * FT, 3), nombreActual = lvl.Name, nombreNuevo = cambia ? nuevoNombre : null, accion = cambia ? "renombraría" : "sin cambios" });
                }
                return new { ok = true, dryRun = true, nivelesACambiar = nivelesCambian, nivelesSinCambio = nivelesIguales, detalle = filas };
            }

            using (var tx = new Transaction(doc, "MCP: actualizar nombres de niveles"))
            {
                tx.Start();
                var opts = tx.GetFailureHandlingOptions().SetFailuresPreprocessor(new SwallowWarnings());
                tx.SetFailureHandlingOptions(opts);

                foreach (var (lvl, nuevoNombre) in plan)
                {
                    // Levels whose name already matches are counted and skipped, so they do not
                    // appear in detalle.
                    if (lvl.Name == nuevoNombre) { nivelesIguales++; continue; }
                    // The level is renamed first, and the name actually applied (usado) is the one
                    // carried into its views.
                    string usado = LevelNaming.PonerNombreUnico(n => lvl.Name = n, nuevoNombre);
                    nivelesCambian++;

                    var vistasRenombradas = new List<string>();
                    if (actualizarVistas && vistasPorNivel.TryGetValue(lvl.Id.Value, out var vs))
                    {
                        foreach (var v in vs)
                        {
                            string anterior = v.Name;
                            // The new view name is built from the old view name and the level's
                            // applied name; an unchanged result means there is nothing to rename.
                            string probado = LevelNaming.ReemplazarCabecera(anterior, usado);
                            if (probado == anterior) continue;
                            try
                            {
                                // A view that Revit refuses to rename is not counted, and the loop
                                // carries on with the next view.
                                vistasRenombradas.Add(LevelNaming.PonerNombreUnico(n => v.Name = n, probado));
                                vistasCambian++;
                            }
                            catch { /* si Revit no deja renombrarla, se deja como estaba */ }
                        }
                    }
                    filas.Add(new { id = lvl.Id.Value, cota_m = Math.Round(lvl.Elevation * FT, 3), nombre = usado, vistas = vistasRenombradas });
                }

                // Level and view renames are committed together.
                tx.Commit();
            }

            return new
            {
                ok = true,
                nivelesActualizados = nivelesCambian,
                nivelesSinCambio = nivelesIguales,
                vistasActualizadas = vistasCambian,
                detalle = filas,
                aviso = "Recuérdale al usuario que guarde en Revit (Ctrl+S)."
            };
        }

        // ─────────────────────────────────────────────────────────────────────────────────────
        // Plantilla de vista
        // ─────────────────────────────────────────────────────────────────────────────────────
        private static View ResolverPlantilla(Document doc, JObject a)
        {
            // A non-zero id wins over the name. If no template has that id, the result is null and
            // the name is not tried.
            long tplId = LongArg(a, "viewTemplateId", 0);
            // All view templates are searched here, whether they are plan templates or not.
            var todas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => v.IsTemplate).ToList();
            if (tplId != 0) return todas.FirstOrDefault(v => v.Id.Value == tplId);

            string nombre = StrArg(a, "viewTemplateName");
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            // Answers that mean no template, such as the «Sin plantilla» option the assistant is
            // told to offer, 'ninguna' or 'none', give null.
            if (nombre.IndexOf("sin plantilla", StringComparison.OrdinalIgnoreCase) >= 0
                || nombre.Equals("ninguna", StringComparison.OrdinalIgnoreCase)
                || nombre.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
            // An exact case-insensitive name match comes first, then the first template whose name
            // contains the text.
            return todas.FirstOrDefault(v => v.Name.Equals(nombre, StringComparison.OrdinalIgnoreCase))
                ?? todas.FirstOrDefault(v => v.Name.IndexOf(nombre, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string ValorParametro(Element e, string nombre)
        {
            try
            {
                // Only string parameters count. A missing parameter, another storage type or any
                // exception gives null, and the caller then falls back to the level name.
                var p = e.LookupParameter(nombre);
                return p != null && p.StorageType == StorageType.String ? p.AsString() : null;
            }
            catch { return null; }
        }

        private static LevelNaming.Signo EstiloSigno(string s)
        {
            // Empty input gives ascii. Any value starting with 'tip' or 'typo', in any case, gives
            // typographic (for example 'typographic' or 'tipográfico'), and everything else falls
            // back to ascii.
            if (string.IsNullOrWhiteSpace(s)) return LevelNaming.Signo.Ascii;
            return s.StartsWith("tip", StringComparison.OrdinalIgnoreCase) || s.StartsWith("typo", StringComparison.OrdinalIgnoreCase)
                ? LevelNaming.Signo.Tipografico
                : LevelNaming.Signo.Ascii;
        }

        // Lee una lista de cotas en metros: acepta array JSON ([-0.10, -0.80]) o texto suelto
        // ("-0.10, -0,80, -1.30": la coma entre dos cifras es decimal). Ignora lo que no sea un número y
        // las cotas repetidas (±1 mm).
        private static List<double> Cotas(JObject a, string key)
        {
            var salida = new List<double>();
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return salida;

            IEnumerable<string> trozos;
            // An array is read element by element. Any other token is split as text on a comma not
            // between two digits, or on ';', spaces, tabs or line breaks, so '-0.10, -0,80, -1.30'
            // gives '-0.10', '-0,80' and '-1.30'.
            if (t is JArray arr) trozos = arr.Select(x => x.ToString());
            else trozos = System.Text.RegularExpressions.Regex.Split(t.ToString(), @"(?<!\d),|,(?!\d)|[;\n\r\t ]").Where(x => x.Length > 0);

            foreach (var trozo in trozos)
            {
                // Removes every 'm', turns the typographic minus into '-' and the decimal comma
                // into a point, so '-0,80m' parses as -0.80.
                string s = (trozo ?? "").Trim().Replace("m", "").Replace("−", "-").Replace(",", ".").Trim();
                if (s.Length == 0) continue;
                // Parsing uses the invariant culture, so the point is the decimal separator;
                // pieces that still fail to parse are skipped.
                if (!double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double m)) continue;
                // Near-duplicates are dropped and the first one is kept: [-0.80, -0.8005] keeps
                // only -0.80.
                if (salida.Any(x => Math.Abs(x - m) <= TOL)) continue;
                salida.Add(m);
            }
            return salida;
        }

        private static string FamiliaTxt(ViewFamily f)
        {
            // Spanish labels for the three plan families used in this file; any other family shows
            // its enum name.
            switch (f)
            {
                case ViewFamily.FloorPlan:      return "Planta arquitectura";
                case ViewFamily.StructuralPlan: return "Planta estructural";
                case ViewFamily.CeilingPlan:    return "Cielo raso";
                default:                        return f.ToString();
            }
        }

        // ─────────────────────────────────────────────────────────────────────────────────────
        // Utilidades
        // ─────────────────────────────────────────────────────────────────────────────────────
        private static Document Doc(UIApplication app)
        {
            // Throws when there is no UI application, active UI document or document, so every
            // handler can assume doc is non-null.
            return app?.ActiveUIDocument?.Document ?? throw new InvalidOperationException("No hay ningún documento abierto en Revit.");
        }

        private static void RequireProject(Document doc)
        {
            // Called by the three write tools, so level creation, renaming and deletion are
            // refused in the family editor.
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException("Esto solo funciona en un proyecto, no dentro del editor de familias.");
        }

        private static string StrArg(JObject a, string key)
        {
            JToken t = a?[key];
            // A missing key or JSON null gives null; any other token gives its text, so a number
            // arrives as its string form.
            return t == null || t.Type == JTokenType.Null ? null : t.ToString();
        }

        private static long LongArg(JObject a, string key, long def)
        {
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Tries a direct conversion first, then parsing the token's text, and returns def when
            // both fail; create_levels treats 0 as "no id given".
            try { return (long)t; } catch { return long.TryParse(t.ToString(), out long v) ? v : def; }
        }

        private static bool BoolArg(JObject a, string key, bool def)
        {
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Real booleans are used as they are. Text such as "False" is parsed ignoring case,
            // and anything else falls back to def.
            if (t.Type == JTokenType.Boolean) return (bool)t;
            return bool.TryParse(t.ToString(), out bool b) ? b : def;
        }

        private static JProperty Prop(string name, string type, string description)
        {
            // One entry of the schema's properties object, holding the JSON type and the
            // description shown to the assistant.
            return new JProperty(name, new JObject { ["type"] = type, ["description"] = description });
        }

        private static JProperty PropArr(string name, string itemType, string description)
        {
            // Array property whose items all share itemType, for example integer for levelIds.
            return new JProperty(name, new JObject
            {
                ["type"] = "array",
                ["items"] = new JObject { ["type"] = itemType },
                ["description"] = description
            });
        }

        /// <summary>
        /// Overload for schemas with no required fields.
        /// </summary>
        private static JObject Schema(params JProperty[] props) => Schema(null, props);
        private static JObject Schema(string[] required, params JProperty[] props)
        {
            // Properties keep the order they are passed in; 'required' is added only when at least
            // one name is given.
            var properties = new JObject();
            foreach (var p in props) properties.Add(p);
            var s = new JObject { ["type"] = "object", ["properties"] = properties };
            if (required != null && required.Length > 0) s["required"] = new JArray(required);
            return s;
        }

        // Borra los avisos para que no interrumpan la transacción.
        private class SwallowWarnings : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                // Only warnings are removed; errors stay in the accessor, and Continue hands them
                // back to Revit's normal failure handling.
                a.DeleteAllWarnings();
                return FailureProcessingResult.Continue;
            }
        }
    }
}
