/*
 * Registers three MCP tools that work on one level: a read-only listing of wall types and host
 * counts, a tool that builds finishing walls against the side faces of chosen elements, and a tool
 * that deletes such walls. The create path first computes Tramo pieces without touching the model.
 * It reads each wall's side faces, or the vertical solid faces of other elements, splits them
 * where neighbouring walls meet the face, and lengthens or trims piece ends at perpendicular
 * crossings. It then creates one Revit wall per piece inside a single transaction and cuts door
 * and window openings into them. Each new wall is checked for contact with its face and for excess
 * length, and the whole transaction is rolled back on any failure unless force is set. All lengths
 * are handled in feet and converted from or to metres only at the inputs and outputs.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp;

/// <summary>
/// El botón «Muro» del tarrajeo, hecho DENTRO de Revit y no a base de cajas sueltas.
///
/// El anfitrión no se modifica nunca: ni uno. Del anfitrión se leen su <b>cara exterior</b>
/// e <b>interior</b> con <b>GetSideFaces</b>, que es la cara de verdad afectada por sus
/// <b>capas</b>.
///
/// Cada tarrajeo es un muro nuevo del tipo elegido, de una o dos capas por cara, que nace
/// PEGADO a esa cara y crece hacia fuera.
/// </summary>
internal static partial class RevitMcpTarrajeoTools
{
    /// <summary>
    /// Revit's internal length unit is the foot; multiplying by this gives metres, e.g. 10 ft
    /// becomes 3.048 m.
    /// </summary>
    private const double FT_TO_M = 0.3048;
    /// <summary>
    /// Inverse factor for metre inputs, e.g. an offset of 0.5 m becomes about 1.640 ft.
    /// </summary>
    private const double M_TO_FT = 1 / 0.3048;

    // Alcance de esquina: medio metro.
    private const double ALCANCE_ESQUINA_FT = 0.5 * M_TO_FT;

    /// <summary>
    /// Builds the tool list in a fixed order; each entry pairs a JSON input schema with the handler
    /// that Run calls, and IsWrite marks the two tools that change the model.
    /// </summary>
    public static System.Collections.Generic.List<McpTool> BuildAll()
    {
        return
        [
            new McpTool
            {
                // Read-only first step; its handler is ListTargets.
                Name = "list_tarrajeo_targets",
                IsWrite = false,
                Description =
                    "Paso 1 del botón «Muro» (tarrajeo): qué hay que tarrajear en un nivel. Sin " +
                    "'hostWallType' devuelve los tipos de muro que HAY en ese nivel (con cuántos " +
                    "y su espesor) para que el usuario elija el anfitrión y los dos tipos de " +
                    "tarrajeo. Con 'hostWallType' añade cuántos muros de ese tipo hay, su longitud " +
                    "total, cuántos vanos alojan y cuántos son curvos (esos no se pueden tarrajear " +
                    "en línea recta). No modifica nada.",
                InputSchema = Schema(null,
                    Prop("levelName", "string",
                        "Nivel a mirar (opcional; por defecto el de la vista activa)."),
                    Prop("levelId", "integer", "Id del nivel (alternativa a levelName)."),
                    Prop("hostWallType", "string",
                        "Tipo de muro anfitrión, para contar cuántos son (opcional).")),
                Run = ListTargets,
            },
            new McpTool
            {
                Name = "create_tarrajeo_walls",
                IsWrite = true,
                Description =
                    "Paso 2 del botón «Muro»: reviste el BORDE de los elementos que se le digan, " +
                    "creando muros pegados a sus caras. Vale para Muros, pero también para Pilares o " +
                    "Armazón estructural: la categoría se elige con 'category'. Se acota con 'where' " +
                    "(mismos filtros que quantity_takeoff): sin filtrar entra la categoría entera del " +
                    "nivel y eso casi nunca es lo que se quiere. Uno por cara: 'interiorTypeName' " +
                    "contra la cara interior y 'exteriorTypeName' contra la exterior (si solo se " +
                    "pasa uno, solo se hace esa cara). El tarrajeo nunca se mete dentro del " +
                    "anfitrión: nace en su cara y crece hacia fuera, con la línea de ubicación en " +
                    "«Cara de núcleo: interior». En las esquinas uno pasa y otro cede según " +
                    "'joinOrder', y en puertas y ventanas se abre el hueco del mismo ancho y altura " +
                    "que el vano. Devuelve cuántos se crearon por cara, cuántos vanos se recortaron, " +
                    "cuántas esquinas quedaron resueltas y cuáles no, con sus Ids.",
                InputSchema = Schema(null,
                    Prop("levelName", "string",
                        "Nivel donde se trabaja (opcional; por defecto el de la vista activa)."),
                    Prop("levelId", "integer", "Id del nivel (alternativa a levelName)."),
                    Prop("category", "string",
                        "QUÉ se reviste: Muros (por defecto), Pilares, Armazón estructural… la que " +
                        "devolvió list_type_categories. No es solo para muros."),
                    PropArr("where", "object",
                        "Filtros para acotar QUÉ elementos, igual que en quantity_takeoff: " +
                        "[{\"parameter\":\"Tipo\",\"values\":[\"Ladrillo 15\"]}]. Sin filtro entra la " +
                        "categoría entera del nivel, que casi nunca es lo que se quiere."),
                    Prop("hostWallType", "string",
                        "Atajo para la categoría Muros: equivale a filtrar por ese tipo (opcional)."),
                    Prop("interiorTypeName", "string",
                        "1ª capa de la cara INTERIOR: la que toca el ladrillo."),
                    Prop("interiorTypeName2", "string",
                        "2ª capa de la cara INTERIOR, encima de la primera (opcional): el acabado, " +
                        "el empaste…"),
                    Prop("exteriorTypeName", "string",
                        "1ª capa de la cara EXTERIOR: la que toca el ladrillo."),
                    Prop("exteriorTypeName2", "string",
                        "2ª capa de la cara EXTERIOR, encima de la primera (opcional)."),
                    Prop("offset", "number",
                        "Desfase de base respecto al nivel, en METROS (0 por defecto)."),
                    Prop("topOffset", "number",
                        "Desfase superior, en METROS (0 por defecto). Negativo para quedarse por " +
                        "debajo del anfitrión."),
                    Prop("joinOrder", "string",
                        "Quién pasa en las esquinas: 'x' (por defecto, pasan los horizontales) | 'y' " +
                        "(pasan los verticales) | 'none' (nadie se toca)."),
                    Prop("cutOpenings", "boolean",
                        "true por defecto: abre el hueco de puertas y ventanas en el tarrajeo."),
                    Prop("force", "boolean",
                        "false por defecto. Si sale mal, la tool se DESHACE SOLA y no deja nada " +
                        "puesto; con true lo deja igual, para poder mirarlo. No lo pongas salvo " +
                        "que el usuario lo pida.")),
                Run = CreateTarrajeoWalls,
            },
            new McpTool
            {
                Name = "delete_tarrajeo_walls",
                IsWrite = true,
                Description =
                    "Borra muros de tarrajeo creados antes: por 'ids' (lo que devolvió " +
                    "create_tarrajeo_walls) o por 'levelName' + 'typeNames'. Es para LIMPIAR lo que " +
                    "salió mal sin que el usuario tenga que deshacer nada a mano: si un tarrajeo " +
                    "quedó torcido, lo quitas tú y lo vuelves a hacer. Solo borra muros de los tipos " +
                    "indicados: nunca toca el anfitrión ni nada que no sea un muro.",
                InputSchema = Schema(null,
                    PropArr("ids", "integer",
                        "Ids de los muros a borrar (lo más seguro: son los que creaste)."),
                    Prop("levelName", "string", "Nivel donde limpiar (si no se pasan ids)."),
                    PropArr("typeNames", "string",
                        "Nombres de los tipos de tarrajeo a borrar de ese nivel (obligatorio si no " +
                        "se pasan ids).")),
                Run = DeleteTarrajeoWalls,
            },
        ];
    }

    // ------------------------------------------------------------------
    // 1. list_tarrajeo_targets
    // ------------------------------------------------------------------

    private static object ListTargets(UIApplication app, JObject a)
    {
        // ListTargets resolves the document, the project check and the level before counting
        // anything, so a missing document, a family document or an unknown level name aborts the
        // call.
        var doc = Doc(app);
        RequireProject(doc);
        var level = Nivel(doc, a);

        // Only walls whose own LevelId is this level are counted; walls on other levels never
        // appear in the per-type counts.
        var murosDelNivel = MurosDe(doc, level);

        // Keyed by the numeric type id, so a type with three placed walls on the level ends with
        // the value 3.
        var porTipo = new System.Collections.Generic.Dictionary<long, int>();
        foreach (var w in murosDelNivel)
        {
            var id = w.GetTypeId().Value;
            porTipo[id] = porTipo.TryGetValue(id, out var n) ? n + 1 : 1;
        }

        // Every wall type in the document is listed, not only those used on this level, and unused
        // ones report placedInLevel 0. Sorting puts the most used types first, then the thinner
        // ones, then orders by name ignoring case.
        var tipos = new FilteredElementCollector(doc).OfClass(typeof(WallType))
            .Cast<WallType>()
            .Select(t => new
            {
                typeId = t.Id.Value,
                name = t.Name,
                width = Math.Round(Ancho(t) * FT_TO_M, 4),
                placedInLevel = porTipo.TryGetValue(t.Id.Value, out var n) ? n : 0,
            })
            .OrderByDescending(x => x.placedInLevel).ThenBy(x => x.width).ThenBy(x => x.name,
                StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // The host summary is only built when hostWallType is given; otherwise hostSummary stays
        // null in the result.
        var host = StrArg(a, "hostWallType");
        object? resumenHost = null;
        if (!string.IsNullOrWhiteSpace(host))
        {
            // EsTipo accepts an exact name or a RevitMcpTypeTools.Contiene match, so one text can
            // select walls of several types.
            var deEseTipo = murosDelNivel.Where(w => EsTipo(w, host)).ToList();
            // Anything whose location is not a straight Line counts as curved, including a wall
            // that has no LocationCurve.
            var curvos = deEseTipo.Count(w => !((w.Location as LocationCurve)?.Curve is Line));
            double longitudFt = 0;
            int vanos = 0;
            foreach (var w in deEseTipo)
            {
                // The length sums every matching wall, curved ones included; a wall whose location
                // cannot be cast to LocationCurve adds nothing and raises no error.
                try { longitudFt += ((LocationCurve)w.Location).Curve.Length; } catch { }
                // Only doors and windows found by Vanos are counted.
                vanos += Vanos(doc, w).Count;
            }
            resumenHost = new
            {
                hostWallType = host,
                count = deEseTipo.Count,
                curvedCount = curvos,
                lengthM = Math.Round(longitudFt * FT_TO_M, 2),
                vanos,
            };
        }

        // Every level is returned with its elevation so the caller can pick another level on the
        // next call.
        return new
        {
            level = level.Name,
            levelId = level.Id.Value,
            wallsInLevel = murosDelNivel.Count,
            levels = Niveles(doc),
            wallTypes = tipos,
            hostSummary = resumenHost,
        };
    }

    // ------------------------------------------------------------------
    // 2. create_tarrajeo_walls — la herramienta de verdad
    // ------------------------------------------------------------------

    private static object CreateTarrajeoWalls(UIApplication app, JObject a)
    {
        // CreateTarrajeoWalls resolves the document, the project check and the level before any
        // layer argument is read.
        var doc = Doc(app);
        RequireProject(doc);
        var level = Nivel(doc, a);

        var hostType = StrArg(a, "hostWallType");
        var category = StrArg(a, "category");
        // When no category is given, the name "Muros" is passed to
        // RevitMcpTypeTools.BuscarCategoria.
        if (string.IsNullOrWhiteSpace(category)) category = "Muros";

        // The layer lists keep argument order, so index 0 is the layer touching the host. A blank
        // name is skipped, but an unknown name makes BuscarTipoMuro throw and stops the tool.
        var capasInt = new System.Collections.Generic.List<WallType>();
        foreach (var clave in new[] { "interiorTypeName", "interiorTypeName2" })
            if (BuscarTipoMuro(doc, StrArg(a, clave)) is { } t) capasInt.Add(t);
        var capasExt = new System.Collections.Generic.List<WallType>();
        foreach (var clave in new[] { "exteriorTypeName", "exteriorTypeName2" })
            if (BuscarTipoMuro(doc, StrArg(a, clave)) is { } t) capasExt.Add(t);

        // Without a layer on either side there would be no piece to build.
        if (capasInt.Count == 0 && capasExt.Count == 0)
            throw new ArgumentException(
                "Dime al menos una capa: 'interiorTypeName', 'exteriorTypeName' o las dos.");

        // La 1ª capa es la que toca el anfitrión.
        var tipoInterior = capasInt.FirstOrDefault();
        // Non-wall elements use only one layer of one side: the first interior layer when present,
        // otherwise the first exterior one.
        var tipoExterior = capasExt.FirstOrDefault();

        // Offsets arrive in metres and are kept in feet; Levantar adds them on top of the host's
        // own base and top offsets.
        double baseOffset = DblArg(a, "offset", 0) * M_TO_FT;
        double topOffset = DblArg(a, "topOffset", 0) * M_TO_FT;
        // Any value other than "none" or "y" behaves like "x", where horizontal pieces pass at
        // corners.
        var joinOrder = (StrArg(a, "joinOrder") ?? "x").Trim().ToLowerInvariant();
        bool cutOpenings = BoolArg(a, "cutOpenings", true);
        bool force = BoolArg(a, "force", false);

        // Los muros de ESTE nivel: son los vecinos que parten cada cara en tramos.
        var muros = MurosDe(doc, level);

        // Los elementos a revestir, según la categoría y los filtros.
        var anfitriones = Elegidos(doc, level, category, hostType, a["where"] as JArray);
        // An empty selection is reported as an error rather than an empty success, so no
        // transaction is opened.
        if (anfitriones.Count == 0)
            throw new InvalidOperationException(
                $"Ningún elemento de «{category}» en {level.Name} pasa ese filtro. No hay nada que revestir.");

        // Collects non-fatal notes: curved walls, approximate faces, failed creations and failed
        // openings. They are returned to the caller but do not cause a rollback.
        var problemas = new System.Collections.Generic.List<string>();

        // All pieces are computed before the transaction starts, so face reading and corner
        // solving see the model as it was before the call.
        var tramos = new System.Collections.Generic.List<Tramo>();
        foreach (var el in anfitriones)
        {
            // Walls are handled through their side faces, one pass per requested side; any other
            // element goes through its vertical solid faces with a single type.
            if (el is Wall w)
            {
                // Un muro curvo no se puede tarrajear en línea recta: se deja fuera y se avisa
                // por su Id.
                if (!((w.Location as LocationCurve)?.Curve is Line eje))
                {
                    // The wall gets no piece on either side; its id appears in problems.
                    problemas.Add($"muro {w.Id.Value}: es curvo, lo dejo fuera.");
                    continue;
                }
                // Each side pairs its label, the shell side asked from GetSideFaces and its layer
                // list; a side whose list is empty is skipped.
                var caras = new[]
                {
                    ("interior", ShellLayerType.Interior, capasInt),
                    ("exterior", ShellLayerType.Exterior, capasExt),
                };
                foreach (var (cara, capa, capas) in caras)
                {
                    if (capas.Count == 0) continue;
                    // muros holds every wall of the level, the host included; Libres skips the
                    // host by comparing ids.
                    tramos.AddRange(ArmarTramos(doc, w, eje, cara, capa, capas, muros, problemas));
                }
            }
            else
            {
                // Pilar, Armazón estructural o lo que sea de la categoría correspondiente.
                var tipoUnico = tipoInterior ?? tipoExterior;
                if (tipoUnico == null) continue;
                tramos.AddRange(TramosDeCaras(doc, el, tipoUnico, problemas));
            }
        }

        // En las esquinas cada tramo se alarga o se recorta hasta la cara del que lo cruza.
        int esquinasResueltas = (joinOrder == "none") ? 0 : JuntarEsquinas(tramos, joinOrder == "y");

        // Los extremos que quedaron sin cerrar.
        var abiertos = tramos.SelectMany(t => new[]
            {
                t.CerradoIni ? null : new { id = t.Host.Id.Value, cara = t.Cara, extremo = "inicio" },
                t.CerradoFin ? null : new { id = t.Host.Id.Value, cara = t.Cara, extremo = "fin" },
            })
            .Where(x => x != null).ToList();
        // Counts openings that were actually cut; it is reset to 0 if the transaction is rolled
        // back.
        int recortados = 0;

        // One entry for each created wall that fails the post-check; any entry causes a rollback
        // unless force is true.
        var fallos = new System.Collections.Generic.List<object>();
        bool confirmado = false;
        // One transaction wraps creation, openings and checks, so a rollback removes every wall
        // and opening made by this call.
        using (var t = new Transaction(doc, "ASTRAL · muros de tarrajeo"))
        {
            t.Start();

            foreach (var tramo in tramos)
            {
                // A piece whose creation throws is noted and keeps Creado null, so the opening and
                // check steps skip it.
                try { Levantar(doc, level, tramo, baseOffset, topOffset); }
                catch (Exception ex)
                {
                    // Host is null for non-wall pieces, so the id in the message then comes from
                    // Suelto.
                    problemas.Add($"tarrajeo {tramo.Cara} de {((Element?)tramo.Host ?? tramo.Suelto)?.Id.Value}: {Corto(ex)}");
                }
            }

            // Regenerating gives the new walls their geometry before openings are cut into them.
            doc.Regenerate();

            // Vanos on a null host fails inside its try and returns an empty list, so only pieces
            // made from walls receive openings.
            if (cutOpenings)
            {
                // Los vanos del anfitrión también tienen que agujerear su tarrajeo.
                foreach (var tramo in tramos.Where(x => x.Creado != null))
                    foreach (var vano in Vanos(doc, tramo.Host))
                        try
                        {
                            // Each opening is tried against every piece of its host; Agujerear
                            // returns false when the opening lies outside the piece's range.
                            if (Agujerear(doc, tramo, vano, level)) recortados++;
                        }
                        catch (Exception ex)
                        {
                            problemas.Add($"vano {vano.Id.Value} en {tramo.Cara}: {Corto(ex)}");
                        }

                doc.Regenerate();
            }

            // Se mira QUÉ ha salido antes de confirmar: cada muro tiene que quedar pegado a su
            // cara y no pasarse de largo. Si alguno sale mal se deshace todo, salvo con force.
            foreach (var tramo in tramos.Where(x => x.Creado != null))
            {
                // This is the point on the face at the piece's original start, before the corner
                // step moved T0.
                var p = tramo.Cara3D.GetEndPoint(0) + tramo.Cara3D.Direction * tramo.O0;
                // fuera is true when the created wall's centroid is not half its thickness out
                // from the face.
                bool fuera = !PegadoALaCara(tramo.Creado!, p, tramo.Fuera, tramo.Grosor);
                // extra is how much the corner step lengthened the piece; trimming gives a
                // negative value and never fails this check.
                double extra = (tramo.T1 - tramo.T0) - (tramo.O1 - tramo.O0);
                // The limit grows with thickness: for a 0.05 ft layer it is 0.6 ft plus 0.12 m
                // (about 0.394 ft), roughly 0.994 ft in all.
                bool sobrado = extra > 12 * tramo.Grosor + 0.12 * M_TO_FT;
                if (fuera || sobrado)
                    fallos.Add(new
                    {
                        Id = ((Element?)tramo.Host ?? tramo.Suelto)!.Id.Value,
                        Cara = tramo.Cara,
                        motivo = fuera ? "se mete dentro del anfitrión" : $"se pasa {Math.Round(extra * FT_TO_M, 3)} m de largo",
                    });
            }

            // With force the walls are kept even when fallos has entries, and those failures are
            // still reported.
            if (fallos.Count == 0 || force) { t.Commit(); confirmado = true; }
            else t.RollBack();
        }

        // Si se deshizo, no se cuenta nada como creado.
        var creadosAhora = confirmado
            ? tramos.Where(x => x.Creado != null).ToList()
            : new System.Collections.Generic.List<Tramo>();
        // After a rollback no opening remains, so the reported count must match that.
        if (!confirmado) recortados = 0;

        // Pieces from ArmarTramos and TramosDeCaras start with both ends marked closed, so
        // junctionsUnresolved can only list the ends of approximate pieces that no corner reached.
        return new
        {
            committed = confirmado,
            failures = fallos,
            deshecho = confirmado ? null : (object)
                $"NO dejé nada puesto: {fallos.Count} muro(s) habrían quedado mal, así que deshice " +
                "la operación entera. El modelo está como estaba.",
            level = level.Name,
            hostWallType = hostType,
            targetsHostMatched = anfitriones.Count,
            wallsCreated = creadosAhora.Count,
            interiorWallsCreated = creadosAhora.Count(x => x.Cara.StartsWith("interior", StringComparison.Ordinal)),
            exteriorWallsCreated = creadosAhora.Count(x => x.Cara.StartsWith("exterior", StringComparison.Ordinal)),
            interiorWallType = tipoInterior?.Name,
            exteriorWallType = tipoExterior?.Name,
            joinOrder,
            junctionsResolved = esquinasResueltas,
            junctionsUnresolved = abiertos,
            openingsCut = recortados,
            junctionsConventionSatisfied = creadosAhora.Count(x => x.ConvencionOk),
            createdTramoIds = creadosAhora.Select(x => x.Creado!.Id.Value).ToList(),
            problems = problemas,
            note = "Todo queda en el Deshacer de Revit. Acuérdate de guardar con Ctrl+S.",
        };
    }

    /// <summary>
    /// Lee la cara interior o exterior del muro y, desde ella, arma los tramos de cada capa: la
    /// 1ª pegada a la cara y las siguientes encima. Los muros vecinos parten cada cara en
    /// trozos. Si la cara no se puede leer se cae al método aproximado (eje + medio espesor) y
    /// queda apuntado en 'problemas'.
    /// </summary>
    private static System.Collections.Generic.List<Tramo> ArmarTramos(
        Document doc, Wall w, Line eje, string cara, ShellLayerType capa,
        System.Collections.Generic.List<WallType> capas, System.Collections.Generic.List<Wall> vecinos,
        System.Collections.Generic.List<string> problemas)
    {
        // Stays empty when no side face qualifies, and only then is the approximate method used at
        // the end.
        var salida = new System.Collections.Generic.List<Tramo>();

        var dir = eje.Direction;                      // dirección del eje
        var p0 = eje.GetEndPoint(0);                  // origen del eje
        // Wall.Orientation points to the exterior side, so it is negated for the interior face;
        // the wanted face's normal must agree with outRef.
        var outRef = w.Orientation.Normalize();       // hacia fuera SEGÚN el muro
        if (capa == ShellLayerType.Interior) outRef = -outRef;

        System.Collections.Generic.IList<Reference>? refs = null;
        // GetSideFaces may throw for some walls; refs then stays null and only the approximate
        // path runs.
        try { refs = HostObjectUtils.GetSideFaces(w, capa); }
        catch { /* se usa el método aproximado */ }

        if (refs != null)
        {
            foreach (var rf in refs)
            {
                PlanarFace? face = null;
                try { face = w.GetGeometryObjectFromReference(rf) as PlanarFace; }
                catch { }
                if (face == null) continue;

                XYZ n;
                // A dot product of at least 0.9 with outRef (within about 26 degrees) keeps only
                // faces on the requested side; a normal that cannot be normalised skips the face.
                try { n = face.FaceNormal.Normalize(); } catch { continue; }
                // Solo la cara que mira hacia el lado buscado.
                if (n.DotProduct(outRef) < 0.9) continue;

                // Desarrollo: de la menor a la mayor posición a lo largo del eje.
                double min = double.MaxValue, max = double.MinValue;
                // min and max are the extreme positions of the face's edge endpoints projected on
                // the axis direction, measured from the axis start, so they give the face's extent
                // along the wall.
                try
                {
                    foreach (EdgeArray lazo in face.EdgeLoops) foreach (Edge arista in lazo)
                    {
                        var curva = arista.AsCurve();
                        if (curva == null) continue;
                        foreach (var pt in new[] { curva.GetEndPoint(0), curva.GetEndPoint(1) })
                        {
                            var t = (pt - p0).DotProduct(dir);
                            if (t < min) min = t;
                            if (t > max) max = t;
                        }
                    }
                }
                catch { continue; }
                // 0.01 ft is about 3 mm.
                if (max - min < 0.01) continue;   // cara de canto, sin longitud útil

                double desfase;
                // This is the signed distance from the axis start to the face plane along its
                // normal, i.e. how far the face lies from the location line.
                try { desfase = (face.Origin - p0).DotProduct(n); }
                catch { continue; }

                // Las capas se apilan hacia FUERA desde la cara: la 1ª toca el ladrillo y la 2ª
                // queda justo encima de ella.
                double acumulado = 0;
                // Example: with the face at 0.25 ft, a first layer of 0.05 ft and a second of 0.02
                // ft, layer 1's line sits at 0.25 ft and layer 2's at 0.30 ft, on top of layer 1.
                for (int k = 0; k < capas.Count; k++)
                {
                    var capaTipo = capas[k];
                    var d = desfase + acumulado;
                    // acumulado now includes this layer's width and goes to Libres as the extra
                    // gap left around each neighbour.
                    acumulado += Ancho(capaTipo);

                    // The face line is parallel to the axis and starts level with the axis start,
                    // so the min and max positions apply to it unchanged.
                    var linea = Line.CreateBound(p0 + n * d, eje.GetEndPoint(1) + n * d);
                    // Each free interval becomes one piece whose current and original extents
                    // start equal, with both ends marked closed.
                    foreach (var (tA, tB) in Libres(w, eje, n, min, max, vecinos, acumulado))
                        salida.Add(new Tramo
                        {
                            Host = w, Cara = cara + "-" + (k + 1), Cara3D = linea, Fuera = n,
                            Tipo = capaTipo, Grosor = Ancho(capaTipo),
                            T0 = tA, T1 = tB, O0 = tA, O1 = tB,
                            Horizontal = Math.Abs(dir.X) >= Math.Abs(dir.Y),
                            CerradoIni = true, CerradoFin = true,
                        });
                }
            }
        }

        // The fallback builds only the first layer, so a second layer is not created when the
        // faces cannot be read.
        if (salida.Count == 0 && ArmarTramoAproximado(doc, w, eje, cara, capa, capas[0], problemas) is { } ap)
            salida.Add(ap);

        return salida;
    }

    /// <summary>
    /// Los elementos a los que se les pone el tarrajeo: todos los de la categoría en ese nivel,
    /// filtrados por atributos con la misma lógica del resto del plugin. Si viene un tipo de
    /// muro en concreto, los muros se acotan también por él.
    /// </summary>
    private static System.Collections.Generic.List<Element> Elegidos(
        Document doc, Level level, string categoria, string? tipoMuro, JArray? filtrosJson)
    {
        // An unknown category name is an error; LeerFiltros turns the 'where' array into the
        // filters that RevitMcpTakeoffTools.Pasa evaluates.
        var cat = RevitMcpTypeTools.BuscarCategoria(doc, categoria);
        if (cat == null)
            throw new ArgumentException("No encuentro la categoría «" + categoria + "» en este modelo.");
        var filtros = RevitMcpTakeoffTools.LeerFiltros(filtrosJson);

        var salida = new System.Collections.Generic.List<Element>();
        // Only instances are collected; element types are excluded.
        foreach (var el in new FilteredElementCollector(doc).OfCategoryId(cat.Id).WhereElementIsNotElementType())
        {
            if (el == null) continue;
            try
            {
                // The element's own LevelId is used first, then its reference-level parameter. An
                // element whose level still cannot be found, or whose check throws, is kept rather
                // than dropped.
                var lvl = el.LevelId;
                // Sin nivel propio (armazón estructural): el de referencia.
                if (lvl == null || lvl == ElementId.InvalidElementId)
                    lvl = el.get_Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM)?.AsElementId();
                if (lvl != null && lvl != ElementId.InvalidElementId && lvl != level.Id) continue;
            }
            catch { }
            // The host type shortcut narrows only walls; elements of other classes ignore it.
            if (!string.IsNullOrWhiteSpace(tipoMuro) && el is Wall wt && !EsTipo(wt, tipoMuro)) continue;
            if (RevitMcpTakeoffTools.Pasa(doc, el, filtros)) salida.Add(el);
        }
        return salida;
    }

    /// <summary>
    /// El tarrajeo de un elemento que no es muro: se toman las caras planas verticales de sus
    /// sólidos y cada una da un tramo a la cota más baja de esa cara, hacia fuera de ella.
    /// </summary>
    private static System.Collections.Generic.List<Tramo> TramosDeCaras(
        Document doc, Element el, WallType tipo, System.Collections.Generic.List<string> problemas)
    {
        // Any exception while reading geometry ends this element with the pieces gathered so far
        // and adds a note.
        var salida = new System.Collections.Generic.List<Tramo>();
        try
        {
            // Fine detail is asked for and no references are computed, since only geometry is
            // measured.
            var opt = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Fine };
            var geo = el.get_Geometry(opt);
            if (geo == null) return salida;

            foreach (var solido in Solidos(geo))
            {
                foreach (Face f in solido.Faces)
                {
                    if (f is not PlanarFace pf) continue;
                    XYZ n;
                    try { n = pf.FaceNormal.Normalize(); } catch { continue; }
                    // |n.Z| above 0.15 rejects tops, bottoms and faces tilted more than about 8.6
                    // degrees from vertical.
                    if (Math.Abs(n.Z) > 0.15) continue;   // solo las caras verticales

                    // Dirección de la cara en planta y su desarrollo a lo largo de ella.
                    var dir = new XYZ(-n.Y, n.X, 0).Normalize();
                    // dir, computed just above, is the normal turned 90 degrees in plan, so it
                    // runs along the face; for n = (1,0,0) it is (0,1,0).
                    var origen = pf.Origin;
                    // zMin is the lowest edge point of the face and becomes the height of the
                    // piece's line.
                    double min = double.MaxValue, max = double.MinValue, zMin = double.MaxValue;
                    foreach (EdgeArray lazo in pf.EdgeLoops)
                        foreach (Edge arista in lazo)
                        {
                            var curva = arista.AsCurve();
                            if (curva == null) continue;
                            foreach (var pt in new[] { curva.GetEndPoint(0), curva.GetEndPoint(1) })
                            {
                                var t = (pt - origen).DotProduct(dir);
                                if (t < min) min = t;
                                if (t > max) max = t;
                                if (pt.Z < zMin) zMin = pt.Z;
                            }
                        }
                    // 0.03 ft is about 9 mm.
                    if (max - min < 0.03) continue;   // cara sin longitud útil

                    // This line is one foot long and only fixes the origin and direction; T0 and
                    // T1 carry the real extent, measured from pf.Origin.
                    var linea = Line.CreateBound(new XYZ(origen.X, origen.Y, zMin),
                        new XYZ(origen.X + dir.X, origen.Y + dir.Y, zMin));
                    // Host stays null for these pieces, and Suelto keeps the element for messages
                    // and failure ids.
                    salida.Add(new Tramo
                    {
                        Host = null!, Cara = "cara", Cara3D = linea, Fuera = n, Tipo = tipo, Grosor = Ancho(tipo),
                        T0 = min, T1 = max, O0 = min, O1 = max,
                        Horizontal = Math.Abs(dir.X) >= Math.Abs(dir.Y),
                        CerradoIni = true, CerradoFin = true, Suelto = el,
                    });
                }
            }
        }
        catch (Exception ex)
        {
            problemas.Add($"elemento {el.Id.Value}: {Corto(ex)}");
        }
        return salida;
    }

    /// <summary>
    /// Yields solids with positive volume, both top-level ones and those one level down inside
    /// geometry instances, the latter in model coordinates via GetInstanceGeometry.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Solid> Solidos(GeometryElement geo)
    {
        foreach (var obj in geo)
        {
            if (obj is Solid s && s.Volume > 1e-6) { yield return s; continue; }
            if (obj is GeometryInstance gi)
            {
                var inInst = gi.GetInstanceGeometry();
                if (inInst == null) continue;
                foreach (var obj2 in inInst)
                    if (obj2 is Solid si && si.Volume > 1e-6) yield return si;
            }
        }
    }

    /// <summary>
    /// Los trozos del desarrollo `[min, max]` que quedan por tarrajear en la cara: se le restan
    /// los muros vecinos que llegan hasta ella por este lado. Los trozos de menos de 3 cm se
    /// descartan.
    /// </summary>
    private static System.Collections.Generic.List<(double A, double B)> Libres(
        Wall w, Line eje, XYZ fuera, double min, double max, System.Collections.Generic.List<Wall>? vecinos,
        double grosorPiel)
    {
        // Starts with the whole face range; with no neighbour list that range is returned as is,
        // without the 30 mm filter.
        var trozos = new System.Collections.Generic.List<(double, double)> { (min, max) };
        if (vecinos == null) return trozos;

        var dir = eje.Direction;
        var p0 = eje.GetEndPoint(0);
        // Half the host thickness; it stays 0 if Width throws.
        double medio = 0;
        try { medio = w.Width / 2; }
        catch { }

        // Only straight neighbour walls with positive width are considered; the host itself is
        // skipped.
        foreach (var v in vecinos)
        {
            if (v == null || v.Id == w.Id) continue;
            Line? ev;
            try { ev = (v.Location as LocationCurve)?.Curve as Line; } catch { continue; }
            if (ev == null) continue;
            double vGrosor;
            try { vGrosor = v.Width; } catch { continue; }
            if (vGrosor <= 0) continue;

            // Los dos extremos del vecino: si uno llega al anfitrión y el otro queda hacia
            // fuera de la cara, el vecino corta la cara.
            for (int i = 0; i < 2; i++)
            {
                // Each endpoint of the neighbour is tested in turn, with the opposite endpoint
                // showing which side the neighbour leaves towards.
                var pv = ev.GetEndPoint(i);
                var otro = ev.GetEndPoint(1 - i);
                // t is the endpoint's position along the host axis and dist its perpendicular
                // distance from it in plan, computed as a 2D cross product.
                var rel = pv - p0;
                double t = rel.DotProduct(dir);
                double dist = Math.Abs(rel.X * dir.Y - rel.Y * dir.X);
                // The endpoint must lie within half the host width plus the neighbour width from
                // the axis.
                if (dist > medio + vGrosor) continue;                      // lejos del eje
                if (t < min - vGrosor || t > max + vGrosor) continue;      // fuera de los extremos del anfitrión
                // The far end must lie on the outward side of this face; a neighbour leaving from
                // the other side cuts the opposite face instead.
                if ((otro - p0).DotProduct(fuera) <= 0) continue;          // el vecino está al otro lado

                // The gap is the neighbour width plus the layer stack on each side; e.g. a 0.5 ft
                // neighbour ending at t = 8 with a 0.05 ft stack removes 7.70 to 8.30.
                var inicio = t - vGrosor / 2 - grosorPiel;
                var fin = t + vGrosor / 2 + grosorPiel;
                // 10 mm is about 0.033 ft; a gap touching either end of the range is left in
                // place.
                if (inicio <= min + 10 / 304.8 || fin >= max - 10 / 304.8) continue;  // toca un extremo: de eso se ocupan las esquinas

                trozos = Restar(trozos, inicio, fin);
            }
        }
        // Pieces of 30 mm or less (about 0.098 ft) are dropped.
        return trozos.Where(x => x.Item2 - x.Item1 > 30 / 304.8).ToList();
    }

    /// <summary>
    /// Removes [a, b] from each interval; e.g. [(0, 5)] minus [2, 3] gives [(0, 2), (3, 5)], and an
    /// interval fully inside [a, b] disappears.
    /// </summary>
    private static System.Collections.Generic.List<(double A, double B)> Restar(
        System.Collections.Generic.List<(double A, double B)> trozos, double a, double b)
    {
        var salida = new System.Collections.Generic.List<(double, double)>();
        foreach (var t in trozos)
        {
            // An interval that does not overlap is kept whole; an overlapping one keeps only the
            // parts left of a and right of b.
            if (b <= t.Item1 || a >= t.Item2) { salida.Add(t); continue; }
            if (a > t.Item1) salida.Add((t.Item1, a));
            if (b < t.Item2) salida.Add((b, t.Item2));
        }
        return salida;
    }

    /// <summary>
    /// El método aproximado: el eje del anfitrión desplazado medio espesor hacia la cara. Es
    /// menos fino que la geometría, por eso solo se usa cuando esta falla.
    /// </summary>
    private static Tramo? ArmarTramoAproximado(
        Document doc, Wall w, Line eje, string cara, ShellLayerType capa, WallType tipo,
        System.Collections.Generic.List<string> problemas)
    {
        XYZ fuera;
        double grosor;
        // Any failure reading orientation or width returns null, so the wall gets no piece on this
        // side; otherwise the note is added before the line is built.
        try
        {
            var pared = w.Orientation.Normalize();
            fuera = capa == ShellLayerType.Exterior ? pared : -pared;
            grosor = w.Width / 2;
            problemas.Add($"muro {w.Id.Value} ({cara}): no pude leer su cara, uso el eje y medio espesor.");
        }
        catch { return null; }
        // The face is placed half the host width from the location line, along the side's outward
        // direction.
        var linea = Line.CreateBound(
            eje.GetEndPoint(0) + fuera * grosor,
            eje.GetEndPoint(1) + fuera * grosor);
        var dir = linea.Direction;
        // Both ends keep the default false for closed, so any end no corner reaches is listed in
        // junctionsUnresolved.
        return new Tramo
        {
            Host = w, Cara = cara, Cara3D = linea, Fuera = fuera, Tipo = tipo, Grosor = Ancho(tipo), T0 = 0, T1 = linea.Length, O0 = 0,
            O1 = linea.Length, Horizontal = Math.Abs(dir.X) >= Math.Abs(dir.Y)
        };
    }

    // ------------------------------------------------------------------
    // Esquinas
    // ------------------------------------------------------------------

    /// <summary>
    /// Dentro de cada cara, cada tramo que se cruza con uno perpendicular cerca de sus extremos
    /// se alarga o se recorta hasta la cara del otro: pasan los horizontales o, con
    /// <paramref name="pasanVerticales"/>, los verticales. Devuelve cuántos extremos se movieron.
    /// </summary>
    private static int JuntarEsquinas(System.Collections.Generic.List<Tramo> tramos, bool pasanVerticales)
    {
        int resueltas = 0;
        // Grouping by the Cara label means only pieces of the same side and layer meet, e.g.
        // "interior-1" with "interior-1".
        foreach (var grupo in tramos.GroupBy(t => t.Cara))
        {
            var lista = grupo.ToList();
            // El eje de cada tarrajeo: la cara desplazada medio grosor hacia fuera.
            var ejes = lista.ToDictionary(x => x, x => Desplazar(x.Cara3D, x.Fuera * (x.Grosor / 2)));
            // ejes, built above, holds each piece's new wall axis, half its thickness out from its
            // face; crossings are computed on those axes.
            foreach (var t in lista)
            {
                // With pasanVerticales false, horizontal pieces pass and vertical ones yield; with
                // true it is the reverse.
                bool pasa = t.Horizontal != pasanVerticales;   // el que pasa
                foreach (var otro in lista)
                {
                    // Only pairs of opposite orientation are tested, so parallel runs never join
                    // here.
                    if (otro == t || otro.Horizontal == t.Horizontal) continue;
                    // sA and sB are distances along each axis from its start, the same measure as
                    // T and O since the shift is perpendicular to the line.
                    if (!Cruce(ejes[t], ejes[otro], out var sA, out var sB)) continue;

                    // Example: with thicknesses up to 0.05 ft, the reach is 0.2 ft plus 50 mm
                    // (about 0.164 ft), about 0.364 ft.
                    double alcance = 4 * Math.Max(t.Grosor, otro.Grosor) + 50 / 304.8;
                    bool cercaIni = Math.Abs(sA - t.O0) <= alcance;
                    bool cercaFin = Math.Abs(sA - t.O1) <= alcance;
                    // The crossing must be near an end of the other piece and near at least one
                    // end of this one, otherwise the pieces cross in their middles and are left
                    // alone.
                    if (!(Math.Abs(sB - otro.O0) <= alcance || Math.Abs(sB - otro.O1) <= alcance)) continue;
                    if (!cercaIni && !cercaFin) continue;

                    // A passing end goes half the other's thickness beyond the crossing and a
                    // yielding end stops half a thickness short; e.g. at sA = 10 with a 0.06 ft
                    // other piece, 10.03 versus 9.97.
                    double medio = pasa ? otro.Grosor / 2 : -otro.Grosor / 2;
                    // When both ends are within reach, only the start is moved.
                    if (cercaIni)
                    {
                        double nuevo = sA - medio;
                        // The move is kept only if the piece stays longer than 0.001 ft; each
                        // moved end counts once, so one corner can add two.
                        if (nuevo < t.T1 - 0.001) { t.T0 = nuevo; t.CerradoIni = true; resueltas++; }
                    }
                    else
                    {
                        double nuevo = sA + medio;
                        if (nuevo > t.T0 + 0.001) { t.T1 = nuevo; t.CerradoFin = true; resueltas++; }
                    }
                }
            }
        }
        return resueltas;
    }

    /// <summary>Cruce en planta de dos rectas: la posición a lo largo de cada una.</summary>
    private static bool Cruce(Line a, Line b, out double sA, out double sB)
    {
        // Example: a from (0,0) along (1,0) and b from (3,-1) along (0,1) give det = 1, sA = 3 and
        // sB = 1, the point (3,0).
        sA = 0;
        sB = 0;
        var pa = a.GetEndPoint(0);
        var da = a.Direction;
        var pb = b.GetEndPoint(0);
        var db = b.Direction;
        double det = da.X * db.Y - da.Y * db.X;
        // For parallel lines both outputs stay 0.
        if (Math.Abs(det) < 1e-9) return false;   // paralelas
        sA = ((pb.X - pa.X) * db.Y - (pb.Y - pa.Y) * db.X) / det;
        sB = ((pb.X - pa.X) * da.Y - (pb.Y - pa.Y) * da.X) / det;
        return true;
    }

    /// <summary>
    /// Translates both endpoints by v, keeping direction and length.
    /// </summary>
    private static Line Desplazar(Line l, XYZ v)
        => Line.CreateBound(l.GetEndPoint(0) + v, l.GetEndPoint(1) + v);

    // ------------------------------------------------------------------
    // Creación del muro
    // ------------------------------------------------------------------

    /// <summary>
    /// Crea el muro de un tramo, pegado a su cara y hacia fuera, con la línea de ubicación en
    /// «Cara de núcleo: interior» si así sigue pegado, y con la altura y los desfases del anfitrión.
    /// </summary>
    private static void Levantar(Document doc, Level level, Tramo t, double baseOff, double topOff)
    {
        // Pieces of 0.0001 ft or less are skipped and keep Creado null.
        if (t.T1 - t.T0 <= 1e-4) return;

        var dir = t.Cara3D.Direction;
        var p0 = t.Cara3D.GetEndPoint(0);
        // puntoCara is the face point at the current start and is the reference for every contact
        // check below.
        var puntoCara = p0 + dir * t.T0;
        var medio = t.Fuera * (t.Grosor / 2);
        // The new axis sits half the layer's thickness out from the face, so with the wall centred
        // on it one side touches the face.
        var eje = Line.CreateBound(p0 + dir * t.T0 + medio, p0 + dir * t.T1 + medio);

        // For non-wall pieces Host is null, and AlturaDe then falls back to 3 m.
        double alto = AlturaDe(t.Host);
        // Created with zero base offset, no flip and as non-structural; height constraints and
        // offsets are set at the end.
        var muro = Wall.Create(doc, eje, t.Tipo.Id, level.Id, alto, 0, false, false);
        try
        {
            // Joins are disallowed at both ends so automatic end joins do not reshape the lengths
            // set by JuntarEsquinas.
            WallUtils.DisallowWallJoinAtEnd(muro, 0);
            WallUtils.DisallowWallJoinAtEnd(muro, 1);
        }
        catch { }
        // Regeneration is needed before Orientation and the solid used by the contact check
        // reflect the new wall.
        doc.Regenerate();

        // Si sale del revés se voltea, y si volteado ya no queda pegado, se deja como estaba.
        try
        {
            // The wall is flipped when its exterior points back toward the host, and flipped back
            // if the flip loses contact with the face.
            if (muro.Orientation != null && muro.Orientation.DotProduct(t.Fuera) < 0)
            {
                muro.Flip();
                doc.Regenerate();
                if (!PegadoALaCara(muro, puntoCara, t.Fuera, t.Grosor))
                {
                    muro.Flip();
                    doc.Regenerate();
                }
            }
        }
        catch { }

        // Línea de ubicación en «Cara de núcleo: interior»; si con ella se despega, se vuelve atrás.
        try
        {
            // WALL_KEY_REF_PARAM is the location line parameter; its old value is kept so it can
            // be restored.
            var ubicacion = muro.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM);
            if (ubicacion != null && !ubicacion.IsReadOnly)
            {
                int antes = ubicacion.AsInteger();
                ubicacion.Set((int)WallLocationLine.CoreInterior);
                doc.Regenerate();
                // ConvencionOk is set only when the core-interior location line keeps the contact,
                // and it feeds junctionsConventionSatisfied.
                if (PegadoALaCara(muro, puntoCara, t.Fuera, t.Grosor))
                    t.ConvencionOk = true;
                else
                {
                    ubicacion.Set(antes);
                    doc.Regenerate();
                }
            }
        }
        catch { }

        // For a null host CopiarRemate fails inside its try and does nothing, and BaseDe and TopDe
        // return 0, so only the user offsets apply.
        CopiarRemate(t.Host, muro);
        Fijar(muro, BuiltInParameter.WALL_BASE_OFFSET, BaseDe(t.Host) + baseOff);
        Fijar(muro, BuiltInParameter.WALL_TOP_OFFSET, TopDe(t.Host) + topOff);
        // Setting Creado marks success; openings, checks and counts all rely on it.
        t.Creado = muro;
    }

    /// <summary>
    /// El muro está pegado a la cara si su centro queda a medio grosor de ella, hacia fuera.
    /// Si no se puede medir, se da por bueno.
    /// </summary>
    private static bool PegadoALaCara(Wall w, XYZ puntoCara, XYZ fuera, double grosor)
    {
        // Any failure to measure, including a missing solid, counts as in contact, so such walls
        // pass the checks.
        try
        {
            var centro = Centroide(w);
            if (centro == null) return true;
            // Example: for 0.06 ft the centroid's distance out from the face must be 0.03 ft give
            // or take 0.02, i.e. between 0.01 and 0.05 ft.
            return Math.Abs((centro - puntoCara).DotProduct(fuera) - grosor / 2) < grosor / 3;
        }
        catch { return true; }
    }

    /// <summary>
    /// Returns the centroid of the first solid with positive volume at coarse detail, or null when
    /// there is none or reading fails.
    /// </summary>
    private static XYZ? Centroide(Wall w)
    {
        try
        {
            var opt = new Options { ComputeReferences = false, DetailLevel = ViewDetailLevel.Coarse };
            var geo = w.get_Geometry(opt);
            if (geo == null) return null;
            foreach (var obj in geo)
                if (obj is Solid s && s.Volume > 1e-6) return s.ComputeCentroid();
        }
        catch { }
        return null;
    }

    /// <summary>Altura sin restricciones del anfitrión; 3 m si no tiene.</summary>
    private static double AlturaDe(Wall host)
    {
        var p = host?.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        double alto = p != null && p.HasValue ? p.AsDouble() : 0;
        // Heights of 0.001 ft or less count as missing and become 3 m, about 9.84 ft.
        return alto > 0.001 ? alto : 3 * M_TO_FT;
    }

    private static double BaseDe(Wall host) => Leer(host, BuiltInParameter.WALL_BASE_OFFSET);

    private static double TopDe(Wall host) => Leer(host, BuiltInParameter.WALL_TOP_OFFSET);

    /// <summary>
    /// Returns 0 for a null element, a missing parameter, an empty value or a parameter not stored
    /// as a double.
    /// </summary>
    private static double Leer(Element e, BuiltInParameter bip)
    {
        var p = e?.get_Parameter(bip);
        if (p == null || !p.HasValue || p.StorageType != StorageType.Double) return 0;
        return p.AsDouble();
    }

    /// <summary>Copia del anfitrión la restricción superior y la altura sin restricciones.</summary>
    private static void CopiarRemate(Wall host, Wall nuevo)
    {
        try
        {
            var arribaHost = host.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            var arribaNuevo = nuevo.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE);
            // The top constraint is copied as an element id only when the host stores it that way
            // and the new wall's parameter is writable.
            if (arribaHost != null && arribaNuevo != null && !arribaNuevo.IsReadOnly
                && arribaHost.StorageType == StorageType.ElementId)
                arribaNuevo.Set(arribaHost.AsElementId());

            var altoHost = host.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            var altoNuevo = nuevo.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
            // The unconnected height is copied only when the host has a value.
            if (altoHost != null && altoNuevo != null && !altoNuevo.IsReadOnly && altoHost.HasValue)
                altoNuevo.Set(altoHost.AsDouble());
        }
        catch { }
    }

    /// <summary>
    /// Missing or read-only parameters are skipped and exceptions are swallowed, so a failed set
    /// leaves the wall as it was.
    /// </summary>
    private static void Fijar(Element e, BuiltInParameter bip, double v)
    {
        try
        {
            var p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly) p.Set(v);
        }
        catch { }
    }

    /// <summary>
    /// Integer overload with the same behaviour for integer-stored parameters.
    /// </summary>
    private static void Fijar(Element e, BuiltInParameter bip, int v)
    {
        try
        {
            var p = e.get_Parameter(bip);
            if (p != null && !p.IsReadOnly) p.Set(v);
        }
        catch { }
    }

    #region Vanos

    /// <summary>Las puertas y ventanas alojadas en el muro.</summary>
    private static System.Collections.Generic.List<FamilyInstance> Vanos(Document doc, Wall host)
    {
        var salida = new System.Collections.Generic.List<FamilyInstance>();
        try
        {
            // FindInserts is asked for rectangular openings, embedded walls and shared embedded
            // inserts but not shadows; only doors and windows are kept below.
            foreach (var id in host.FindInserts(true, false, true, true))
            {
                if (doc.GetElement(id) is not FamilyInstance fi) continue;
                var catId = fi.Category?.Id.Value ?? 0L;
                if (catId == (long)BuiltInCategory.OST_Doors || catId == (long)BuiltInCategory.OST_Windows)
                    salida.Add(fi);
            }
        }
        catch { }
        // Any failure returns whatever was gathered, possibly an empty list.
        return salida;
    }

    /// <summary>
    /// Abre en el tarrajeo el mismo hueco que el vano tiene en el anfitrión: mismo ancho y
    /// altura, desde el nivel más el antepecho.
    /// </summary>
    private static bool Agujerear(Document doc, Tramo t, FamilyInstance vano, Level level)
    {
        // Only point-located instances can be placed on the face line.
        if (vano.Location as LocationPoint is not { } loc) return false;

        double ancho = MedidaVano(vano, true);
        double alto = MedidaVano(vano, false);
        // A zero width or height means no rectangle can be cut.
        if (ancho <= 1e-4 || alto <= 1e-4) return false;

        // The sill height is 0 when the parameter is missing.
        double antepecho = Leer(vano, BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM);

        var eje = t.Cara3D;
        var dir = eje.Direction;
        var p0 = eje.GetEndPoint(0);

        // pos is the opening's position along the piece's face line, from its start.
        double pos = (loc.Point - p0).DotProduct(dir);
        // Openings up to one width beyond either end of the piece are still cut.
        if (pos < t.T0 - ancho || pos > t.T1 + ancho) return false; // el vano no cae en este tramo

        var c = p0 + dir * pos;
        // The bottom is the level elevation plus the sill, independent of the host's base offset.
        double z = level.Elevation + antepecho;
        // p1 and p2 are opposite corners of a rectangle centred on pos; e.g. pos 5 ft and width 3
        // ft span 3.5 to 6.5 ft.
        var p1 = new XYZ(c.X - dir.X * ancho / 2, c.Y - dir.Y * ancho / 2, z);
        var p2 = new XYZ(c.X + dir.X * ancho / 2, c.Y + dir.Y * ancho / 2, z + alto);
        // Returns whether Revit returned an opening element.
        return doc.Create.NewOpening(t.Creado, p1, p2) != null;
    }

    #endregion

    // ------------------------------------------------------------------

    /// <summary>Todos los muros de un nivel.</summary>
    private static System.Collections.Generic.List<Wall> MurosDe(Document doc, Level level)
        => new FilteredElementCollector(doc).OfClass(typeof(Wall)).Cast<Wall>()
            .Where(w => w.LevelId == level.Id).ToList();

    /// <summary>
    /// Matches the wall's type name exactly ignoring case or through RevitMcpTypeTools.Contiene;
    /// any error gives false.
    /// </summary>
    private static bool EsTipo(Wall w, string txt)
    {
        try
        {
            var nombre = (w.Document.GetElement(w.GetTypeId()) as WallType)?.Name ?? "";
            return string.Equals(nombre, txt, StringComparison.CurrentCultureIgnoreCase)
                || RevitMcpTypeTools.Contiene(nombre, txt);
        }
        catch { return false; }
    }

    /// <summary>Grosor del tipo de muro, en pies.</summary>
    private static double Ancho(WallType t)
    {
        // Width in feet; 0 if reading it throws.
        try { return t.Width; } catch { return 0; }
    }

    /// <summary>
    /// Blank text gives null; otherwise an exact case-insensitive match wins over the first
    /// Contiene match, and no match throws.
    /// </summary>
    private static WallType? BuscarTipoMuro(Document doc, string? txt)
    {
        if (string.IsNullOrWhiteSpace(txt)) return null;
        var tipos = new FilteredElementCollector(doc).OfClass(typeof(WallType)).Cast<WallType>().ToList();
        var wt = tipos.FirstOrDefault(x => string.Equals(x.Name, txt, StringComparison.CurrentCultureIgnoreCase))
                 ?? tipos.FirstOrDefault(x => RevitMcpTypeTools.Contiene(x.Name, txt));
        return wt ?? throw new ArgumentException("No existe el tipo de muro «" + txt + "» en este modelo.");
    }

    /// <summary>
    /// Levels sorted by elevation, reported in metres rounded to the millimetre.
    /// </summary>
    private static object Niveles(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
            .OrderBy(l => l.Elevation)
            .Select(l => new { id = l.Id.Value, name = l.Name, elevM = Math.Round(l.Elevation * FT_TO_M, 3) })
            .ToList();

    /// <summary>
    /// Resolution order: a valid levelId, then the levelName by exact match and then Contiene, then
    /// the active plan's level, then the lowest level.
    /// </summary>
    private static Level Nivel(Document doc, JObject a)
    {
        long id = LongArg(a, "levelId", -1);
        // A levelId that does not resolve to a Level falls through to the name rather than
        // failing.
        if (id > 0 && doc.GetElement(new ElementId(id)) is Level li) return li;
        var nombre = StrArg(a, "levelName");
        var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().ToList();
        if (niveles.Count == 0) throw new InvalidOperationException("Este modelo no tiene ningún nivel.");
        if (!string.IsNullOrWhiteSpace(nombre))
        {
            var nx = niveles.FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.CurrentCultureIgnoreCase))
                     ?? niveles.FirstOrDefault(x => RevitMcpTypeTools.Contiene(x.Name, nombre));
            return nx ?? throw new ArgumentException("No encuentro el nivel «" + nombre + "».");
        }

        // Sin levelName se toma el nivel que se está mirando; si la vista no tiene nivel
        // propio, el más bajo del modelo.
        try { if (doc.ActiveView is ViewPlan vp && vp.GenLevel != null) return vp.GenLevel; } catch { }
        // Reached when no name is given and the active view is not a plan with a level.
        return niveles.OrderBy(x => x.Elevation).First();
    }

    /// <summary>
    /// Messages over 160 characters are cut; e.g. a 200-character message becomes its first 157
    /// characters plus an ellipsis.
    /// </summary>
    private static string Corto(Exception ex) { var m = ex?.Message ?? ""; return m.Length > 160 ? m[..157] + "…" : m; }

    // ------------------------------------------------------------------
    // Utilidades
    // ------------------------------------------------------------------

    private static Document Doc(UIApplication app) => app?.ActiveUIDocument?.Document
        ?? throw new InvalidOperationException("No hay ningún documento abierto en Revit.");

    /// <summary>
    /// Family documents are rejected because these tools work on levels and placed walls.
    /// </summary>
    private static void RequireProject(Document doc)
    {
        if (doc.IsFamilyDocument)
            throw new InvalidOperationException(
                "El tarrajeo es de un proyecto, no del editor de familias.");
    }

    /// <summary>
    /// Delegates so all tools read strings the same way.
    /// </summary>
    private static string? StrArg(JObject a, string key) => RevitMcpTypeTools.StrArg(a, key);

    /// <summary>
    /// JSON numbers are cast directly; other tokens are parsed as text, e.g. "12" gives 12 and
    /// "abc" gives def.
    /// </summary>
    private static long LongArg(JObject a, string key, long def)
    {
        var t = a?[key];
        if (t == null || t.Type == JTokenType.Null) return def;
        try { return (long)t; } catch { return long.TryParse(t.ToString(), out var n) ? n : def; }
    }

    /// <summary>
    /// If the direct cast fails, the text is parsed with the invariant culture, e.g. "0.25" gives
    /// 0.25; unparsable text gives def.
    /// </summary>
    private static double DblArg(JObject a, string key, double def)
    {
        var t = a?[key];
        if (t == null || t.Type == JTokenType.Null) return def;
        try { return (double)t; }
        catch { return double.TryParse(t.ToString(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : def; }
    }

    /// <summary>
    /// JSON booleans are read directly; strings such as "true" or "False" go through bool.TryParse;
    /// anything else gives def.
    /// </summary>
    private static bool BoolArg(JObject a, string key, bool def)
    {
        var t = a?[key];
        if (t == null || t.Type == JTokenType.Null) return def;
        if (t.Type == JTokenType.Boolean) return (bool)t;
        return bool.TryParse(t.ToString(), out var b) ? b : def;
    }

    // ------------------------------------------------------------------

    /// <summary>
    /// Borra muros de tarrajeo. Se puede pasar lo que devolvió create_tarrajeo_walls o bien el
    /// nivel y los tipos. Solo toca muros.
    /// </summary>
    private static object DeleteTarrajeoWalls(UIApplication app, JObject a)
    {
        // DeleteTarrajeoWalls checks the document first, as the other tools do.
        var doc = Doc(app);
        RequireProject(doc);

        var aBorrar = new System.Collections.Generic.List<Wall>();
        // When any id is given, typeNames and the level are ignored.
        var ids = a?["ids"] as JArray;
        if (ids != null && ids.Count > 0)
        {
            foreach (var token in ids)
            {
                // Tokens that are not integers are skipped, as are ids that do not resolve to a
                // Wall.
                long id; try { id = (long)token; } catch { continue; }
                if (doc.GetElement(new ElementId(id)) is Wall w) aBorrar.Add(w);
            }
        }
        else
        {
            var tipos = new System.Collections.Generic.List<string>();
            foreach (var t in a?["typeNames"] as JArray ?? new JArray())
                if (t?.ToString() is { } nombre && !string.IsNullOrWhiteSpace(nombre)) tipos.Add(nombre);
            // Without ids, at least one type name is required before any wall is chosen.
            if (tipos.Count == 0)
                throw new ArgumentException(
                    "Sin 'ids', dime 'typeNames': qué tipos de tarrajeo hay que quitar. No borro muros a ciegas.");
            // The level is resolved the same way as in the other tools.
            var level = Nivel(doc, a!);
            // Type names match through EsTipo, so partial names can select several types.
            aBorrar.AddRange(MurosDe(doc, level).Where(w => tipos.Any(tp => EsTipo(w, tp))));
        }

        // With nothing to delete no transaction is opened.
        if (aBorrar.Count == 0) return new { deleted = 0, note = "No había nada que quitar." };

        // ids lists every candidate, while deleted counts only the deletions that succeeded.
        var lista = aBorrar.Select(w => w.Id.Value).ToList();
        int hecho = 0;
        using (var t = new Transaction(doc, "ASTRAL · quitar muros de tarrajeo"))
        {
            t.Start();
            // Each deletion is tried on its own, so one failure does not stop the rest.
            foreach (var w in aBorrar)
                try { doc.Delete(w.Id); hecho++; } catch { }
            // The transaction is committed even when some deletions failed.
            t.Commit();
        }
        return new { deleted = hecho, ids = lista };
    }

    // ------------------------------------------------------------------
    // Mini constructor de schemas para los inputSchema de cada tool.
    // ------------------------------------------------------------------

    private static JProperty Prop(string name, string type, string description) =>
        new(name, new JObject { ["type"] = type, ["description"] = description });

    /// <summary>
    /// Array property whose items share one JSON type.
    /// </summary>
    private static JProperty PropArr(string name, string itemType, string description)
        => new(name, new JObject
        {
            ["type"] = "array",
            ["items"] = new JObject { ["type"] = itemType },
            ["description"] = description,
        });

    /// <summary>
    /// required is added only when non-empty; every tool here passes null, so all inputs are
    /// optional.
    /// </summary>
    private static JObject Schema(string[]? required, params JProperty[] props)
    {
        var properties = new JObject();
        foreach (var p in props) properties.Add(p);
        var schema = new JObject { ["type"] = "object", ["properties"] = properties };
        if (required != null && required.Length > 0)
            schema["required"] = new JArray(required);
        return schema;
    }

    /// <summary>Un trozo de cara a tarrajear y el muro que se crea para él.</summary>
    private sealed class Tramo
    {
        /// <summary>
        /// The wall whose face this piece covers; null for pieces taken from non-wall elements.
        /// </summary>
        public Wall Host = null!;
        /// <summary>
        /// Side label, e.g. "interior-1" or "exterior-2"; approximate pieces use the bare side and
        /// non-wall pieces "cara". Corner grouping and the per-side counts use it.
        /// </summary>
        public string Cara = "";
        /// <summary>
        /// Line on the face, or on top of earlier layers; its start is the origin of T0, T1, O0 and
        /// O1.
        /// </summary>
        public Line Cara3D = null!;
        /// <summary>
        /// Unit outward normal along which the new wall grows.
        /// </summary>
        public XYZ Fuera = null!;
        /// <summary>
        /// Wall type created for this piece.
        /// </summary>
        public WallType Tipo = null!;
        /// <summary>
        /// Thickness of Tipo in feet.
        /// </summary>
        public double Grosor;
        /// <summary>
        /// Current start along Cara3D, possibly moved by the corner step.
        /// </summary>
        public double T0;
        /// <summary>
        /// Current end along Cara3D, possibly moved by the corner step.
        /// </summary>
        public double T1;
        /// <summary>
        /// Original start before corners, used for the contact point and the length check.
        /// </summary>
        public double O0;
        /// <summary>
        /// Original end before corners.
        /// </summary>
        public double O1;
        /// <summary>
        /// True when the line runs more along X than Y in plan; a 45-degree line counts as
        /// horizontal.
        /// </summary>
        public bool Horizontal;
        /// <summary>
        /// Start marked closed, either preset when built from faces or set when a corner moved it.
        /// </summary>
        public bool CerradoIni;
        /// <summary>
        /// End marked closed, with the same rule as the start.
        /// </summary>
        public bool CerradoFin;
        /// <summary>
        /// Set by Levantar when the core-interior location line kept the wall against the face.
        /// </summary>
        public bool ConvencionOk;
        /// <summary>
        /// The non-wall element this piece came from; null for wall pieces.
        /// </summary>
        public Element? Suelto;
        /// <summary>
        /// The created wall; null until Levantar succeeds.
        /// </summary>
        public Wall? Creado;
    }
}
