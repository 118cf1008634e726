/*
 * Turns a DWG drawing into Revit elements through three MCP tools. One links or imports a DWG file
 * into a plan view. One reads a CAD instance already in the model and reports a modelling plan
 * without writing. One creates walls, room separation lines, rooms, floors and family instances in
 * a single transaction. All three read through Leer, which gathers curves per layer, gives each
 * layer a role by keyword, pairs parallel wall faces into centrelines and groups block curves into
 * boxes. Lengths stay in feet internally and become metres or centimetres only in the JSON
 * results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp
{
    /// <summary>
    /// CAD como fuente de verdad.
    ///
    /// cad_subir    → mete el .dwg en el modelo, centrado o en el origen
    /// cad_analizar → lee el plan, NO toca el modelo
    /// cad_modelar  → crea muros/habitaciones/suelos/familias
    /// </summary>
    internal static class RevitMcpCadTools
    {
        /// <summary>
        /// Feet per metre, the inverse of FT_TO_M. User inputs given in metres are multiplied by
        /// it, so the default wall height of 2.60 m becomes about 8.53 ft.
        /// </summary>
        private const double M_TO_FT  = 3.280839895013123;
        private const double FT_TO_M  = 0.3048;
        /// <summary>
        /// Compared with the length of the cross product of two unit directions, which is the sine
        /// of their angle. So 0.02 accepts lines within about 1.15 degrees of parallel, in either
        /// sense. FundirColineales also uses it as a lateral distance in feet, about 6 mm.
        /// </summary>
        private const double TOL_PARALELO = 0.02;
        /// <summary>
        /// 0.25 ft is about 7.6 cm. Shorter shared stretches are not taken as two faces of one
        /// wall, and MedianaEntre refuses to build an axis from them.
        /// </summary>
        private const double MIN_SOLAPE_FT = 0.25; // solape mínimo entre las dos caras de un muro
        /// <summary>
        /// Thickness given to every axis taken straight from a single line (modo "eje", or the auto
        /// fallback). EspesorReal therefore classes such walls as "soga".
        /// </summary>
        private const double ESPESOR_DEFECTO_FT = 0.4921259842519684; // 15 cm

        /// <summary>
        /// Builds the three tool descriptors. Each Run delegate receives the Revit UIApplication
        /// and the raw argument object, and IsWrite is false only for cad_analizar. The schemas are
        /// plain property maps built by Schema and Prop.
        /// </summary>
        public static List<McpTool> BuildAll()
        {
            var tools = new List<McpTool>();

            tools.Add(new McpTool {
                Name = "cad_subir",
                IsWrite = true,
                Description =
                    "Mete un DWG en el modelo de Revit desde su RUTA en disco, sin que tengas que " +
                    "vincularlo a mano: lo coloca centrado (o en el origen) sobre el nivel indicado " +
                    "y devuelve su id para pasárselo a cad_analizar y cad_modelar. Es el primer paso " +
                    "cuando el CAD todavía no está dentro de Revit.",
                InputSchema = Schema(
                    Prop("path",    "string",  "Ruta completa del .dwg (p.ej. G:\\...\\A_PRACTICA MCP.dwg)."),
                    Prop("colocar", "string",  "centro (por defecto) | origen — dónde cae el dibujo."),
                    Prop("levelName", "string","Nivel sobre el que se coloca (por defecto el más bajo)."),
                    Prop("levelId", "integer", "Id del nivel (prioritario)."),
                    Prop("vincular","boolean", "true (por defecto) = vinculado; false = importado dentro del modelo.")
                ),
                Run = (app, a) => CadSubir(app, a)
            });

            tools.Add(new McpTool {
                Name = "cad_analizar",
                IsWrite = false,
                Description =
                    "Lee un CAD (DWG) vinculado o importado en el modelo y devuelve el PLAN de modelado: " +
                    "cada capa con el papel que se le ha detectado (muro / division / puerta / ventana / pilar / ignorar), " +
                    "los espesores de muro medidos con su equivalente real (cabeza 25→23, soga 15→13, canto 10→9), y " +
                    "cada bloque (agrupación de dibujo) con su medida y la familia cargada que mejor encaja. " +
                    "No toca el modelo: úsala SIEMPRE antes de cad_modelar y enseña el plan al usuario.",
                InputSchema = Schema(
                    Prop("id",        "integer", "Id del CAD (ImportInstance). Si se omite, se usa el único que haya; si hay varios, los lista."),
                    Prop("modo",      "string",  "Cómo están dibujados los muros: auto (por defecto) | contorno (dos caras) | eje."),
                    Prop("maxEspesor","number",  "Espesor máximo de muro a considerar, en metros (por defecto 0.60).")
                ),
                Run = (app, a) => CadAnalizar(app, a)
            });

            // cad_modelar can place the DWG itself when given 'path', so it does not depend on
            // cad_subir having run first.
            tools.Add(new McpTool {
                Name = "cad_modelar",
                IsWrite = true,
                Description =
                    "Modela en Revit lo que encontró cad_analizar: muros por su eje y espesor real, " +
                    "líneas separadoras de habitación, HABITACIONES en cada recinto cerrado, SUELOS con el " +
                    "contorno de cada habitación, y las familias (puertas, ventanas, pilares) colocadas en su " +
                    "sitio. Si la familia no tiene un tipo con las medidas del CAD, DUPLICA el tipo más parecido " +
                    "y le pone esas medidas. Acepta un 'mapa' para corregir el papel de una capa o forzar qué " +
                    "familia va en cada capa.",
                InputSchema = Schema(
                    Prop("id",        "integer", "Id del CAD (ImportInstance). Si se omite, el único que haya."),
                    Prop("path",      "string",  "Ruta de un .dwg que todavía NO está en el modelo: se mete solo (centrado) y se modela sobre él."),
                    Prop("colocar",   "string",  "Si se usa 'path': centro (por defecto) | origen."),
                    Prop("levelName", "string",  "Nivel donde se modela (por defecto el más bajo)."),
                    Prop("levelId",   "integer", "Id del nivel (prioritario sobre levelName)."),
                    Prop("altura",    "number",  "Altura de los muros en metros (por defecto 2.60)."),
                    Prop("modo",      "string",  "auto (por defecto) | contorno | eje."),
                    Prop("maxEspesor","number",  "Espesor máximo de muro en metros (por defecto 0.60)."),
                    Prop("crearHabitaciones", "boolean", "Crear habitaciones en los recintos cerrados (por defecto true)."),
                    Prop("crearSuelos",       "boolean", "Crear un suelo por habitación (por defecto true)."),
                    Prop("duplicarTipos",     "boolean", "Familias (puertas/ventanas/pilares): si falta el tipo con las medidas del CAD, duplicarlo (por defecto true)."),
                    Prop("duplicarTiposMuro", "boolean", "Crear tipos de muro nuevos si ninguno mide lo del CAD (por defecto FALSE: se usa el más parecido de los que ya hay y se avisa)."),
                    Prop("traducirEspesor",   "boolean", "false por defecto: el muro se hace con el espesor DIBUJADO, para que sus caras caigan sobre las líneas del CAD. Con true se pasa al espesor de ladrillo (25→23 cabeza, 15→13 soga, 10→9 canto)."),
                    Prop("floorTypeName",     "string",  "Tipo de suelo a usar (opcional)."),
                    new JProperty("mapa", new JObject {
                        ["type"] = "object",
                        ["description"] = "Correcciones por capa: { \"NOMBRE DE CAPA\": { \"rol\": \"muro|division|puerta|ventana|pilar|ignorar\", \"familia\": \"nombre de familia o tipo a usar\" } }. Lo que no se indique se decide solo."
                    })
                ),
                Run = (app, a) => CadModelar(app, a)
            });

            return tools;
        }

        // ------------------------------------------------------------
        // cad_subir — meter el .dwg en el modelo desde su ruta
        // ------------------------------------------------------------
        private static object CadSubir(UIApplication app, JObject a)
        {
            // Doc throws when no document is open, and RequireProject throws on a family document,
            // so the tool fails before any argument is read.
            Document doc = Doc(app);
            RequireProject(doc);

            // Checks run in this order: missing path, file not on disk, wrong extension. Each one
            // throws instead of returning a warning object, unlike the CAD lookup used by the
            // other two tools.
            string path = StrArg(a, "path");
            if (String.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Falta 'path': la ruta del .dwg.");
            if (!System.IO.File.Exists(path))
                throw new System.IO.FileNotFoundException("No encuentro el archivo: " + path);
            if (!path.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Solo .dwg (los .dxf no los mete esta herramienta).");

            string comoEntro;
            // MeterCad commits its own transaction, so the instance is already in the model when
            // Leer reads its geometry below.
            ImportInstance imp = MeterCad(doc, app, path, a, out comoEntro);

            // The full reading runs here only to list the layers that received a role; layers
            // resolved to "ignorar" are dropped from the answer. The role lookup cannot miss,
            // because Leer assigns a role to every layer key.
            var lectura = Leer(doc, imp, a);
            return new {
                ok = true,
                archivo = System.IO.Path.GetFileName(path),
                cadId = imp.Id.Value,
                entrada = comoEntro,
                capas = lectura.Capas
                    .Select(c => new { capa = c.Key, rol = lectura.Roles[c.Key] })
                    .Where(x => x.rol != "ignorar").ToList(),
                siguiente = "cad_analizar con este cadId para ver el plan completo."
            };
        }

        /// <summary>Mete el DWG en la vista activa de planta, centrado o en el origen.</summary>
        private static ImportInstance MeterCad(Document doc, UIApplication app, string path,
                                               JObject a, out string comoEntro)
        {
            // Placement is centred unless "colocar" equals "origen" ignoring case, so a missing or
            // different value also centres. "vincular" defaults to true, giving a link rather than
            // an import.
            bool centro  = !String.Equals(StrArg(a, "colocar"), "origen", StringComparison.OrdinalIgnoreCase);
            bool vincular = BoolArg(a, "vincular", true);
            Level level  = ResolveLevel(doc, a);

            // Si se pidió un nivel, la planta activa sirve solo si es de ese nivel.
            bool pedido = LongArg(a, "levelId", long.MinValue) != long.MinValue || !String.IsNullOrWhiteSpace(StrArg(a, "levelName"));
            // The active view is reused only when it is a plan view and, if the caller named a
            // level by id or name, when that plan belongs to the resolved level. With no level
            // requested, any active plan is accepted. Otherwise the first non-template plan of the
            // resolved level is used.
            ViewPlan vista = (app.ActiveUIDocument?.ActiveView is ViewPlan activa && (!pedido || activa.GenLevel?.Id == level.Id) ? activa : null)
                          ?? VistaDePlanta(doc, level);
            if (vista == null)
                throw new InvalidOperationException(
                    "No hay ninguna vista de planta donde meter el CAD. Crea una (create_floor_plan) y repite.");

            // The DWG is brought in for all views, oriented to the chosen plan, with colours
            // inverted and default unit handling. AutoCorrectAlmostVHLines is off, so nearly
            // orthogonal lines keep their drawn angles when SacarEjes tests them for parallelism.
            var op = new DWGImportOptions {
                Placement         = centro ? ImportPlacement.Centered : ImportPlacement.Origin,
                ColorMode         = ImportColorMode.Inverted,
                Unit              = ImportUnit.Default,
                ThisViewOnly      = false,
                OrientToView      = true,
                AutoCorrectAlmostVHLines = false
            };

            ElementId idCad = ElementId.InvalidElementId;
            using (Transaction t = new Transaction(doc, "MCP: meter CAD"))
            {
                t.Start();
                // Link and Import both report the new element through idCad. A false result or an
                // invalid id rolls the transaction back and throws, so no half-placed CAD is left
                // behind.
                bool ok = vincular
                    ? doc.Link(path, op, vista, out idCad)
                    : doc.Import(path, op, vista, out idCad);
                if (!ok || idCad == ElementId.InvalidElementId)
                {
                    t.RollBack();
                    throw new InvalidOperationException(
                        "Revit no aceptó el DWG (¿está abierto en AutoCAD o dañado?).");
                }
                t.Commit();
            }

            // Summary text such as "vinculado · centrado · vista 'Nivel 1'". cad_subir returns it
            // as 'entrada', and cad_modelar discards it.
            comoEntro = $"{(vincular ? "vinculado" : "importado")} · {(centro ? "centrado" : "en el origen")} " +
                        $"· vista '{vista.Name}'";
            // The new element must be an ImportInstance; anything else throws, even though the
            // transaction has already committed.
            return doc.GetElement(idCad) as ImportInstance
                ?? throw new InvalidOperationException("El CAD entró pero Revit no devolvió su instancia.");
        }

        // ------------------------------------------------------------
        // cad_analizar — lectura y plan, sin tocar el modelo
        // ------------------------------------------------------------
        private static object CadAnalizar(UIApplication app, JObject a)
        {
            Document doc = Doc(app);
            RequireProject(doc);

            // ResolverCad returns null together with a ready-made result object (unknown id, no
            // CAD, or several CADs listed). That object becomes the tool answer instead of an
            // exception.
            ImportInstance imp = ResolverCad(doc, a, out object aviso);
            if (imp == null) return aviso;

            var lectura = Leer(doc, imp, a);

            // OrderBy on a boolean puts false first. Layers with a recognised role are therefore
            // listed before ignored ones, and each group is sorted by name.
            var capas = lectura.Capas
                .Select(c => new { capa = c.Key, prims = c.Value.Count, rol = lectura.Roles[c.Key] })
                .OrderBy(x => x.rol == "ignorar")
                .ThenBy(x => x.capa)
                .ToList();

            // For each axis this reports its length in metres, its drawn and real thickness in
            // centimetres, and the first basic wall type within 3 mm of the real thickness.
            // Example: faces 0.4921 ft apart report 15.0 drawn and, without translation, 15.0
            // real.
            var muros = lectura.Ejes.Select(e => new {
                largo_m    = R(e.Largo * FT_TO_M, 3),
                dibujo_cm  = R(e.EspesorDibujo * FT_TO_M * 100.0, 1),
                real_cm    = R(e.EspesorReal * FT_TO_M * 100.0, 1),
                aparejo    = e.Aparejo,
                tipoEnModelo = BuscarTipoMuro(doc, e.EspesorReal)?.Name ?? "(hay que duplicarlo)"
            }).ToList();

            // Uses the same SugerirFamilia as cad_modelar, so the suggestion is the symbol
            // cad_modelar starts from before AsegurarTipo adjusts the type.
            var bloques = lectura.Bloques.Select(b => new {
                capa    = b.Capa,
                rol     = b.Rol,
                ancho_m = R(b.Ancho * FT_TO_M, 3),
                alto_m  = R(b.Alto * FT_TO_M, 3),
                centro  = Punto(b.Centro),
                familiaSugerida = (SugerirFamilia(doc, b) is FamilySymbol sug ? SymbolExt.Nombre(sug) : null)
                    ?? "(ninguna cargada de esa categoría)"
            }).ToList();

            // The room estimate counts one extra room per division line, so two division lines
            // give 3. Floor types are listed with their compound-structure thickness, which is 0
            // when a type has none.
            return new {
                ok = true,
                cad = imp.Category?.Name ?? "CAD",
                cadId = imp.Id.Value,
                capas,
                muros = new { total = muros.Count, lista = muros },
                bloques,
                divisiones = new {
                    lineas_divisorias = lectura.Divisiones.Count,
                    habitaciones_estimadas = lectura.Divisiones.Count + 1,
                    como = lectura.Divisiones.Count > 0
                        ? $"{lectura.Divisiones.Count} línea(s) divisoria(s) parten el recinto: salen {lectura.Divisiones.Count + 1} habitaciones."
                        : "sin líneas divisorias: una habitación por recinto cerrado."
                },
                suelos = new {
                    preguntar = true,
                    pregunta  = "¿Con qué tipo de suelo los creo? (contrapiso, falso piso, acabado…)",
                    tiposDisponibles = new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                        .Cast<FloorType>().Where(f => f.IsValidObject)
                        .Select(f => new { tipo = f.Name, espesor_cm = R(EspesorSuelo(f) * FT_TO_M * 100.0, 1) })
                        .OrderBy(x => x.tipo).ToList()
                },
                siguiente = "cad_modelar para ejecutarlo, pasándole 'floorTypeName' (necesita 'Permitir escritura' en la ventana del servidor)."
            };
        }

        // ------------------------------------------------------------
        // cad_modelar — crea los elementos
        // ------------------------------------------------------------
        private static object CadModelar(UIApplication app, JObject a)
        {
            Document doc = Doc(app);
            RequireProject(doc);

            // Si me pasan una ruta que no está en el modelo, la meto primero.
            string path = StrArg(a, "path");
            ImportInstance imp;
            // With a path, the DWG is placed first in its own committed transaction, centred
            // unless 'colocar' says otherwise. Without one, the existing CAD is resolved, and any
            // warning object is returned as the answer.
            if (!String.IsNullOrWhiteSpace(path))
            {
                if (!System.IO.File.Exists(path))
                    throw new System.IO.FileNotFoundException("No encuentro el archivo: " + path);
                imp = MeterCad(doc, app, path, a, out _);
            }
            else
            {
                imp = ResolverCad(doc, a, out object aviso);
                if (imp == null) return aviso;
            }

            // Reading happens before the modelling transaction starts. Leer only inspects
            // geometry, so it runs outside any transaction.
            var lectura = Leer(doc, imp, a);
            Level level  = ResolveLevel(doc, a);
            // Metres to feet: the default 2.60 m becomes 8.530 ft. Walls, separation lines, rooms,
            // floors and hosted families all use the same resolved level.
            double altura = DblArg(a, "altura", 2.60) * M_TO_FT;
            bool crearHabitaciones = BoolArg(a, "crearHabitaciones", true);
            bool crearSuelos       = BoolArg(a, "crearSuelos", true);
            bool duplicar          = BoolArg(a, "duplicarTipos", true);
            bool duplicarMuros     = BoolArg(a, "duplicarTiposMuro", false);

            var creados = new List<Wall>();
            var detalles = new List<object>();
            var avisos   = new List<string>();
            int divisiones = 0, habitaciones = 0, suelos = 0;

            // All steps share one transaction. Each wall, floor and block, and the division and
            // room steps, catch their own exceptions into avisos, so the transaction still commits
            // with whatever succeeded.
            using (Transaction t = new Transaction(doc, "MCP: modelar desde CAD"))
            {
                t.Start();

                // — Muros: por su EJE —
                foreach (var eje in lectura.Ejes)
                {
                    try
                    {
                        // The wall type is chosen in order: a basic type within 3 mm of the real
                        // thickness, then a duplicated type if duplicarTiposMuro is true, then the
                        // closest existing basic type. The axis is skipped only when the project
                        // has no basic wall types at all.
                        WallType tipo = BuscarTipoMuro(doc, eje.EspesorReal);
                        if (tipo == null && duplicarMuros)
                            tipo = DuplicarTipoMuro(doc, eje);
                        if (tipo == null)
                            tipo = TipoMuroMasCercano(doc, eje.EspesorReal);

                        if (tipo == null)
                        {
                            avisos.Add("el proyecto no tiene tipos de muro básicos");
                            continue;
                        }
                        // Warns when the chosen type is more than 1 cm off. Example: a 12 cm axis
                        // built with a 15 cm type differs by 3 cm and is reported, since the wall
                        // faces will not sit on the drawn lines.
                        if (Math.Abs(tipo.Width - eje.EspesorReal) * FT_TO_M * 100.0 > 1.0)
                            avisos.Add($"el muro de {R(eje.EspesorReal * FT_TO_M * 100.0, 1)} cm del CAD se hizo con " +
                                       $"'{tipo.Name}' ({R(tipo.Width * FT_TO_M * 100.0, 1)} cm): las caras no caerán justo sobre la línea");

                        // The axis is the wall's location line, with base offset 0, not flipped
                        // and not structural. Joins at both ends are then disallowed, and a
                        // failure there is swallowed.
                        var w = Wall.Create(doc, eje.Curva, tipo.Id, level.Id, altura, 0.0, false, false);
                        // No se unen esquinas: los muros quedan separados.
                        try { WallUtils.DisallowWallJoinAtEnd(w, 0); WallUtils.DisallowWallJoinAtEnd(w, 1); }
                        catch { /* no es error */ }
                        // Walls kept in this list are the only candidates MuroMasCerca later
                        // considers as hosts for doors and windows.
                        creados.Add(w);
                    }
                    catch (Exception ex) { avisos.Add("muro: " + Corto(ex)); }
                }
                // Regenerating lets the new walls bound rooms before separation lines and rooms
                // are created.
                doc.Regenerate();

                // — Líneas separadoras: parten los recintos en varias habitaciones —
                if (lectura.Divisiones.Count > 0)
                {
                    // La planta del nivel de los muros: la activa si es de ese nivel.
                    ViewPlan vista = (app.ActiveUIDocument?.ActiveView is ViewPlan activa && activa.GenLevel?.Id == level.Id ? activa : null)
                                  ?? VistaDePlanta(doc, level);
                    // Room separation lines need a plan view. Here the active plan is taken only
                    // if it belongs to the modelling level, otherwise the first plan of that
                    // level. With none, the step is skipped with a warning.
                    if (vista == null)
                        avisos.Add("no hay vista de planta para las líneas divisorias");
                    else
                    {
                        try
                        {
                            // Trabajan sobre el PLANO del nivel: se aplanan a su cota.
                            Plane pl = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, level.Elevation));
                            // The sketch plane sits at the level elevation, and PlanoZ moves each
                            // division curve to that height so every curve lies in the plane.
                            SketchPlane skp = SketchPlane.Create(doc, pl);
                            var arr = new CurveArray();
                            foreach (var c in lectura.Divisiones) arr.Append(PlanoZ(c, level.Elevation));
                            doc.Create.NewRoomBoundaryLines(skp, arr, vista);
                            // Counts the curves sent, not the elements Revit returns.
                            divisiones = arr.Size;
                        }
                        catch (Exception ex) { avisos.Add("líneas divisorias: " + Corto(ex)); }
                    }
                    // Regenerating lets the new separation lines split circuits before NewRooms2
                    // looks for them.
                    doc.Regenerate();
                }

                // — Habitaciones: una por recinto cerrado (ya partidos) —
                var salas = new List<Room>();
                if (crearHabitaciones)
                {
                    try
                    {
                        // NewRooms2 places a room in each empty closed circuit on the level. The
                        // returned ids are resolved back to Room elements so the floor step can
                        // read their boundaries.
                        var ids = doc.Create.NewRooms2(level);
                        foreach (ElementId id in ids)
                            if (doc.GetElement(id) is Room r) salas.Add(r);
                        habitaciones = salas.Count;
                    }
                    catch (Exception ex) { avisos.Add("habitaciones: " + Corto(ex)); }
                    doc.Regenerate();
                }

                // — Suelos: el contorno de cada habitación, con el tipo que haya elegido —
                if (crearSuelos && salas.Count > 0)
                {
                    // Floors need an explicit type. With no floorTypeName, or with a name that
                    // ResolveType matches neither exactly nor as a substring, no floor is created
                    // and a warning says why.
                    string tipoSuelo = StrArg(a, "floorTypeName");
                    FloorType f = String.IsNullOrWhiteSpace(tipoSuelo) ? null : ResolveType<FloorType>(doc, tipoSuelo);
                    if (string.IsNullOrWhiteSpace(tipoSuelo))
                        avisos.Add("suelos SIN crear: dime el tipo en 'floorTypeName' (los tienes en cad_analizar → suelos.tiposDisponibles)");
                    else if (f == null)
                        avisos.Add("suelos SIN crear: no existe el tipo de suelo '" + tipoSuelo + "'");
                    else
                    {
                        foreach (Room r in salas)
                        {
                            try
                            {
                                // A room without a usable outer boundary yields null and is
                                // skipped without a warning.
                                CurveLoop loop = ContornoDeHabitacion(r);
                                if (loop == null) continue;
                                // One floor per room, built from the room's outer loop only, on
                                // the modelling level.
                                Floor.Create(doc, new List<CurveLoop> { loop }, f.Id, level.Id);
                                suelos++;
                            }
                            catch (Exception ex) { avisos.Add("suelo: " + Corto(ex)); }
                        }
                    }
                }

                // — Familias: cada bloque a su sitio, con su tipo —
                foreach (var bloque in lectura.Bloques)
                {
                    try
                    {
                        // Blocks run last so doors and windows can be hosted by the walls created
                        // above. A null result means no family of that category is loaded, and
                        // nothing is reported for that block.
                        var colocado = ColocarBloque(doc, bloque, creados, level, altura, duplicar);
                        if (colocado != null) detalles.Add(colocado);
                    }
                    catch (Exception ex) { avisos.Add(bloque.Rol + " en '" + bloque.Capa + "': " + Corto(ex)); }
                }

                t.Commit();
            }

            // 'separadoras' holds divisions + 1, the expected room count, and 'bien' is true when
            // the created rooms equal it: 2 division lines and 3 rooms give true. 'avisos' is null
            // when empty.
            return new {
                ok = true,
                muros = creados.Count,
                divisiones,
                habitaciones = new { creadas = habitaciones, separadoras = lectura.Divisiones.Count + 1,
                                     bien = habitaciones == lectura.Divisiones.Count + 1 },
                suelos,
                familias = detalles,
                avisos = avisos.Count == 0 ? null : avisos
            };
        }

        // ------------------------------------------------------------
        // Lectura del CAD: capas → ejes de muro, divisorias, bloques
        // ------------------------------------------------------------
        private sealed class Lectura
        {
            // El análisis se hace de una vez y luego se filtra por rol.
            public Dictionary<string, List<Curve>> Capas = new Dictionary<string, List<Curve>>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Roles uses the same case-insensitive comparer as Capas. Leer fills a role for every
            /// layer key, so lookups with keys taken from Capas always succeed.
            /// </summary>
            public Dictionary<string, string> Roles      = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Ejes, Divisiones and Bloques are filled only from layers whose role is muro,
            /// division, or puerta/ventana/pilar respectively.
            /// </summary>
            public List<EjeMuro> Ejes = new List<EjeMuro>();
            public List<Curve> Divisiones = new List<Curve>();
            public List<Bloque> Bloques = new List<Bloque>();
        }

        /// <summary>
        /// Curva is the wall centreline in plan at Z = 0. EspesorReal equals EspesorDibujo unless
        /// traducirEspesor is true and the drawn thickness falls in a brick bond range. Largo is in
        /// feet.
        /// </summary>
        private sealed class EjeMuro
        {
            public Line Curva;
            public double EspesorDibujo; // ancho entre las dos caras, en ft
            public double EspesorReal;   // equivalente de ladrillo, en ft
            public string Aparejo;
            public double Largo => Curva.Length;
        }

        /// <summary>
        /// Centro is the middle of an axis-aligned box at Z = 0, and Dir is the X or Y axis,
        /// whichever the box is longer along. Bisagra and Hoja stay null when the group has no arc.
        /// </summary>
        private sealed class Bloque
        {
            public string Capa;
            public string Rol;
            public XYZ Centro;
            public XYZ Dir;      // a lo largo del bloque (en planta)
            public double Ancho; // en su dirección principal
            public double Alto;
            public XYZ Bisagra;  // centro del arco de la hoja
            public XYZ Hoja;     // extremo del arco: qué lado cierra
        }

        /// <summary>
        /// Reads maxEspesor in metres (default 0.60 m, about 1.97 ft), modo and traducirEspesor
        /// once. It then collects layer curves, gives every layer its role, and feeds each layer to
        /// walls, divisions or blocks according to that role.
        /// </summary>
        private static Lectura Leer(Document doc, ImportInstance imp, JObject a)
        {
            var lectura = new Lectura();
            double maxEsp = DblArg(a, "maxEspesor", 0.60) * M_TO_FT;
            // "eje" takes each line as an axis. "auto" pairs faces and falls back to single lines
            // when no pair is found. Any other value, "contorno" included, pairs faces with no
            // fallback.
            string modo   = (StrArg(a, "modo") ?? "auto").ToLowerInvariant();
            bool traducir = BoolArg(a, "traducirEspesor", false);

            lectura.Capas = LeerPorCapa(doc, imp);
            foreach (string capa in lectura.Capas.Keys)
                lectura.Roles[capa] = RolDeCapa(capa);

            foreach (var par in lectura.Capas)
            {
                string rol = lectura.Roles[par.Key];
                var curvas = par.Value;

                if (rol == "muro")
                {
                    // Only straight lines take part in wall detection; arcs on a wall layer are
                    // dropped.
                    var lineas = curvas.OfType<Line>().ToList();
                    lectura.Ejes.AddRange(modo == "eje"
                        ? lineas.Select(l => EjeDirecto(l, traducir))
                        : SacarEjes(lineas, maxEsp, modo == "auto", traducir));
                }
                else if (rol == "division")
                {
                    // Division curves are kept as read, arcs included; PlanoZ later moves them to
                    // the level height.
                    lectura.Divisiones.AddRange(curvas);
                }
                else if (rol == "puerta" || rol == "ventana" || rol == "pilar")
                {
                    // Un bloque dibujado son muchas líneas sueltas: se agrupan cuando
                    // se tocan entre sí, y a cada grupo se le saca su "caja".
                    foreach (var grupo in Agrupar(curvas))
                        lectura.Bloques.Add(Encajar(grupo, par.Key, rol));
                }
            }
            return lectura;
        }

        /// <summary>Rol de una capa por su nombre, en español.</summary>
        private static string RolDeCapa(string capa)
        {
            // Accents are stripped and the name is lowercased, then keywords are tested in a fixed
            // order and the first hit wins. "Muro divisorio" becomes division, since division is
            // tested first. "MAMPARA" becomes puerta, because "mampar" matches before the ventana
            // keywords are tried.
            string n = SinTildes(capa).ToLowerInvariant();
            if (Tiene(n, "divis", "separa", "room separa", "habitacion")) return "division";
            if (Tiene(n, "muro", "wall", "pared", "tabique", "albanil"))   return "muro";
            if (Tiene(n, "puerta", "door", "mampar"))                      return "puerta";
            if (Tiene(n, "ventana", "window", "vano", "mampara"))          return "ventana";
            if (Tiene(n, "pilar", "column", "columna", "placa"))           return "pilar";
            return "ignorar";
        }

        /// <summary>
        /// Plain ordinal substring test; the caller passes text that is already lowercased and free
        /// of accents.
        /// </summary>
        private static bool Tiene(string s, params string[] claves)
            => claves.Any(k => s.IndexOf(k, StringComparison.Ordinal) >= 0);

        // ------------------------------------------------------------
        // Muros: emparejar las dos caras de un tabique y sacar su eje
        // ------------------------------------------------------------
        private static List<EjeMuro> SacarEjes(List<Line> lineas, double maxEsp, bool auto, bool traducir)
        {
            // Greedy pairing: each unused line takes the nearest unused parallel line whose gap is
            // between 0.01 ft and maxEsp and whose shared stretch is at least MIN_SOLAPE_FT.
            // Example: lines at y = 0 (x 0..10) and y = 0.4921 (x 0..8) have a 15 cm gap and an 8
            // ft overlap, giving an axis at y ≈ 0.246 from x 0 to 8. Lines with no partner give no
            // axis. The nested scan is quadratic in the number of lines.
            var ejes = new List<EjeMuro>();
            var usada = new bool[lineas.Count];

            for (int i = 0; i < lineas.Count; i++)
            {
                if (usada[i]) continue;
                var a = lineas[i];
                XYZ dir = a.Direction.Normalize();

                int mejor = -1;
                double espMejor = double.MaxValue;
                for (int j = 0; j < lineas.Count; j++)
                {
                    if (j == i || usada[j]) continue;
                    var b = lineas[j];
                    XYZ dirB = b.Direction.Normalize();

                    // Antiparallel faces pass too, since the sine is also near zero at 180
                    // degrees.
                    if (dir.CrossProduct(dirB).GetLength() > TOL_PARALELO) continue; // no paralelas

                    double esp = DistanciaEntreParalelas(a, b, dir);
                    if (esp < 0.01 || esp > maxEsp) continue;                       // no hay espesor posible
                    if (SolapeProyectado(a, b, dir) < MIN_SOLAPE_FT) continue;       // no se solapan: no es un muro

                    // The thinnest valid gap wins, so a face with both an inner partner and a
                    // farther outer one pairs with the inner one.
                    if (esp < espMejor) { espMejor = esp; mejor = j; }
                }

                if (mejor >= 0)
                {
                    // Both lines are marked used before the centreline is built, so if
                    // MedianaEntre returns null neither line is tried again with another partner.
                    usada[i] = usada[mejor] = true;
                    var eje = MedianaEntre(a, lineas[mejor], dir);
                    if (eje == null) continue;

                    var (real, aparejo) = EspesorReal(espMejor, traducir);
                    ejes.Add(new EjeMuro {
                        Curva = eje,
                        EspesorDibujo = espMejor,
                        EspesorReal = real,
                        Aparejo = aparejo
                    });
                }
            }

            // Si no salió ningún par, en modo auto cada línea de la capa se usa tal cual.
            if (ejes.Count == 0 && auto)
                ejes.AddRange(lineas.Select(l => EjeDirecto(l, traducir)));

            // Y se funden los ejes que son el mismo muro partido por la mitad.
            return FundirColineales(ejes);
        }

        private static EjeMuro EjeDirecto(Line l, bool traducir)
        {
            // Uses the 15 cm default, which EspesorReal classes as soga; it becomes 13 cm when
            // translation is on.
            var (real, aparejo) = EspesorReal(ESPESOR_DEFECTO_FT, traducir);
            return new EjeMuro { Curva = l, EspesorDibujo = ESPESOR_DEFECTO_FT, EspesorReal = real, Aparejo = aparejo };
        }

        // Espesor dibujado → aparejo y, si se pide, espesor de ladrillo (cabeza/soga/canto).
        private static (double ft, string aparejo) EspesorReal(double dibujoFt, bool traducir)
        {
            // Classifies by drawn centimetres: 22–28 is cabeza, 12–18 soga, 7.5–12.5 canto, tested
            // in that order, so 12 cm counts as soga rather than canto. Example: 0.82 ft is 24.99
            // cm, so cabeza; with traducir it returns 23 cm, about 0.755 ft. A 20 cm wall matches
            // none and keeps its drawn value.
            double cm = dibujoFt * FT_TO_M * 100.0;
            string aparejo = Math.Abs(cm - 25.0) <= 3.0 ? "cabeza"
                           : Math.Abs(cm - 15.0) <= 3.0 ? "soga"
                           : Math.Abs(cm - 10.0) <= 2.5 ? "canto" : "(sin aparejo típico)";
            if (!traducir) return (dibujoFt, aparejo);
            // Con la medida de cuerpo: 25→23, 15→13, 10→9.
            switch (aparejo)
            {
                case "cabeza": return (23.0 / 100.0 / FT_TO_M, aparejo);
                case "soga":   return (13.0 / 100.0 / FT_TO_M, aparejo);
                case "canto":  return (9.0 / 100.0 / FT_TO_M, aparejo);
                default:       return (dibujoFt, aparejo);
            }
        }

        /// <summary>Separación entre dos rectas paralelas (medida en planta).</summary>
        private static double DistanciaEntreParalelas(Line a, Line b, XYZ dir)
        {
            // Takes the vector between the two start points, removes its component along dir and
            // measures what is left in plan. Example: starts at (0,0) and (3,0.5) with dir along X
            // leave (0,0.5), a gap of 0.5 ft.
            XYZ ap = a.GetEndPoint(0), bp = b.GetEndPoint(0);
            XYZ d = bp - ap;
            XYZ perp = d - dir.Multiply(d.DotProduct(dir));
            return new XYZ(perp.X, perp.Y, 0).GetLength();
        }

        /// <summary>Cuánto se tapan dos líneas paralelas, proyectadas sobre su dirección.</summary>
        private static double SolapeProyectado(Line a, Line b, XYZ dir)
        {
            // Projects both lines onto dir as intervals and returns the length of their
            // intersection, 0 when they are disjoint. Example: a spans 0..10 and b spans 8..12, so
            // the overlap is 2.
            double a0 = a.GetEndPoint(0).DotProduct(dir), a1 = a.GetEndPoint(1).DotProduct(dir);
            double b0 = b.GetEndPoint(0).DotProduct(dir), b1 = b.GetEndPoint(1).DotProduct(dir);
            double lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
            double hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
            return Math.Max(0, hi - lo);
        }

        /// <summary>La recta a medio camino entre las dos caras: ahí va el eje del muro.</summary>
        private static Line MedianaEntre(Line a, Line b, XYZ dir)
        {
            // Recomputes the overlap interval of SolapeProyectado, projects its two ends onto each
            // face and takes the midpoints, so the axis covers only the shared stretch. Both ends
            // are flattened to Z = 0.
            double a0 = a.GetEndPoint(0).DotProduct(dir), a1 = a.GetEndPoint(1).DotProduct(dir);
            double b0 = b.GetEndPoint(0).DotProduct(dir), b1 = b.GetEndPoint(1).DotProduct(dir);
            double lo = Math.Max(Math.Min(a0, a1), Math.Min(b0, b1));
            double hi = Math.Min(Math.Max(a0, a1), Math.Max(b0, b1));
            if (hi - lo < MIN_SOLAPE_FT) return null;

            // El punto de cada cara en cada extremo del solape, y el punto medio entre ambas.
            XYZ p0 = ProyectarEn(a, dir, lo), p1 = ProyectarEn(b, dir, lo);
            XYZ q0 = ProyectarEn(a, dir, hi), q1 = ProyectarEn(b, dir, hi);
            XYZ i0 = Medio(p0, p1), i1 = Medio(q0, q1);
            // Rejects an axis shorter than 0.01 ft before Line.CreateBound is asked to build it.
            if (i0.DistanceTo(i1) < 0.01) return null;
            return Line.CreateBound(Plano(i0), Plano(i1));
        }

        private static XYZ ProyectarEn(Line l, XYZ dir, double t)
        {
            // Returns the point on l's unbounded line whose coordinate along dir equals t.
            // Example: l starting at (2,5) with dir along X and t = 7 gives (7,5), even if l ends
            // before x = 7.
            XYZ p = l.GetEndPoint(0);
            double cota = p.DotProduct(dir);
            return p + dir.Multiply(t - cota);
        }

        /// <summary>
        /// Midpoint in plan; Z is dropped, as in Plano.
        /// </summary>
        private static XYZ Medio(XYZ a, XYZ b) => new XYZ((a.X + b.X) / 2, (a.Y + b.Y) / 2, 0);

        private static XYZ Plano(XYZ p) => new XYZ(p.X, p.Y, 0);

        /// <summary>
        /// Dos ejes que son el MISMO muro partido en dos se funden en uno.
        /// Solo se funden si tienen el mismo espesor, van sobre la misma recta
        /// y se solapan o se tocan por un extremo.
        /// </summary>
        private static List<EjeMuro> FundirColineales(List<EjeMuro> ejes)
        {
            // Work list: takes the first axis, absorbs any compatible axis from the rest, and
            // rescans from the start after each merge because the grown axis may now reach others.
            // Compatible means real thicknesses within 0.01 ft, parallel, lateral distance at most
            // 0.02 ft, and either overlapping or with endpoints within 0.05 ft. The surviving axis
            // keeps the first one's thickness and bond.
            var fuera = new List<EjeMuro>();
            var dentro = new List<EjeMuro>(ejes);
            while (dentro.Count > 0)
            {
                var cur = dentro[0];
                dentro.RemoveAt(0);
                bool fundido = true;
                while (fundido)
                {
                    fundido = false;
                    for (int i = 0; i < dentro.Count; i++)
                    {
                        var otro = dentro[i];
                        if (Math.Abs(cur.EspesorReal - otro.EspesorReal) > 0.01) continue;

                        XYZ d = cur.Curva.Direction.Normalize();
                        XYZ d2 = otro.Curva.Direction.Normalize();
                        if (d.CrossProduct(d2).GetLength() > TOL_PARALELO) continue;        // no es el mismo eje
                        if (DistanciaEntreParalelas(cur.Curva, otro.Curva, d) > TOL_PARALELO) continue; // está lejos: es otro muro

                        XYZ[] ps = { cur.Curva.GetEndPoint(0), cur.Curva.GetEndPoint(1),
                                     otro.Curva.GetEndPoint(0), otro.Curva.GetEndPoint(1) };
                        // The merged extent runs from the lowest to the highest projection of all
                        // four endpoints. Example: axes 0..5 and 5.03..9 on one line are 0.03 ft
                        // apart and merge into 0..9.
                        double t0 = ps.Min(p => p.DotProduct(d));
                        double t1 = ps.Max(p => p.DotProduct(d));
                        if (SolapeProyectado(cur.Curva, otro.Curva, d) <= 0 &&
                            Math.Min(Math.Min(cur.Curva.GetEndPoint(0).DistanceTo(otro.Curva.GetEndPoint(0)),
                                              cur.Curva.GetEndPoint(0).DistanceTo(otro.Curva.GetEndPoint(1))),
                                     Math.Min(cur.Curva.GetEndPoint(1).DistanceTo(otro.Curva.GetEndPoint(0)),
                                              cur.Curva.GetEndPoint(1).DistanceTo(otro.Curva.GetEndPoint(1)))) > 0.05) continue; // ni se solapan ni se tocan: son dos muros

                        // Both new ends are projected onto cur's own line, so the merged axis
                        // stays where the first axis was.
                        XYZ nuevo0 = ProyectarEn(cur.Curva, d, t0);
                        XYZ nuevo1 = ProyectarEn(cur.Curva, d, t1);
                        cur.Curva = Line.CreateBound(Plano(nuevo0), Plano(nuevo1));
                        dentro.RemoveAt(i);
                        fundido = true;
                        break;
                    }
                }
                fuera.Add(cur);
            }
            return fuera;
        }

        // ------------------------------------------------------------
        // Bloques: agrupar por contacto y sacar la "caja" de cada uno
        // ------------------------------------------------------------
        private static List<List<Curve>> Agrupar(List<Curve> curvas)
        {
            // Flood fill: a group starts with the first free curve and keeps absorbing any free
            // curve with an endpoint within 25 cm of a member's endpoint, until a pass adds
            // nothing. Contact is therefore transitive. Iterating downward keeps RemoveAt from
            // skipping entries.
            var grupos = new List<List<Curve>>();
            var libres = new List<Curve>(curvas);
            while (libres.Count > 0)
            {
                var grupo = new List<Curve> { libres[0] };
                libres.RemoveAt(0);
                bool cambio = true;
                while (cambio)
                {
                    cambio = false;
                    for (int i = libres.Count - 1; i >= 0; i--)
                    {
                        if (grupo.Any(c => CercaDe(c, libres[i], 0.8202099737532808))) // 25 cm
                        {
                            grupo.Add(libres[i]);
                            libres.RemoveAt(i);
                            cambio = true;
                        }
                    }
                }
                grupos.Add(grupo);
            }
            return grupos;
        }

        private static bool CercaDe(Curve a, Curve b, double tol)
        {
            // Only the two endpoints of each curve are compared, so an arc that touches another
            // curve at its middle does not link them.
            var pa = new[] { a.GetEndPoint(0), a.GetEndPoint(1) };
            var pb = new[] { b.GetEndPoint(0), b.GetEndPoint(1) };
            return pa.Any(x => pb.Any(y => x.DistanceTo(y) <= tol));
        }

        private static Bloque Encajar(List<Curve> grupo, string capa, string rol)
        {
            // Non-line curves also contribute their parametric midpoint, so an arc's bulge is part
            // of the fallback point set.
            var puntos = new List<XYZ>();
            Arc arco = null;
            foreach (var c in grupo)
            {
                puntos.Add(c.GetEndPoint(0));
                puntos.Add(c.GetEndPoint(1));
                if (!(c is Line))
                {
                    try { puntos.Add(c.Evaluate(0.5, true)); } catch { }
                }
                // Among the group's arcs, the one with the largest radius is taken as the door
                // swing.
                if (c is Arc arcoCur && (arco == null || arcoCur.Radius > arco.Radius))
                    arco = arcoCur; // de todos los arcos, el del barrido de la hoja es el más grande
            }

            // Con arco (barrido de la hoja), la caja se mide solo con el resto de curvas.
            List<XYZ> puntosCaja = arco == null
                ? puntos
                : grupo.Where(c => !(c is Arc)).SelectMany(c => new[] { c.GetEndPoint(0), c.GetEndPoint(1) }).ToList();
            // If leaving out the arcs leaves fewer than two points, the box falls back to all
            // points, bulges included.
            if (puntosCaja.Count < 2) puntosCaja = puntos;

            double minX = puntosCaja.Min(p => p.X), maxX = puntosCaja.Max(p => p.X);
            double minY = puntosCaja.Min(p => p.Y), maxY = puntosCaja.Max(p => p.Y);
            double w = maxX - minX, h = maxY - minY;
            // The box is always axis-aligned, so a block drawn at an angle is measured by its X
            // and Y extents. Example: w = 3 and h = 0.5 give Dir along X, Ancho 3 and Alto 0.5;
            // equal sides choose X.
            XYZ dir = w >= h ? XYZ.BasisX : XYZ.BasisY;

            // The swing end Hoja is the arc endpoint farther from the box; on a tie, endpoint 1 is
            // taken.
            return new Bloque {
                Capa = capa,
                Rol = rol,
                Centro = new XYZ((minX + maxX) / 2, (minY + maxY) / 2, 0),
                Dir = dir,
                Ancho = Math.Max(w, h),
                Alto = Math.Min(w, h),
                Bisagra = arco == null ? null : Plano(arco.Center),
                // La hoja es el extremo del arco más alejado de la caja.
                Hoja = arco == null ? null
                    : Plano(arco.GetEndPoint(0).DistanceTo(arco.Center) > 0 &&
                       DistanciaALaCaja(arco.GetEndPoint(0), minX, maxX, minY, maxY)
                         > DistanciaALaCaja(arco.GetEndPoint(1), minX, maxX, minY, maxY)
                        ? arco.GetEndPoint(0) : arco.GetEndPoint(1))
            };
        }

        /// <summary>Lo lejos que está un punto de la caja de la puerta (0 si cae dentro).</summary>
        private static double DistanciaALaCaja(XYZ p, double minX, double maxX, double minY, double maxY)
        {
            // Each axis contributes only its overshoot beyond the box, or zero when inside.
            // Example: box 0..3 by 0..0.5 and point (5,1) give dx 2, dy 0.5, about 2.06.
            double dx = Math.Max(Math.Max(minX - p.X, p.X - maxX), 0);
            double dy = Math.Max(Math.Max(minY - p.Y, p.Y - maxY), 0);
            return Math.Sqrt(dx * dx + dy * dy);
        }

        // ------------------------------------------------------------
        // Colocar las familias y sus tipos
        // ------------------------------------------------------------
        private static object ColocarBloque(Document doc, Bloque b, List<Wall> muros, Level level, double altura, bool duplicar)
        {
            // The family is chosen by width across every loaded symbol of the category. Without
            // any symbol the block is skipped and reported nowhere.
            FamilySymbol sym = SugerirFamilia(doc, b);
            if (sym == null) return null;

            // Las medidas que se dan a Revit son las que vienen del CAD.
            string como;
            // AsegurarTipo may return the same symbol, a sibling type or a new duplicate; 'como'
            // is non-null only for a duplicate.
            sym = AsegurarTipo(doc, sym, b, duplicar, out como);
            // A symbol must be active before instances of it can be placed; the regeneration makes
            // the activation take effect.
            if (!sym.IsActive) { sym.Activate(); doc.Regenerate(); }

            FamilyInstance fi;
            // Pillars stand free: they are placed at the box centre and turned 90 degrees about a
            // vertical axis through it when the box's long side runs along Y, so the type's width
            // follows the drawing.
            if (b.Rol == "pilar")
            {
                // Pilares y placas: en planta, a su sitio.
                fi = doc.Create.NewFamilyInstance(b.Centro, sym, level, StructuralType.NonStructural);
                // La anchura del tipo es el lado largo: si en el CAD va a lo largo de Y, se gira.
                if (b.Dir.IsAlmostEqualTo(XYZ.BasisY))
                    ElementTransformUtils.RotateElement(doc, fi.Id, Line.CreateBound(b.Centro, b.Centro + XYZ.BasisZ), Math.PI / 2);
            }
            else
            {
                // Puertas y ventanas: van DENTRO de un muro.
                Wall host = MuroMasCerca(muros, b.Centro);
                // A door or window with no created wall within 1.5 m gets a warning object. That
                // object goes into the 'familias' list, not into 'avisos'.
                if (host == null)
                    return new { capa = b.Capa, rol = b.Rol, aviso = "sin muro anfitrión cerca" };

                // El punto se apoya a la cota del nivel de trabajo.
                var punto = new XYZ(b.Centro.X, b.Centro.Y, level.Elevation);
                // Hosted placement at the box centre, raised to the level elevation.
                fi = doc.Create.NewFamilyInstance(punto, sym, host, level, StructuralType.NonStructural);

                // Una puerta abre hacia un lado: se orienta según la hoja y la bisagra del CAD.
                if (b.Rol == "puerta") OrientarPuerta(doc, fi, b);
            }

            // Reports the final family and type and the block width in metres.
            return new {
                capa = b.Capa,
                rol = b.Rol,
                familia = sym.FamilyName,
                tipo = sym.Name,
                como,
                ancho_m = R(b.Ancho * FT_TO_M, 3),
                elementId = fi?.Id.Value ?? 0L
            };
        }

        // FacingOrientation (hacia dónde mira) y HandOrientation (lado de la bisagra)
        // se ajustan para que coincidan con el dibujo.
        private static void OrientarPuerta(Document doc, FamilyInstance fi, Bloque b)
        {
            // Needs both hinge and swing points, which exist only when the block had an arc.
            // Regeneration comes first so the facing and hand orientations reflect the placed
            // door.
            if (fi == null || b.Bisagra == null || b.Hoja == null) return;
            doc.Regenerate(); // las orientaciones solo aparecen ya construida la puerta

            XYZ mira = fi.FacingOrientation;
            XYZ mano = fi.HandOrientation;
            if (mira == null || mano == null) return;

            // Si mira al lado contrario al de la hoja, se da la vuelta.
            XYZ haciaHoja = new XYZ(b.Hoja.X - b.Centro.X, b.Hoja.Y - b.Centro.Y, 0);
            // Compares the direction from the box centre to the swing end with the facing vector
            // in plan. Example: centre (0,0), swing end (0,2) and facing (0,-1) give -2, so the
            // door is flipped.
            if (haciaHoja.DotProduct(new XYZ(mira.X, mira.Y, 0)) < 0)
                try { fi.flipFacing(); doc.Regenerate(); } catch { }

            // Si la bisagra cae del lado que marca la mano, la puerta abriría del revés.
            XYZ haciaBisagra = new XYZ(b.Bisagra.X - b.Centro.X, b.Bisagra.Y - b.Centro.Y, 0);
            // A positive dot product means the hinge lies on the HandOrientation side, and the
            // hand is then flipped. Flip failures are ignored, and each flip is followed by a
            // regeneration.
            if (haciaBisagra.DotProduct(new XYZ(mano.X, mano.Y, 0)) > 0)
                try { fi.flipHand(); doc.Regenerate(); } catch { }
        }

        /// <summary>El muro más cercano (o null si ninguno está cerca del punto).</summary>
        private static Wall MuroMasCerca(List<Wall> muros, XYZ p)
        {
            // Measures from the point, lifted to the height of the wall curve's start, to each
            // wall's location curve, and keeps the nearest. An empty list, or no wall within 4.92
            // ft, gives null.
            Wall mejor = null;
            double mejorDist = double.MaxValue;
            foreach (var w in muros)
            {
                var lc = w.Location as LocationCurve;
                if (lc == null) continue;
                double d = lc.Curve.Distance(new XYZ(p.X, p.Y, lc.Curve.GetEndPoint(0).Z));
                if (d < mejorDist) { mejorDist = d; mejor = w; }
            }
            // 1,5 m de tolerancia: mejor no colocar que colar una puerta en un muro lejano.
            return mejorDist <= 4.921259842519684 ? mejor : null;
        }

        /// <summary>
        /// Any role other than puerta or ventana maps to structural columns; only the three block
        /// roles reach this point.
        /// </summary>
        private static BuiltInCategory CategoriaDe(string rol) =>
            rol == "puerta"  ? BuiltInCategory.OST_Doors :
            rol == "ventana" ? BuiltInCategory.OST_Windows :
                               BuiltInCategory.OST_StructuralColumns;

        private static FamilySymbol SugerirFamilia(Document doc, Bloque b)
        {
            var cat = CategoriaDe(b.Rol);
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(cat).Cast<FamilySymbol>().ToList();
            // Pillars fall back to architectural columns when no structural column symbols are
            // loaded.
            if (tipos.Count == 0 && b.Rol == "pilar")
                tipos = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                    .OfCategory(BuiltInCategory.OST_Columns)
                    .Cast<FamilySymbol>().ToList();

            if (tipos.Count == 0) return null;
            // Symbols without a width parameter count as width 0, so they rank by the block width
            // itself. Example: for a 2.95 ft block, a 2.8 ft type (diff 0.15) beats a 3.3 ft type
            // (diff 0.35).
            return tipos.OrderBy(s => Math.Abs((AnchoDe(s) ?? 0) - b.Ancho)).First();
        }

        /// <summary>
        /// El tipo de la familia que mejor se casa con las medidas del CAD.
        /// Si no hay ninguno suficientemente parecido, se duplica el que está
        /// escogido y se le ponen esas medidas.
        /// </summary>
        private static FamilySymbol AsegurarTipo(Document doc, FamilySymbol baseSym, Bloque b,
                                                 bool duplicar, out string comoSalio)
        {
            // Works in three steps. It keeps the base symbol if its width is within ±0.1 mm.
            // Otherwise it reuses any type of the same family within 0.033 ft (about 1 cm).
            // Otherwise, if allowed, it duplicates the base. With duplication off, the base comes
            // back unchanged and 'comoSalio' stays null.
            comoSalio = null;
            double? wBase = AnchoDe(baseSym);
            if (wBase.HasValue && Math.Abs(wBase.Value - b.Ancho) <= 0.00032808398950131233) // ±0,1 mm
                return baseSym;

            Family fam = baseSym.Family;
            foreach (ElementId id in fam.GetFamilySymbolIds())
            {
                if (!(doc.GetElement(id) is FamilySymbol s)) continue;
                double? w = AnchoDe(s);
                if (w.HasValue && Math.Abs(w.Value - b.Ancho) <= 0.033)
                    return s; // ya hay uno: no hace falta duplicar
            }

            if (!duplicar) return baseSym;

            // The name comes from the rounded width in cm, and a taken name gets a counter: "80 cm
            // (CAD)", then "80 cm (CAD) 2", "80 cm (CAD) 3". Example: 2.6247 ft rounds to 80.
            int cm = (int)Math.Round(b.Ancho * FT_TO_M * 100.0);
            string nombre = $"{cm} cm (CAD)";
            int n = 2;
            while (fam.GetFamilySymbolIds().Any(i => (doc.GetElement(i) as FamilySymbol)?.Name == nombre))
                nombre = $"{cm} cm (CAD) {n++}";

            // If Duplicate does not yield a FamilySymbol, the base symbol is used as is.
            if (!(baseSym.Duplicate(nombre) is FamilySymbol nuevo)) return baseSym;

            // Anchura de la puerta/ventana y, si es un pilar, también su fondo.
            PonerLongitud(nuevo, b.Ancho, BuiltInParameter.GENERIC_WIDTH, "Anchura", "Ancho", "Width");
            // Pillars also get their depth from the box's short side, trying the built-in depth
            // parameter and then several names.
            if (b.Rol == "pilar")
                PonerLongitud(nuevo, b.Alto, BuiltInParameter.GENERIC_DEPTH, "Profundidad", "Fondo", "Depth", "h", "b");

            comoSalio = $"duplicado de '{baseSym.Name}' a {cm} cm";
            return nuevo;
        }

        /// <summary>Anchura de una familia: el parámetro estándar y, si no, por nombre (en pies).</summary>
        private static double? AnchoDe(FamilySymbol s)
        {
            // Tries the built-in generic width first, then the named parameters in order,
            // accepting only double values. Returns null when none has a value; the result is in
            // feet.
            var std = s.get_Parameter(BuiltInParameter.GENERIC_WIDTH);
            if (std != null && std.HasValue) return std.AsDouble();

            foreach (string nombre in new[] { "Anchura", "Ancho", "Width", "b" })
            {
                var p = s.LookupParameter(nombre);
                if (p != null && p.HasValue && p.StorageType == StorageType.Double) return p.AsDouble();
            }
            return null;
        }

        /// <summary>Pone la longitud en el parámetro estándar y, si no, por nombre.</summary>
        private static void PonerLongitud(FamilySymbol s, double ft, BuiltInParameter bip, params string[] nombres)
        {
            // Writes to the first writable parameter found, built-in first. If none is writable,
            // the type keeps its inherited size and no error is raised.
            var std = s.get_Parameter(bip);
            if (std != null && !std.IsReadOnly) { std.Set(ft); return; }
            foreach (string nombre in nombres)
            {
                var p = s.LookupParameter(nombre);
                if (p != null && !p.IsReadOnly && p.StorageType == StorageType.Double) { p.Set(ft); return; }
            }
        }

        // ------------------------------------------------------------
        // Tipos de muro y habitaciones
        // ------------------------------------------------------------
        private static WallType BuscarTipoMuro(Document doc, double espesorFt)
        {
            // The first basic wall type within 3 mm wins, in collector order, so two types of
            // equal width resolve to whichever the collector returns first.
            double tol = 0.00984251968503937; // 3 mm, en pies

            // Solo muros básicos (no cortinas ni apilados).
            return new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(w => w.Kind == WallKind.Basic)
                .FirstOrDefault(w => Math.Abs(w.Width - espesorFt) <= tol);
        }

        /// <summary>
        /// El tipo de muro básico del proyecto cuyo espesor más se parece, sin crear tipos.
        /// </summary>
        private static WallType TipoMuroMasCercano(Document doc, double espesorFt)
        {
            // Uses no tolerance: returns the basic type with the smallest width difference, and
            // null only when no basic type exists.
            return new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(w => w.Kind == WallKind.Basic)
                .OrderBy(w => Math.Abs(w.Width - espesorFt))
                .FirstOrDefault();
        }

        private static WallType DuplicarTipoMuro(Document doc, EjeMuro eje)
        {
            // The template is the closest basic type that has a compound structure. The name
            // carries the rounded real thickness and bond, for example "Albañilería 23 cm
            // (cabeza)". Any wall type already bearing that name is reused instead of duplicating.
            WallType modelo = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .Where(w => w.Kind == WallKind.Basic && w.GetCompoundStructure() != null)
                .OrderBy(w => Math.Abs(w.Width - eje.EspesorReal))
                .FirstOrDefault();
            if (modelo == null) return null;

            int cm = (int)Math.Round(eje.EspesorReal * FT_TO_M * 100.0);
            string nombre = $"Albañilería {cm} cm ({eje.Aparejo})";

            var existente = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>()
                .FirstOrDefault(w => w.Name == nombre);
            if (existente != null) return existente;

            WallType nuevo = modelo.Duplicate(nombre) as WallType;
            if (nuevo == null) return null;

            // El grosor que falta va en la capa del núcleo; el resto se queda tal cual.
            var cs = nuevo.GetCompoundStructure();
            if (cs != null)
            {
                // Non-core layers keep their widths and the core absorbs the rest. Example: 1.5 cm
                // finishes on each side of a 12 cm core with a 23 cm target make the core 20 cm. A
                // single-layer structure uses that layer as core, and the core never drops below
                // 0.01 ft.
                int core = cs.GetFirstCoreLayerIndex();
                var layers = cs.GetLayers();
                if (layers.Count == 1) core = 0;

                double otros = 0;
                for (int i = 0; i < layers.Count; i++)
                    if (i != core) otros += layers[i].Width;

                double grosorCore = Math.Max(eje.EspesorReal - otros, 0.01);
                cs.SetLayerWidth(core, grosorCore);
                // The modified structure has to be set back on the type for the new width to
                // apply.
                nuevo.SetCompoundStructure(cs);
            }
            return nuevo;
        }

        // ------------------------------------------------------------
        // Suelos, habitaciones y separadoras
        // ------------------------------------------------------------
        private static double EspesorSuelo(FloorType f)
        {
            // Total thickness of the floor's compound structure in feet; 0 when there is none or
            // reading it fails.
            try { return f.GetCompoundStructure()?.GetWidth() ?? 0; }
            catch { return 0; }
        }

        private static ViewPlan VistaDePlanta(Document doc, Level level)
        {
            // First non-template plan whose generating level is the given one; null when there is
            // none.
            return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .FirstOrDefault(v => !v.IsTemplate && v.GenLevel != null && v.GenLevel.Id == level.Id);
        }

        /// <summary>
        /// El contorno de una habitación, medido por el acabado de los muros.
        /// Si las separadoras partieron el recinto, cada habitación
        /// coge su propio contorno y el suelo va a ella, no al hueco entero.
        /// </summary>
        private static CurveLoop ContornoDeHabitacion(Room r)
        {
            // Boundaries are measured at wall finish faces, and only the first loop is used. A
            // failed append, fewer than three curves, or an unenclosed room with no segments gives
            // null, so that room gets no floor.
            var opts = new SpatialElementBoundaryOptions { SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish };
            var segmentos = r.GetBoundarySegments(opts);
            if (segmentos == null || segmentos.Count == 0) return null;

            var loop = new CurveLoop();
            foreach (var seg in segmentos[0]) // el anillo exterior; los huecos se ignoran
            {
                try { loop.Append(seg.GetCurve()); }
                catch { return null; }
            }
            return loop.NumberOfCurves() >= 3 ? loop : null;
        }

        private static Curve PlanoZ(Curve c, double z)
        {
            // Lines are rebuilt with both ends at z. Other curves are translated by the difference
            // between z and their start height.
            if (c is Line l)
                return Line.CreateBound(new XYZ(l.GetEndPoint(0).X, l.GetEndPoint(0).Y, z),
                                        new XYZ(l.GetEndPoint(1).X, l.GetEndPoint(1).Y, z));
            // Una curva más rara: se desplaza entera.
            var t = Transform.CreateTranslation(new XYZ(0, 0, z - c.GetEndPoint(0).Z));
            return c.CreateTransformed(t);
        }

        // ------------------------------------------------------------
        // Lectura del CAD por capa
        // ------------------------------------------------------------
        private static Dictionary<string, List<Curve>> LeerPorCapa(Document doc, ImportInstance imp)
        {
            // Geometry is read at fine detail, without references or hidden objects and with no
            // view set. An instance with no geometry yields an empty map.
            var porCapa = new Dictionary<string, List<Curve>>(StringComparer.OrdinalIgnoreCase);

            var opts = new Options {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            GeometryElement geo = imp.get_Geometry(opts);
            if (geo != null) Recorrer(doc, geo, porCapa);
            return porCapa;
        }

        private static void Recorrer(Document doc, GeometryElement geo, Dictionary<string, List<Curve>> porCapa)
        {
            // Revit's short-curve tolerance: anything at or below it is skipped rather than turned
            // into a Line.
            double tolCorta = doc.Application.ShortCurveTolerance;
            foreach (GeometryObject obj in geo)
            {
                if (obj is GeometryInstance gi)
                {
                    // GetInstanceGeometry returns nested block geometry already transformed, so
                    // the recursion keeps all curves in model coordinates.
                    GeometryElement geoInterna = gi.GetInstanceGeometry();
                    if (geoInterna != null) Recorrer(doc, geoInterna, porCapa);
                    continue;
                }

                if (obj is PolyLine pl)
                {
                    // Cada tramo de la polilínea se guarda como línea en planta.
                    string capa = NombreCapa(doc, obj.GraphicsStyleId);
                    // Each polyline segment becomes its own flattened line under the polyline's
                    // layer.
                    var pts = pl.GetCoordinates();
                    for (int i = 0; i < pts.Count - 1; i++)
                    {
                        if (pts[i].DistanceTo(pts[i + 1]) <= tolCorta) continue; // segmento nulo
                        try { Agregar(porCapa, capa, Line.CreateBound(Plano(pts[i]), Plano(pts[i + 1]))); }
                        catch { /* segmento degenerado */ }
                    }
                    continue;
                }

                if (obj is Curve c)
                {
                    // Only lines are flattened; arcs and other curves keep their Z.
                    string capa = NombreCapa(doc, obj.GraphicsStyleId);
                    try
                    {
                        // Las curvas más cortas que la tolerancia de Revit se descartan.
                        if (c.Length > tolCorta)
                            Agregar(porCapa, capa, AplanarZ(c));
                    }
                    catch { /* curva degenerada */ }
                }
            }
        }

        /// <summary>
        /// Las líneas se llevan al plano (X, Y); el resto de curvas se deja como está.
        /// </summary>
        private static Curve AplanarZ(Curve c)
        {
            if (c is Line l)
                return Line.CreateBound(Plano(l.GetEndPoint(0)), Plano(l.GetEndPoint(1)));
            return c;
        }

        private static void Agregar(Dictionary<string, List<Curve>> d, string capa, Curve c)
        {
            // Creates the layer's list on first use.
            if (!d.TryGetValue(capa, out var lista)) { lista = new List<Curve>(); d[capa] = lista; }
            lista.Add(c);
        }

        private static string NombreCapa(Document doc, ElementId gsId)
        {
            // The layer name is the name of the graphics style's category, which for imported DWG
            // geometry is its layer. Geometry without a resolvable style goes to "(0)".
            if (gsId == null || gsId == ElementId.InvalidElementId) return "(0)";
            return (doc.GetElement(gsId) as GraphicsStyle)?.GraphicsStyleCategory?.Name ?? "(0)";
        }

        // ------------------------------------------------------------
        // Quién es el CAD del que se habla
        // ------------------------------------------------------------
        private static ImportInstance ResolverCad(Document doc, JObject a, out object aviso)
        {
            aviso = null;
            // long.MinValue marks an absent id. An explicit id takes precedence: if it is not a
            // CAD instance, a warning comes back even when exactly one CAD exists.
            long id = LongArg(a, "id", long.MinValue);

            if (id != long.MinValue)
            {
                var el = doc.GetElement(new ElementId(id)) as ImportInstance;
                if (el != null) return el;
                aviso = new { ok = false, mensaje = $"El id {id} no es un CAD del modelo." };
                return null;
            }

            // Without an id: none gives a warning, exactly one is used, and several are listed
            // with their ids so the caller can pick one.
            var cads = new FilteredElementCollector(doc).OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>().Where(i => i.IsValidObject).ToList();
            if (cads.Count == 0)
            {
                aviso = new { ok = false, mensaje = "No hay ningún CAD vinculado ni importado en el modelo. Vincula el DWG y vuelve a intentarlo." };
                return null;
            }
            if (cads.Count == 1) return cads[0];

            aviso = new {
                ok = false,
                mensaje = "Hay varios CAD en el modelo: dime cuál con 'id'.",
                cads = cads.Select(i => new { id = i.Id.Value, nombre = i.Category?.Name ?? "CAD" }).ToList()
            };
            return null;
        }

        // ------------------------------------------------------------
        // Utilidades
        // ------------------------------------------------------------
        private static object Punto(XYZ p) =>
            new { x = R(p.X * FT_TO_M, 3), y = R(p.Y * FT_TO_M, 3) };

        private static double R(double v, int d) => Math.Round(v, d);

        private static string Corto(Exception ex)
        {
            // Falls back to the exception type name when there is no message, and cuts the text at
            // 140 characters plus an ellipsis.
            string m = ex.Message ?? ex.GetType().Name;
            return m.Length > 140 ? m.Substring(0, 140) + "…" : m;
        }

        private static string SinTildes(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Decomposes to FormD and drops combining marks: "Albañilería" becomes "Albanileria",
            // which matches the "albanil" keyword, and "División" becomes "Division".
            var n = s.Normalize(System.Text.NormalizationForm.FormD);
            var sb = new System.Text.StringBuilder(n.Length);
            foreach (char ch in n)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                    != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(ch);
            return sb.ToString();
        }

        private static Document Doc(UIApplication app)
        {
            var d = app.ActiveUIDocument?.Document;
            if (d == null) throw new InvalidOperationException("No hay ningún documento abierto en Revit.");
            return d;
        }

        private static void RequireProject(Document doc)
        {
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException("Esta herramienta es para PROYECTOS (.rvt): el documento activo es una familia.");
        }

        /// <summary>Nivel por id, o por nombre; si no, el más bajo.</summary>
        private static Level ResolveLevel(Document doc, JObject a)
        {
            // An id that does not name a level falls through to the name lookup instead of
            // failing. Names match exactly first, then as a substring, both ignoring case.
            // Otherwise the lowest level by elevation is used, and a model with no levels throws.
            long levelId = LongArg(a, "levelId", long.MinValue);
            if (levelId != long.MinValue) 
            {
                if (doc.GetElement(new ElementId(levelId)) is Level byId) return byId;
            }
            var levels = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
            string lname = StrArg(a, "levelName");
            if (!string.IsNullOrWhiteSpace(lname))
            {
                Level lv = levels.FirstOrDefault(l => l.Name.Equals(lname, StringComparison.OrdinalIgnoreCase))
                        ?? levels.FirstOrDefault(l => l.Name.IndexOf(lname, StringComparison.OrdinalIgnoreCase) >= 0);
                if (lv != null) return lv;
            }
            var lowest = levels.OrderBy(l => l.Elevation).FirstOrDefault();
            if (lowest == null) throw new InvalidOperationException("El modelo no tiene niveles.");
            return lowest;
        }

        /// <summary>Tipo por nombre (null si no hay ninguno con ese nombre); sin nombre, el primero que haya.</summary>
        private static T ResolveType<T>(Document doc, string name) where T : ElementType
        {
            // Same exact-then-substring search as for levels; with no name, the first type of the
            // class comes back.
            var all = new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>();
            if (!string.IsNullOrWhiteSpace(name))
            {
                return all.FirstOrDefault(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                     ?? all.FirstOrDefault(t => t.Name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            return all.FirstOrDefault();
        }

        private static string StrArg(JObject a, string key)
        {
            JToken t = a?[key];
            // Missing keys and JSON null give null; any other token, numbers included, comes back
            // as its text.
            return t == null || t.Type == JTokenType.Null ? null : t.ToString();
        }

        private static long LongArg(JObject a, string key, long def)
        {
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Tries a direct numeric conversion first, then parses the token text, then returns
            // the default. Callers pass long.MinValue as the default to detect absence.
            try { return (long)t; } catch { return long.TryParse(t.ToString(), out long v) ? v : def; }
        }

        private static double DblArg(JObject a, string key, double def)
        {
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Falls back to parsing the text with invariant culture, so "2.6" is read as 2.6.
            try { return (double)t; }
            catch { return double.TryParse(t.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : def; }
        }

        private static bool BoolArg(JObject a, string key, bool def)
        {
            JToken t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Accepts JSON booleans and the strings "true" or "false" in any case; anything else
            // gives the default.
            try { return (bool)t; } catch { return bool.TryParse(t.ToString(), out bool v) ? v : def; }
        }

        // ------------------------------------------------------------
        // JSON-Schema
        // ------------------------------------------------------------
        private static JProperty Prop(string name, string type, string description) =>
            new JProperty(name, new JObject { ["type"] = type, ["description"] = description });

        /// <summary>
        /// Wraps the properties in a JSON Schema object of type "object" with no required list, so
        /// every argument is optional at schema level.
        /// </summary>
        private static JObject Schema(params JProperty[] props)
        {
            var p = new JObject();
            foreach (var pr in props) p.Add(pr);
            return new JObject { ["type"] = "object", ["properties"] = p };
        }
    }
}
