/*
 * Provides two MCP tools that place Revit rooms on one level. The first is a probe: it counts the
 * closed regions, then returns the model's levels, floor types and room-tag types, each type
 * ranked by how many placed instances use it. It learns the regions by creating rooms inside a
 * transaction, reading their area, perimeter and location point, and rolling the transaction back
 * in a finally block. The second is a writer: it resolves the level, floor type, tag type and plan
 * view, and throws before any transaction when a named level or type is missing. It then creates
 * rooms, an optional height, tags and floors in one transaction, listing each room's failure
 * instead of aborting. Both tools share the level lookup, the boundary options and the JSON
 * argument readers, and they report lengths and areas in metres, converted from Revit's internal
 * feet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp
{
    /// <summary>
    /// Las habitaciones del botón «Habitación».
    ///
    /// Un recinto cerrado por muros no es una «superficie de habitación»: cada habitación,
    /// cada suelo y cada etiqueta son un elemento. Aquí se sondean los recintos cerrados de
    /// un nivel y se crean sus habitaciones, sus suelos y sus etiquetas. Lo que no decida el
    /// usuario se resuelve con lo más usado del modelo y se dice, nunca a escondidas.
    /// </summary>
    internal static class RevitMcpRoomTools
    {
        /// <summary>
        /// Revit keeps lengths in internal feet, and multiplying by this gives metres; for example,
        /// a level at 10 ft reports 3.048 m.
        /// </summary>
        private const double FT_TO_M = 0.3048;
        /// <summary>
        /// Converts metres to feet, the reciprocal of FT_TO_M. User inputs given in metres pass
        /// through it before they are written to Revit; for example, 2.5 m becomes about 8.202 ft.
        /// </summary>
        private const double M_TO_FT = 3.28083989501312335958;
        /// <summary>
        /// Converts square feet to square metres (0.3048 squared), so a 100 ft² room reports 9.29
        /// m².
        /// </summary>
        private const double M2_POR_FT2 = 0.09290304;

        /// <summary>
        /// Returns the two tool definitions, the read-only probe first and the writer second.
        /// Neither schema marks any argument as required, so every argument falls back to a default
        /// inside the handlers.
        /// </summary>
        public static List<McpTool> BuildAll()
        {
            var tools = new List<McpTool>();

            // IsWrite is false because DetectEnclosedRooms rolls back the transaction it opens.
            tools.Add(new McpTool
            {
                Name = "detect_enclosed_rooms",
                IsWrite = false,
                Description =
                    "Paso 1 del botón «Habitación»: cuántos recintos CERRADOS por muros hay " +
                    "en un nivel. Lo averigua preguntándoselo a Revit y deshaciendo la " +
                    "consulta, así que NO modifica el modelo: devuelve 'enclosed' (recintos " +
                    "sin habitación todavía, los que se crearían), 'existingRooms' (los que " +
                    "ya la tienen) y 'regions' con el área y el centro de cada uno. Trae " +
                    "además los niveles del modelo, los tipos de suelo y las familias de " +
                    "ETIQUETA DE HABITACIÓN disponibles, para poder ofrecerlos sin otra " +
                    "llamada. Si 'enclosed' es 0, díselo al usuario tal cual: o no hay muros " +
                    "que cierren, o ya están todas puestas.",
                InputSchema = Schema(null,
                    Prop("levelName",
                        "string",
                        "Nombre del nivel a mirar (opcional; por defecto el de la vista activa, y si no, el más bajo)."),
                    Prop("levelId",
                        "integer",
                        "Id del nivel (alternativa a levelName)."),
                    Prop("boundary",
                        "string",
                        "Dónde se mide el contorno: finish (por defecto, cara interior del " +
                        "acabado) | center (eje del muro) | core.")),
                Run = DetectEnclosedRooms
            });

            // IsWrite is true because this tool commits a transaction that adds elements to the
            // model.
            tools.Add(new McpTool
            {
                Name = "create_rooms_and_floors",
                IsWrite = true,
                Description =
                    "Paso 2 del botón «Habitación»: crea una HABITACIÓN en cada recinto cerrado " +
                    "del nivel, su SUELO con el contorno de cada una, y su ETIQUETA en la vista " +
                    "de planta. Argumentos que decide el usuario y no tú: 'levelName' (desde " +
                    "qué nivel), 'offset' (desfase del suelo, en metros, negativo si baja), " +
                    "'roomHeight' (altura en metros), 'floorTypeName' (qué suelo) y " +
                    "'roomTagTypeName' (qué familia de etiqueta). Lo que no venga dicho se " +
                    "resuelve con lo más usado del modelo y se DICE en la respuesta — nunca a " +
                    "escondidas. Todo entra en una sola transacción y queda en el Deshacer de Revit.",
                InputSchema = Schema(null,
                    Prop("levelName",
                        "string",
                        "Nivel donde se colocan (opcional; por defecto el de la vista activa)."),
                    Prop("levelId",
                        "integer",
                        "Id del nivel (alternativa a levelName)."),
                    Prop("offset",
                        "number",
                        "Desfase del suelo respecto al nivel, en METROS. 0 por defecto; " +
                        "negativo si el suelo baja (p.ej. -0.05)."),
                    Prop("roomHeight",
                        "number",
                        "Altura de la habitación en METROS (su límite superior sobre el nivel). " +
                        "Si se omite, se deja lo que ponga Revit por defecto."),
                    Prop("floorTypeName",
                        "string",
                        "Tipo de suelo (opcional; por defecto el más usado del modelo)."),
                    Prop("roomTagTypeName",
                        "string",
                        "Familia/tipo de etiqueta de habitación (opcional; por defecto la más " +
                        "usada del modelo). Acepta «Familia: Tipo» o solo el tipo."),
                    Prop("createTags",
                        "boolean",
                        "true por defecto. false = habitaciones sin etiqueta."),
                    Prop("createFloors",
                        "boolean",
                        "true por defecto. false = solo habitaciones, sin suelos."),
                    Prop("includeExistingRooms",
                        "boolean",
                        "false por defecto. true = también pone suelo bajo las habitaciones " +
                        "que ya existían en ese nivel."),
                    Prop("boundary",
                        "string",
                        "Contorno del suelo: finish (por defecto) | center | core.")),
                Run = CreateRoomsAndFloors
            });

            return tools;
        }

        // ─── Sondeo ────────────────────────────────────────────────────────────
        private static object DetectEnclosedRooms(UIApplication app, JObject a)
        {
            // The document, the level and the boundary options are resolved before any
            // transaction. A family document or an unknown level name therefore throws without
            // touching the model.
            var doc = Doc(app);
            RequireProject(doc);
            var level = Nivel(doc, a);
            var op = OpcionesContorno(StrArg(a, "boundary"));
            // Counted before the probe, so the temporary rooms are not included. Only rooms with a
            // positive area count, which leaves out unplaced and unenclosed ones.
            var existentes = RoomsDe(doc, level);

            var recintos = new List<object>();
            int creadas = 0;
            // Stays null on success. When set, this failure message takes precedence over the
            // computed hints in the result.
            string aviso = null;
            using (var tx = new Transaction(doc, "ASTRAL · ¿cuántos recintos cerrados hay?"))
            {
                try
                {
                    // The transaction exists only so that NewRooms2 can run; nothing created
                    // inside it survives the finally block.
                    tx.Start();
                    // NewRooms2 places a room in each closed region of the level that has none and
                    // returns the new ids.
                    foreach (var id in doc.Create.NewRooms2(level))
                    {
                        // Ids that do not resolve to a Room are skipped and not counted.
                        if (!(doc.GetElement(id) is Room r)) continue;
                        creadas++;
                        // Region data must be read now, while the temporary rooms still exist;
                        // after the rollback their elements are gone.
                        recintos.Add(FichaRegion(r, op));
                    }
                }
                catch (Exception ex)
                {
                    // No se pudo sondear (nivel sin nada dibujado alrededor, etc.). No es un
                    // error del botón: es «no hay recintos cerrados y punto».
                    aviso = "No pude sondear el nivel: " + ex.Message;
                }
                finally
                {
                    // Rolls back whenever the transaction started and is still open, including
                    // after an exception. Errors from the rollback itself are swallowed, so the
                    // probe still returns what it found.
                    try { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); } catch { }
                }
            }

            // total adds the temporary rooms to the existing ones; for example, 3 enclosed plus 2
            // existing gives 5. With zero enclosed, the hint tells "all regions already have
            // rooms" apart from "nothing closes"; with at least one enclosed, the hint is null.
            return new
            {
                levelName    = level.Name,
                levelId      = level.Id.Value,
                levelElevationM = Math.Round(level.Elevation * FT_TO_M, 3),
                enclosed     = creadas,
                existingRooms = existentes.Count,
                total        = creadas + existentes.Count,
                regions      = recintos,
                levels       = Niveles(doc),
                floorTypes   = TiposDeSuelo(doc),
                roomTagTypes = TiposDeEtiqueta(doc),
                activeView   = SeguroStr(() => VistaDePlanta(doc, level)?.Name),
                aviso        = aviso ?? (creadas == 0
                               ? (existentes.Count > 0
                                  ? "No queda ningún recinto sin habitación: las que hay ya están puestas."
                                  : "Ningún recinto cerrado en este nivel. O los muros no llegan a cerrar, " +
                                    "o no son delimitadores de habitación.")
                               : null)
            };
        }

        // ─── Crear ─────────────────────────────────────────────────────────────
        private static object CreateRoomsAndFloors(UIApplication app, JObject a)
        {
            // Uses the same resolution order as the probe, so both steps land on the same level
            // when they get the same arguments.
            var doc = Doc(app);
            RequireProject(doc);
            var level = Nivel(doc, a);
            var op = OpcionesContorno(StrArg(a, "boundary"));

            // Parámetros del usuario — ni inventamos la altura ni el desfase.
            double offset = DblArg(a, "offset", 0);
            // The height is nullable on purpose. An absent key or a JSON null keeps Revit's
            // default upper limit, while a present value that cannot be parsed becomes 0.
            double? altura = TieneValor(a, "roomHeight") ? (double?)DblArg(a, "roomHeight", 0) : null;
            // By default floors and tags are on and existing rooms are off. Text values such as
            // "false" are accepted through BoolArg.
            bool crearSuelos = BoolArg(a, "createFloors", true);
            bool crearEtiquetas = BoolArg(a, "createTags", true);
            bool incluirExistentes = BoolArg(a, "includeExistingRooms", false);

            // Collects per-room failures raised inside the transaction; none of them stops the
            // remaining rooms.
            var avisos = new List<string>();

            // Tipo de suelo: el del usuario, o el más usado, y si nos lo inventamos, se dice.
            FloorType tipoSuelo = null;
            string avisoSuelo = null;
            // When floors are off, tipoSuelo stays null and is never dereferenced, because step 4
            // is skipped as well.
            if (crearSuelos)
            {
                string txt = StrArg(a, "floorTypeName");
                if (!string.IsNullOrWhiteSpace(txt))
                {
                    // A named type that is not found throws here, before the transaction starts,
                    // so the model is not touched.
                    tipoSuelo = BuscarTipoSuelo(doc, txt);
                    if (tipoSuelo == null)
                        throw new ArgumentException("No existe el tipo de suelo «" + txt + "» en este modelo.");
                }
                else
                {
                    // Falls back to the floor type with the most placed floors. Only a model with
                    // no floor types at all throws here.
                    tipoSuelo = TipoSueloMasUsado(doc);
                    if (tipoSuelo == null)
                        throw new InvalidOperationException("Este modelo no tiene ningún tipo de suelo cargado.");
                    avisoSuelo = "No me dijiste tipo de suelo: usé «" + tipoSuelo.Name +
                                 "», que es el más usado de este modelo.";
                }
            }

            // Etiqueta de habitación: en la vista de planta de este nivel (una etiqueta es una
            // anotación de una vista, no del documento). Si no hay vista de planta del nivel,
            // no hay etiqueta que poner: se crean las habitaciones y se dice por qué.
            FamilySymbol tipoEtiqueta = null;
            ViewPlan vistaPlanta = null;
            string avisoEtiqueta = null;
            // From here on, a true crearEtiquetas guarantees that both vistaPlanta and
            // tipoEtiqueta are set. Every branch that would leave one of them null either turns
            // the flag off or throws.
            if (crearEtiquetas)
            {
                // Without a plan view of this level, tagging is turned off and the reason goes
                // into the result instead of failing the call.
                vistaPlanta = VistaDePlanta(doc, level);
                if (vistaPlanta == null)
                {
                    crearEtiquetas = false;
                    avisoEtiqueta = "Sin etiquetas: no hay ninguna vista de planta del nivel " +
                                    level.Name + " donde colocarlas.";
                }
                else
                {
                    string txt = StrArg(a, "roomTagTypeName");
                    if (!string.IsNullOrWhiteSpace(txt))
                    {
                        // Accepts «Family: Type», the bare type name, or a looser match, tried in
                        // that order.
                        tipoEtiqueta = BuscarTipoEtiqueta(doc, txt);
                        if (tipoEtiqueta == null)
                            throw new ArgumentException(
                                "No existe la etiqueta de habitación «" + txt + "» en este modelo.");
                    }
                    else
                    {
                        // When no tag family is loaded, tags are dropped with a note rather than
                        // throwing, unlike a missing floor type, which aborts.
                        tipoEtiqueta = TipoEtiquetaMasUsado(doc);
                        if (tipoEtiqueta == null)
                        {
                            crearEtiquetas = false;
                            avisoEtiqueta = "Sin etiquetas: este modelo no tiene ninguna familia " +
                                            "de etiqueta de habitación cargada.";
                        }
                        else
                            avisoEtiqueta = "No me dijiste etiqueta: usé «" + NombreLargo(tipoEtiqueta) +
                                            "», la más usada de este modelo.";
                    }
                }
            }

            // Habitaciones que ya había, para el «incluirExistentes» y para no reponerles nada.
            var existentes = RoomsDe(doc, level);

            var fichasRooms = new List<object>();
            var fichasSuelos = new List<object>();
            var fichasEtiquetas = new List<object>();

            // One transaction covers every step, so a single Undo in Revit reverts the rooms,
            // floors and tags together.
            using (var tx = new Transaction(doc, "ASTRAL · habitaciones y suelos"))
            {
                // Start sits outside any try. If it throws, nothing is created and the exception
                // propagates to the caller.
                tx.Start();

                // 1. Habitaciones donde no había.
                var creadas = new List<Room>();
                // A failure in NewRooms2 is recorded and the run continues with no new rooms.
                // Existing rooms can still get tags and floors when includeExistingRooms is set.
                try
                {
                    foreach (var id in doc.Create.NewRooms2(level))
                        if (doc.GetElement(id) is Room r)
                            creadas.Add(r);
                }
                catch (Exception ex)
                {
                    avisos.Add("habitaciones: " + Corto(ex));
                }

                // Regenerates so that the new rooms' geometry is computed before limits, tags and
                // boundaries are read.
                doc.Regenerate();

                // 2. La altura es del usuario, y va sobre las que se han creado.
                if (altura.HasValue)
                {
                    // The height applies only to newly created rooms; existing rooms keep their
                    // own even when they are included.
                    foreach (var r in creadas)
                    {
                        try
                        {
                            // Putting the upper limit on the room's own level makes LimitOffset
                            // equal to the room height; for example, roomHeight 2.5 gives an
                            // offset of about 8.202 ft.
                            r.UpperLimit = level;                 // que el límite sea su nivel…
                            r.LimitOffset = altura.Value * M_TO_FT;  // …y su altura, la del usuario.
                        }
                        catch (Exception ex)
                        {
                            avisos.Add("altura de " + NombreRoom(r) + ": " + Corto(ex));
                        }
                    }
                    // Regenerates again so that values read afterwards reflect the new limits.
                    doc.Regenerate();
                }

                // Only new rooms are listed, so roomsCreated never counts existing ones.
                foreach (var r in creadas)
                    fichasRooms.Add(FichaRoom(r));

                // 3. Etiquetas — sobre las recién creadas y, si se pidió, sobre las que había.
                if (crearEtiquetas)
                {
                    try
                    {
                        // A tag type must be active before tags of that type can be placed. If
                        // activation throws, tagging is still attempted.
                        if (!tipoEtiqueta.IsActive)
                        {
                            tipoEtiqueta.Activate();
                            doc.Regenerate();
                        }
                    }
                    catch { /* si ya estaba activa o no admite activar, se intenta igual */ }

                    // Works on a copy, so adding the existing rooms does not change creadas, which
                    // step 4 reuses.
                    var paraEtiquetar = new List<Room>(creadas);
                    if (incluirExistentes) paraEtiquetar.AddRange(existentes);

                    foreach (var r in paraEtiquetar)
                    {
                        try
                        {
                            // Rooms without a location point are skipped without a warning entry.
                            if (!(r.Location is LocationPoint lp))
                                continue;   // sin punto de inserción no hay sobre qué etiquetar
                            // The tag goes at the room's point; only X and Y are used because the
                            // placement is in a plan view.
                            var uv = new UV(lp.Point.X, lp.Point.Y);
                            var etiqueta = doc.Create.NewRoomTag(new LinkElementId(r.Id), uv, vistaPlanta.Id);
                            // A null tag is skipped without a warning.
                            if (etiqueta == null) continue;
                            try
                            {
                                // The requested type is applied after placement. A failed type
                                // change is ignored, so the tag is still kept and reported.
                                if (etiqueta.GetTypeId() != tipoEtiqueta.Id)
                                    etiqueta.ChangeTypeId(tipoEtiqueta.Id);
                            }
                            catch { }
                            fichasEtiquetas.Add(new { id = etiqueta.Id.Value, roomName = NombreRoom(r) });
                        }
                        catch (Exception ex)
                        {
                            avisos.Add("etiqueta de " + NombreRoom(r) + ": " + Corto(ex));
                        }
                    }
                }

                // 4. Suelos con el contorno de cada habitación.
                if (crearSuelos)
                {
                    // Floors go on the same set of rooms as tags: the new ones, plus the existing
                    // ones when that was requested.
                    var sobreLasQueSePone = new List<Room>(creadas);
                    if (incluirExistentes) sobreLasQueSePone.AddRange(existentes);

                    foreach (var r in sobreLasQueSePone)
                    {
                        try
                        {
                            // Only the first boundary loop is used. A room that yields no loop, or
                            // a loop of fewer than three curves, gets a warning and no floor.
                            var contorno = Contorno(r, op);
                            if (contorno == null)
                            {
                                avisos.Add(NombreRoom(r) + ": no pude sacar su contorno (¿recinto abierto?).");
                                continue;
                            }
                            // The floor sketch is this single loop, placed on the resolved level
                            // with the chosen type.
                            var suelo = Floor.Create(doc, new List<CurveLoop> { contorno }, tipoSuelo.Id, level.Id);

                            // The offset is written only when it is not effectively zero; for
                            // example, -0.05 m becomes about -0.164 ft. A missing or read-only
                            // parameter leaves the floor at the level with no warning.
                            if (Math.Abs(offset) > 1e-9)
                            {
                                var p = suelo.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM);
                                if (p != null && !p.IsReadOnly)
                                    p.Set(offset * M_TO_FT);
                            }

                            // areaM2 is the room's area, not a value read from the new floor.
                            fichasSuelos.Add(new
                            {
                                id = suelo.Id.Value,
                                roomName = NombreRoom(r),
                                areaM2 = Area(r)
                            });
                        }
                        catch (Exception ex)
                        {
                            avisos.Add("suelo de " + NombreRoom(r) + ": " + Corto(ex));
                        }
                    }
                }

                // Commits even when every room failed; the entries in avisos tell what was
                // skipped.
                tx.Commit();
            }

            // roomHeightM is null when no height was given. aviso joins the notes about default
            // choices with a space and drops empty ones. nextStep appears only when at least one
            // room or floor was created, so tags alone do not trigger it.
            return new
            {
                levelName     = level.Name,
                floorType     = tipoSuelo?.Name,
                tagType       = tipoEtiqueta == null ? null : NombreLargo(tipoEtiqueta),
                tagView       = vistaPlanta?.Name,
                offsetM       = offset,
                roomHeightM   = altura,
                roomsCreated  = fichasRooms.Count,
                floorsCreated = fichasSuelos.Count,
                tagsCreated   = fichasEtiquetas.Count,
                existingRooms = existentes.Count,
                rooms         = fichasRooms,
                floors        = fichasSuelos,
                tags          = fichasEtiquetas,
                avisos        = avisos,
                aviso         = string.Join(" ", new[] { avisoSuelo, avisoEtiqueta }
                                           .Where(x => !string.IsNullOrEmpty(x))),
                nextStep      = (fichasRooms.Count > 0 || fichasSuelos.Count > 0)
                                ? "Todo esto queda en el Deshacer de Revit. Acuérdate de guardar con Ctrl+S."
                                : null
            };
        }

        // ─── Contorno de un espacio ────────────────────────────────────────────
        private static SpatialElementBoundaryOptions OpcionesContorno(string donde)
        {
            // Maps the boundary argument, trimmed and case-insensitive, to where Revit measures
            // the contour. Null, empty or any unknown word falls to Finish.
            var op = new SpatialElementBoundaryOptions();
            switch ((donde ?? "").Trim().ToLowerInvariant())
            {
                case "center": op.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center; break;
                case "core":   op.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.CoreBoundary; break;
                default:       op.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish; break;
            }
            return op;
        }

        /// <summary>El primer bucle del contorno del recinto, o null si no es cerrado.</summary>
        private static CurveLoop Contorno(Room r, SpatialElementBoundaryOptions op)
        {
            try
            {
                // Revit returns one list of boundary segments per loop of the room.
                var loops = r.GetBoundarySegments(op);
                if (loops == null || loops.Count == 0) return null;
                var bucle = new CurveLoop();
                // Only loops[0] is copied, so any further loops of the room are left out of the
                // CurveLoop and of a floor built from it.
                foreach (var seg in loops[0])
                    bucle.Append(seg.GetCurve());
                // Fewer than three curves cannot enclose an area, so null is returned; a rectangle
                // gives four curves and passes. Any exception while reading or appending also
                // returns null.
                return bucle.NumberOfCurves() >= 3 ? bucle : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds one probe entry from a temporary room: its area, its perimeter as the summed
        /// length of the first boundary loop, and its location point in metres. Each part falls
        /// back on its own if reading throws: the centre becomes null and the perimeter 0. For
        /// example, a 4 m by 3 m region gives a perimeter of 14.0 and an area of 12.0.
        /// </summary>
        private static object FichaRegion(Room r, SpatialElementBoundaryOptions op)
        {
            // El punto de la habitación del sondeo; sirve para decirle al usuario «aquí hay un recinto».
            double[] centro = null;
            try
            {
                if (r.Location is LocationPoint lp)
                    centro = new[] { Math.Round(lp.Point.X * FT_TO_M, 3), Math.Round(lp.Point.Y * FT_TO_M, 3) };
            }
            catch { }
            double perimetro = 0;
            try
            {
                var bucle = Contorno(r, op);
                if (bucle != null)
                    foreach (var c in bucle)
                        perimetro += c.Length;
            }
            catch { }
            return new
            {
                areaM2      = Area(r),
                perimetroM  = Math.Round(perimetro * FT_TO_M, 3),
                centroM     = centro
            };
        }

        /// <summary>
        /// Builds the result entry for a created room. The name and number fall back instead of
        /// throwing if Revit cannot read them.
        /// </summary>
        private static object FichaRoom(Room r) => new
        {
            id     = r.Id.Value,
            nombre = NombreRoom(r),
            numero = SeguroStr(() => r.Number),
            areaM2 = Area(r)
        };

        /// <summary>
        /// Rounds to 3 decimals. Any exception while reading returns 0, so a 0 in the output can
        /// mean either an empty area or a failed read.
        /// </summary>
        private static double Area(Room r)
        {
            try { return Math.Round(r.Area * M2_POR_FT2, 3); } catch { return 0; }
        }

        /// <summary>
        /// Falls back to "Habitación" when the name is null or cannot be read, so every message has
        /// a label.
        /// </summary>
        private static string NombreRoom(Room r)
        {
            return SeguroStr(() => r.Name) ?? "Habitación";
        }

        // ─── Catálogo ──────────────────────────────────────────────────────────
        private static List<Room> RoomsDe(Document doc, Level level)
        {
            // Keeps only rooms on this level with a positive area. Unplaced or unenclosed rooms
            // report an area of 0 and are left out.
            return new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .Cast<SpatialElement>()
                .OfType<Room>()
                .Where(r => r.LevelId == level.Id && r.Area > 0)
                .ToList();
        }

        /// <summary>
        /// Lists all levels from the lowest elevation up, with elevations in metres.
        /// </summary>
        private static object Niveles(Document doc)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(Level))
                .Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new { id = l.Id.Value, nombre = l.Name, elevacionM = Math.Round(l.Elevation * FT_TO_M, 3) })
                .ToList();
        }

        /// <summary>
        /// Counts placed floors per type id, then lists every floor type with its count, most used
        /// first and ties by name ignoring case. For example, A with 3, B with 0 and C with 3 come
        /// out as A, C, B. Types with no placed floors still appear, with a count of 0.
        /// </summary>
        private static object TiposDeSuelo(Document doc)
        {
            var usos = new Dictionary<long, int>();
            foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors)
                                 .WhereElementIsNotElementType())
            {
                try
                {
                    long id = e.GetTypeId().Value;
                    // Adds one to the count, starting at 1 the first time an id is seen.
                    usos[id] = usos.TryGetValue(id, out var c) ? c + 1 : 1;
                }
                catch { }
            }
            return new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                .Cast<FloorType>()
                .Select(t => new { id = t.Id.Value, name = t.Name,
                                   placedCount = usos.TryGetValue(t.Id.Value, out var u) ? u : 0 })
                .OrderByDescending(x => x.placedCount)
                .ThenBy(x => x.name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Uses the same count and ordering as TiposDeSuelo but returns only the top type. If no
        /// floors are placed, that is the first type by name. It returns null only when no floor
        /// type exists.
        /// </summary>
        private static FloorType TipoSueloMasUsado(Document doc)
        {
            var usos = new Dictionary<long, int>();
            foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Floors)
                                 .WhereElementIsNotElementType())
            {
                try
                {
                    long id = e.GetTypeId().Value;
                    usos[id] = usos.TryGetValue(id, out var c) ? c + 1 : 1;
                }
                catch { }
            }
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                            .Cast<FloorType>().ToList();
            if (tipos.Count == 0) return null;
            return tipos.OrderByDescending(t => usos.TryGetValue(t.Id.Value, out var u) ? u : 0)
                        .ThenBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                        .First();
        }

        /// <summary>
        /// Room tag types are the family symbols in the room tag category.
        /// </summary>
        private static List<FamilySymbol> EtiquetasDe(Document doc)
        {
            // Las etiquetas de habitación viven en OST_RoomTags.
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol))
                .OfCategory(BuiltInCategory.OST_RoomTags)
                .Cast<FamilySymbol>()
                .ToList();
        }

        /// <summary>
        /// Builds «Family: Type», or just the type name when the family name is null or empty. This
        /// is the form BuscarTipoEtiqueta tries first and the form the results show.
        /// </summary>
        private static string NombreLargo(FamilySymbol fs)
        {
            try
            {
                string fam = fs.Family?.Name;
                return string.IsNullOrEmpty(fam) ? fs.Name : fam + ": " + fs.Name;
            }
            catch { return fs?.Name ?? ""; }
        }

        /// <summary>
        /// Counts placed room tags per tag type id; tags whose type cannot be read are skipped.
        /// </summary>
        private static Dictionary<long, int> UsosDeEtiqueta(Document doc)
        {
            var usos = new Dictionary<long, int>();
            foreach (var e in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_RoomTags)
                                 .WhereElementIsNotElementType())
            {
                try
                {
                    long id = e.GetTypeId().Value;
                    usos[id] = usos.TryGetValue(id, out var c) ? c + 1 : 1;
                }
                catch { }
            }
            return usos;
        }

        /// <summary>
        /// Uses the same ranking as the floor types. The family and type are also given separately,
        /// so either form can be sent back to the writer.
        /// </summary>
        private static object TiposDeEtiqueta(Document doc)
        {
            var usos = UsosDeEtiqueta(doc);
            return EtiquetasDe(doc)
                .Select(t => new
                {
                    id     = t.Id.Value,
                    name   = NombreLargo(t),
                    familia = SeguroStr(() => t.Family?.Name),
                    tipo    = t.Name,
                    placedCount = usos.TryGetValue(t.Id.Value, out var u) ? u : 0
                })
                .OrderByDescending(x => x.placedCount)
                .ThenBy(x => x.name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns the top tag type by placed count, with ties broken by the long name. It returns
        /// null only when no room tag family is loaded.
        /// </summary>
        private static FamilySymbol TipoEtiquetaMasUsado(Document doc)
        {
            var usos = UsosDeEtiqueta(doc);
            return EtiquetasDe(doc)
                .OrderByDescending(t => usos.TryGetValue(t.Id.Value, out var u) ? u : 0)
                .ThenBy(t => NombreLargo(t), StringComparer.CurrentCultureIgnoreCase)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns the first hit of three tries in order: the full «Family: Type» name and then the
        /// bare type name, both case-insensitive, and finally RevitMcpTypeTools.Contiene on the
        /// full name. If several types share a bare name, the first one the collector returns wins.
        /// </summary>
        private static FamilySymbol BuscarTipoEtiqueta(Document doc, string txt)
        {
            var todos = EtiquetasDe(doc);
            return todos.FirstOrDefault(t => string.Equals(NombreLargo(t), txt, StringComparison.CurrentCultureIgnoreCase))
                ?? todos.FirstOrDefault(t => string.Equals(t.Name, txt, StringComparison.CurrentCultureIgnoreCase))
                ?? todos.FirstOrDefault(t => RevitMcpTypeTools.Contiene(NombreLargo(t), txt));
        }

        /// <summary>
        /// Prefers the active view if it is a plan generated from this level. Otherwise it takes
        /// the first non-template plan of the level; it returns null if there is none, which turns
        /// tags off in the writer.
        /// </summary>
        private static ViewPlan VistaDePlanta(Document doc, Level level)
        {
            // La vista activa, si es de planta de este nivel; si no, la primera del nivel.
            try
            {
                if (doc.ActiveView is ViewPlan actual
                    && actual.GenLevel != null && actual.GenLevel.Id == level.Id)
                    return actual;
            }
            catch { }
            return new FilteredElementCollector(doc).OfClass(typeof(ViewPlan))
                .Cast<ViewPlan>()
                .FirstOrDefault(v => !v.IsTemplate && v.GenLevel != null && v.GenLevel.Id == level.Id);
        }

        /// <summary>
        /// Tries an exact, case-insensitive name first, then RevitMcpTypeTools.Contiene, and
        /// returns null if neither finds a type.
        /// </summary>
        private static FloorType BuscarTipoSuelo(Document doc, string txt)
        {
            var todos = new FilteredElementCollector(doc).OfClass(typeof(FloorType))
                            .Cast<FloorType>().ToList();
            return todos.FirstOrDefault(t => string.Equals(t.Name, txt, StringComparison.CurrentCultureIgnoreCase))
                ?? todos.FirstOrDefault(t => RevitMcpTypeTools.Contiene(t.Name, txt));
        }

        /// <summary>
        /// Resolves the level in this order: levelId, then levelName, then the active plan's level,
        /// then the lowest level.
        /// </summary>
        private static Level Nivel(Document doc, JObject a)
        {
            // An absent levelId becomes -1, and ids of 0 or below are ignored. An id that does not
            // resolve to a Level falls through to the name without any notice.
            long id = LongArg(a, "levelId", -1);
            if (id > 0 && doc.GetElement(new ElementId(id)) is Level porId)
                return porId;

            string nombre = StrArg(a, "levelName");
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level))
                            .Cast<Level>().ToList();
            if (niveles.Count == 0)
                throw new InvalidOperationException("Este modelo no tiene ningún nivel.");

            // A given name that matches nothing throws rather than falling back, so a mistyped
            // name never places rooms on a different level.
            if (!string.IsNullOrWhiteSpace(nombre))
            {
                var n = niveles.FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.CurrentCultureIgnoreCase))
                     ?? niveles.FirstOrDefault(x => RevitMcpTypeTools.Contiene(x.Name, nombre));
                if (n == null)
                    throw new ArgumentException("No encuentro el nivel «" + nombre + "» en este modelo.");
                return n;
            }

            try
            {
                // Without an id or a name, the active plan view's level wins; if the active view
                // is not a plan, the lowest level is used.
                if (doc.ActiveView is ViewPlan vp && vp.GenLevel != null)
                    return vp.GenLevel;
            }
            catch { }
            return niveles.OrderBy(x => x.Elevation).First();
        }

        /// <summary>
        /// El mensaje de la excepción, en lugar de su tipo: «Parameter cannot be read-only» es
        /// algo que el usuario puede corregir; «Autodesk.Revit.Exceptions.XxxException» no.
        /// </summary>
        private static string Corto(Exception ex)
        {
            // A null exception gives an empty string. Messages longer than 160 characters are cut
            // to 157 plus an ellipsis, so a 200-character message becomes 158 characters.
            string m = ex?.Message ?? "";
            return m.Length > 160 ? m.Substring(0, 157) + "…" : m;
        }

        /// <summary>
        /// Runs a getter and returns null if it throws, so one unreadable Revit property cannot
        /// abort a whole result.
        /// </summary>
        private static string SeguroStr(Func<string> f)
        {
            try { return f(); } catch { return null; }
        }

        // ─── Comunes ───────────────────────────────────────────────────────────
        private static Document Doc(UIApplication app)
        {
            // Every tool starts here, and a missing UI application, active UI document or document
            // gives the same exception.
            var doc = app?.ActiveUIDocument?.Document;
            if (doc == null)
                throw new InvalidOperationException("No hay ningún documento abierto en Revit.");
            return doc;
        }

        private static void RequireProject(Document doc)
        {
            // Rooms exist only in projects, so a family document is rejected before any lookup
            // runs.
            if (doc.IsFamilyDocument)
                throw new InvalidOperationException(
                    "Las habitaciones son de un proyecto, no del editor de familias.");
        }

        private static string StrArg(JObject a, string key) => RevitMcpTypeTools.StrArg(a, key);

        /// <summary>
        /// True only when the key exists and is not JSON null. This tells an omitted height apart
        /// from one that was given.
        /// </summary>
        private static bool TieneValor(JObject a, string key)
        {
            var t = a?[key];
            return t != null && t.Type != JTokenType.Null;
        }

        private static long LongArg(JObject a, string key, long def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Tries the direct JSON conversion first, then parses the token's text, and returns
            // def when both fail.
            try { return (long)t; } catch { return long.TryParse(t.ToString(), out var l) ? l : def; }
        }

        private static double DblArg(JObject a, string key, double def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // If the direct conversion throws, the text is parsed with the invariant culture, so
            // "-0.05" sent as a string still works; text that cannot be parsed gives def.
            try { return (double)t; }
            catch { return double.TryParse(t.ToString(), System.Globalization.NumberStyles.Any,
                                           System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : def; }
        }

        private static bool BoolArg(JObject a, string key, bool def)
        {
            var t = a?[key];
            if (t == null || t.Type == JTokenType.Null) return def;
            // Real booleans are read directly. Other tokens go through bool.TryParse on their
            // text, so "True" works, while 0 or 1 fall back to def.
            if (t.Type == JTokenType.Boolean) return (bool)t;
            return bool.TryParse(t.ToString(), out var b) ? b : def;
        }

        private static JProperty Prop(string name, string type, string description)
            => new JProperty(name, new JObject { ["type"] = type, ["description"] = description });

        /// <summary>
        /// Builds an object schema. "required" is written only for a non-empty array, and BuildAll
        /// always passes null.
        /// </summary>
        private static JObject Schema(string[] required, params JProperty[] props)
        {
            var properties = new JObject();
            foreach (var p in props) properties.Add(p);
            var schema = new JObject { ["type"] = "object", ["properties"] = properties };
            if (required != null && required.Length > 0)
                schema["required"] = new JArray(required);
            return schema;
        }
    }
}
