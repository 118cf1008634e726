using System.Collections.Concurrent;
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix;

// Topografía del componente nativo: construye el terreno del proyecto como
// SÓLIDO TOPOGRÁFICO (Toposolid, Revit 2022+) a partir de la malla de
// elevación recibida, amarrado a un nivel real, dentro de una transacción y
// sobre el hilo de Revit.
//
//   • Toposolid.Create(doc, puntos, idTipo, idNivel) — geometría nativa.
//   • Fallback: TopographySurface.Create, la topografía «no sólida» clásica,
//     por si la versión de Revit no tiene Toposolid.
//
// El estado se le lleva por el mismo publicador que el resto.
internal sealed class CreadorTopografia : IExternalEventHandler
{
    /// <summary>
    /// Metres per foot; dividing metres by it gives feet, so 3 m becomes about 9.84 ft.
    /// </summary>
    private const double Pie = 0.3048;    // metros → pies de la API
    private readonly ConcurrentQueue<PedidoTopografia> _cola = new();

    public System.Action<string> Publicar { get; set; } = _ => { };

    public string GetName() => "PRIRONIX: crear topografía";

    public void Encolar(PedidoTopografia p) => _cola.Enqueue(p);

    /// <summary>Revit no tomó la orden: sin un Execute pendiente, lo encolado no lo atiende nadie.</summary>
    public void Vaciar() => _cola.Clear();

    public void Execute(UIApplication app)
    {
        // An empty queue is normal once the recursive drain below has already served the requests
        // of the merged Raise calls.
        if (!_cola.TryDequeue(out var p)) return;
        try
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc is null || uidoc.Document.IsFamilyDocument)
            { Error(p, "Abre un proyecto de Revit (no una familia) y vuelve a pulsar «Crear en Revit»."); return; }
            Crear(uidoc, p);
        }
        catch (Exception ex)
        {
            Log.Escribir("Topografía: " + ex);
            // Reflection wraps the real exception, so its inner message is the one shown.
            Error(p, "Revit no pudo crear la topografía: " + (ex.InnerException ?? ex).Message);
        }
        finally
        {
            // Each call serves only one request, and Revit can merge several Raise calls into one
            // Execute, so the handler calls itself until the queue is empty. The recursion gets
            // one level deeper for each queued request.
            if (!_cola.IsEmpty) Execute(app);   // Revit junta los Raise pendientes en un solo Execute
        }
    }

    private void Crear(UIDocument uidoc, PedidoTopografia p)
    {
        Document doc = uidoc.Document;
        // Puntos en pies (la API de Revit trabaja siempre en pies): X, Y, Z.
        var pts = new List<XYZ>(p.Puntos.Length / 3);
        // Values are read as X, Y, Z triples and a trailing incomplete triple is dropped. For
        // example, 10 values give 3 points and the last value is ignored.
        for (int i = 0; i + 2 < p.Puntos.Length; i += 3)
            pts.Add(new XYZ(p.Puntos[i] / Pie, p.Puntos[i + 1] / Pie, p.Puntos[i + 2] / Pie));
        if (pts.Count < 3)
        { Error(p, "Llegaron menos de 3 puntos de terreno."); return; }
        Log.Escribir($"Topografía «{p.Nombre}»: {pts.Count} puntos, {p.Curvas.Count} curvas, borde={(p.Borde is null ? 0 : p.Borde.Length / 2)}, vías={p.Vias.Count}, textos={p.Rotulos.Count}");
        var hechos = new List<string>();

        using var t = new Transaction(doc, "PRIRONIX: topografía " + p.Nombre);
        t.Start();
        var fh = t.GetFailureHandlingOptions();
        fh.SetFailuresPreprocessor(new SinAdvertencias());
        t.SetFailureHandlingOptions(fh);

        var nivel = InfoTopografia.NivelPorId(doc, p.Nivel) ?? NivelCercanoACero(doc);
        var terreno = CrearTerreno(doc, pts, Lazo(p.Borde), nivel, p.TipoToposolid, out var que);
        // The mark is optional; if it cannot be set, the terrain is still created.
        try { terreno.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.Set("EcosMapper · " + p.Nombre); }
        catch { }

        // Material del terreno: pasto en la superficie + tierra debajo. Si el tipo
        // de terreno no es de capas, se le pinta de pasto; nunca rompe nada.
        bool pintado = MaterialTerreno(doc, terreno);

        // Curvas de nivel: líneas de modelo en planos de cota constante, sobre el
        // propio terreno. Las mayores, gruesas; las demás, finas. Todo en la misma
        // transacción: o se crea entero, o nada.
        int curvas = 0;
        if (p.Curvas.Count > 0)
        {
            var menor  = Estilo(doc, "EF-Curva menor", new Color(160, 160, 160), 1);
            var mayor  = Estilo(doc, "EF-Curva mayor", new Color(90, 90, 90), 3);
            // Un plano por cota, compartido por todas las curvas de esa cota.
            var planos = new Dictionary<long, SketchPlane>();
            foreach (var c in p.Curvas)
                curvas += DibujarCurva(doc, c.P, c.Z / Pie, c.Cerrada, c.Mayor ? mayor : menor, planos);
        }

        // Borde del terreno en rojo (el del editor), aparte de las curvas.
        if (p.Limite is { Length: >= 6 })
        {
            var rojo = Estilo(doc, "EF-Límite del terreno", new Color(220, 0, 0), 5);
            // The boundary goes on the Z = 0 plane with its own plane dictionary, as a closed
            // polyline that is never smoothed.
            curvas += DibujarCurva(doc, p.Limite, 0, true, rojo, new(), false);
        }

        if (p.Vias.Count > 0)
        {
            var gris = Estilo(doc, "EF-Vías", new Color(120, 120, 130), 2);
            var vPlanos = new Dictionary<long, SketchPlane>();
            foreach (var v in p.Vias) curvas += DibujarCurva(doc, v, 0, false, gris, vPlanos, false);
        }
        if (p.Flechas.Count > 0)
        {
            var naranja = Estilo(doc, "EF-Vías sentido", new Color(240, 120, 20), 2);
            var fPlanos = new Dictionary<long, SketchPlane>();
            foreach (var f in p.Flechas) curvas += DibujarCurva(doc, f, 0, false, naranja, fPlanos, false);
        }
        if (curvas > 0) hechos.Add(curvas + " líneas de modelo");
        if (pintado) hechos.Add("terreno con pasto y tierra");

        // Formas del entorno que salen del editor (DirectShape): edificios, vías,
        // áreas verdes, veredas, árboles y agua. Cada una con su material propio
        // y en su categoría, para poder ocultarlas e identificarlas.
        int edif = 0;
        ElementId? mEdificio = null;
        // The building material is created lazily, on the first mass, and then shared by every
        // mass. With no masses, no material is created.
        foreach (var m in p.Masas)
            if (Forma(doc, m, BuiltInCategory.OST_Mass, mEdificio ??= MaterialColor(doc, "EF-Edificios", new Color(245, 245, 242)), string.IsNullOrWhiteSpace(m.Nombre) ? "Edificio (OSM)" : m.Nombre))
                edif++;
        if (edif > 0) hechos.Add(edif + " edificios como masas");
        if (p.ViasSup is not null && Forma(doc, p.ViasSup, BuiltInCategory.OST_Roads, MaterialColor(doc, "EF-Vías asfalto", new Color(70, 72, 76)), "Vías (OSM)")) hechos.Add("vías como superficie");
        if (p.Verdes is not null && Forma(doc, p.Verdes, BuiltInCategory.OST_Planting, MaterialColor(doc, "EF-Áreas verdes", new Color(150, 200, 120)), "Áreas verdes (OSM)")) hechos.Add("áreas verdes");
        if (p.Veredas is not null && Forma(doc, p.Veredas, BuiltInCategory.OST_Roads, MaterialColor(doc, "EF-Veredas concreto", new Color(214, 211, 204)), "Veredas")) hechos.Add("veredas");
        if (p.Arboles is not null && Forma(doc, p.Arboles, BuiltInCategory.OST_Planting, MaterialColor(doc, "EF-Árboles copa", new Color(63, 125, 58)), "Árboles (copas)"))
        {
            // Trunks are only added when the crowns were created, so there are never trunks
            // without crowns.
            if (p.Troncos is not null) Forma(doc, p.Troncos, BuiltInCategory.OST_Planting, MaterialColor(doc, "EF-Árboles tronco", new Color(107, 74, 47)), "Árboles (troncos)");
            hechos.Add("árboles");
        }
        if (p.Agua is not null && Forma(doc, p.Agua, BuiltInCategory.OST_Topography, MaterialColor(doc, "EF-Agua", new Color(79, 143, 214), 35), "Agua (OSM)")) hechos.Add("agua");

        // Nombres de las calles y de los equipamientos como texto, en la planta
        // activa (TextNote). Solo si la vista activa SÍ es una planta: escribir
        // letras a escondidas en una sección o en una vista 3D sería confuso.
        if (p.Rotulos.Count > 0)
        {
            // Notes are placed at Z = 0 in the active plan. In any other view nothing is placed
            // and only a notice is reported.
            if (uidoc.ActiveView is ViewPlan vista)
            {
                var tipoTexto = doc.GetDefaultElementTypeId(ElementTypeGroup.TextNoteType);
                int puesto = 0;
                foreach (var r in p.Rotulos)
                {
                    try
                    {
                        var opciones = new TextNoteOptions(tipoTexto)
                        {
                            HorizontalAlignment = HorizontalTextAlignment.Center,
                            Rotation = r.Angulo,   // en radianes, como el ángulo del editor
                        };
                        // Rotation is in radians about the note's insertion point.
                        TextNote.Create(doc, vista.Id, new XYZ(r.X / Pie, r.Y / Pie, 0), r.Texto, opciones);
                        puesto++;
                    }
                    catch (Exception e) { Log.Escribir($"Texto «{r.Texto}»: {e.Message}"); }
                }
                if (puesto > 0) hechos.Add(puesto + " textos en «" + vista.Name + "»");
            }
            else
                hechos.Add("los nombres de calles y equipamientos van como texto solo si la vista activa es una planta");
        }

        // Coordenadas compartidas UTM del bloque: solo si el proyecto no tenía
        // otras (o ya eran estas), salvo que se pida forzarlas.
        if (p.Compartidas)
        {
            var lp = doc.ActiveProjectLocation;
            var posActual = lp.GetProjectPosition(XYZ.Zero);
            // All four values being near zero means no shared position has been set yet. The angle
            // is in radians.
            bool vacias = Math.Abs(posActual.EastWest) < 1e-6
                          && Math.Abs(posActual.NorthSouth) < 1e-6
                          && Math.Abs(posActual.Elevation) < 1e-6
                          && Math.Abs(posActual.Angle) < 1e-9;
            // Feet are converted back to metres and compared with a 1 cm tolerance. Elevation and
            // angle are not compared.
            bool mismas = Math.Abs(posActual.EastWest * Pie - p.Este) < 0.01
                          && Math.Abs(posActual.NorthSouth * Pie - p.Norte) < 0.01;
            if (vacias || mismas || p.ForzarCompartidas)
            {
                // Writing the position also resets the true-north angle to zero and sets the
                // elevation to the base level.
                lp.SetProjectPosition(XYZ.Zero, new ProjectPosition(p.Este / Pie, p.Norte / Pie, p.CotaBase / Pie, 0));
                hechos.Add($"coordenadas compartidas UTM {p.Zona}: E {p.Este.ToString("0.00", CultureInfo.InvariantCulture)} · N {p.Norte.ToString("0.00", CultureInfo.InvariantCulture)} · cota {p.CotaBase.ToString("0.00", CultureInfo.InvariantCulture)}");
            }
            else
                hechos.Add("el proyecto ya tenía otras coordenadas compartidas: no se cambiaron");
        }

        // If Commit fails, or anything above throws, the using block disposes the uncommitted
        // transaction, so none of the lines, shapes or coordinates stay in the model.
        if (t.Commit() != TransactionStatus.Committed)
        { Error(p, "Revit canceló la transacción (revisa los avisos de Revit)."); return; }

        // This runs only after Commit, because the element has to exist in the committed model
        // before it can be shown.
        try { uidoc.ShowElements(terreno.Id); } catch { /* la topo puede no ser visible a la vista activa */ }
        var mensaje = que + " creado con " + pts.Count + " puntos" +
                      (hechos.Count > 0 ? " · " + string.Join(" · ", hechos) : "") + ".";
        Log.Escribir($"→ topo-creada id={p.Id}: " + mensaje);
        Publicar(Json.Objeto(("tipo", "topo-creada"), ("id", p.Id), ("mensaje", mensaje),
                             ("elemento", Id(terreno.Id))));
    }

    private void Error(PedidoTopografia p, string mensaje)
    {
        Log.Escribir($"→ error topografía id={p.Id}: " + mensaje);
        Publicar(Json.Objeto(("tipo", "error"), ("id", p.Id), ("mensaje", mensaje)));
    }

    // Toposolid (API de Revit 2022+), llamado por reflexión porque la firma de
    // Toposolid.Create cambió entre versiones y así un solo binario sirve para
    // todas. Con borde si la versión lo admite; si falla, se crea sin el borde.
    // Sin Toposolid, se usa la superficie topográfica clásica.
    private static Element CrearTerreno(Document doc, List<XYZ> pts, CurveLoop? borde, ElementId nivel, string tipoNombre, out string que)
    {
        var asm = typeof(Element).Assembly;
        // The types are looked up by full name and come back null on versions that lack them,
        // which is what selects the path below.
        var tsType = asm.GetType("Autodesk.Revit.DB.Toposolid");
        if (tsType is not null)
        {
            var tipoType = asm.GetType("Autodesk.Revit.DB.ToposolidType")!;
            var tipos = new FilteredElementCollector(doc).OfClass(tipoType).ToElements();
            // The requested type is used if one has that exact name; otherwise the first type
            // found is used. The call throws only when the project has none at all.
            var tipo = tipos.FirstOrDefault(e => e.Name == tipoNombre) ?? tipos.FirstOrDefault()
                ?? throw new InvalidOperationException("el proyecto no tiene ningún tipo de Sólido topográfico");
            que = "Sólido topográfico «" + tipo.Name + "»";
            if (borde is not null)
            {
                // This is the overload that also takes boundary loops. It is null on versions that
                // do not have it, and then the plain overload is used.
                var createBorde = tsType.GetMethod("Create", new[] { typeof(Document), typeof(IList<CurveLoop>), typeof(IList<XYZ>), typeof(ElementId), typeof(ElementId) });
                if (createBorde is not null)
                {
                    try
                    {
                        // Invoke wraps any exception thrown by Create in a
                        // TargetInvocationException, so the log shows the inner message.
                        return (Element)createBorde.Invoke(null, new object?[] { doc, new List<CurveLoop> { borde }, pts, tipo.Id, nivel })!;
                    }
                    catch (Exception e) { Log.Escribir("Toposolid con borde falló, sin borde: " + (e.InnerException ?? e).Message); }
                }
            }
            var create = tsType.GetMethod("Create", new[] { typeof(Document), typeof(IList<XYZ>), typeof(ElementId), typeof(ElementId) })
                ?? throw new InvalidOperationException("esta versión de Revit no expone Toposolid.Create");
            return (Element)create.Invoke(null, new object?[] { doc, pts, tipo.Id, nivel })!;
        }
        var tsrfType = asm.GetType("Autodesk.Revit.DB.Architecture.TopographySurface")
            ?? throw new InvalidOperationException("esta versión de Revit no tiene topografía por API");
        var metodo = tsrfType.GetMethod("Create", new[] { typeof(Document), typeof(IList<XYZ>) })!;
        que = "Superficie topográfica";
        return (Element)metodo.Invoke(null, new object?[] { doc, pts })!;
    }

    // Borde cerrado del terreno a cota cero (pies): el último punto se une con el
    // primero. null si no llegó borde.
    private static CurveLoop? Lazo(double[]? xy)
    {
        // Fewer than 3 XY pairs cannot close an area, so no boundary is passed and the terrain is
        // made without one.
        if (xy is null || xy.Length < 6) return null;
        var pts = new List<XYZ>();
        for (int i = 0; i + 1 < xy.Length; i += 2)
            pts.Add(new XYZ(xy[i] / Pie, xy[i + 1] / Pie, 0));
        // Un vértice pegado al siguiente se quita (no su tramo), para que el lazo siga cerrado.
        pts = pts.Where((a, i) => a.DistanceTo(pts[(i + 1) % pts.Count]) > 0.01).ToList();
        var lazo = new CurveLoop();
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            // Removing a vertex can bring two survivors within the threshold, so short segments
            // are skipped again here.
            if (a.DistanceTo(b) > 0.01) lazo.Append(Line.CreateBound(a, b));
        }
        return lazo;
    }

    // Nivel donde amarrar el sólido: el más cercano a cota cero; si el modelo no
    // tiene niveles, se crea uno a cota cero.
    private static ElementId NivelCercanoACero(Document doc)
    {
        var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>();
        // Level.Create is allowed here because the call runs inside the open transaction.
        return (niveles.OrderBy(l => Math.Abs(l.Elevation)).FirstOrDefault()
                ?? Level.Create(doc, 0)).Id;
    }

    // Caras trianguladas del editor (metros, Z arriba) → forma directa en la
    // categoría pedida (masas, vías…), con material y nombre. Los vértices salen en
    // metros del editor; aquí se pasan a pies. Las caras sin área se descartan: son
    // la causa clásica de que Revit no pueda cerrar una malla y la descarte entera.
    private static bool Forma(Document doc, MallaEntorno m, BuiltInCategory cat, ElementId? material, string nombre)
    {
        try
        {
            var builder = new TessellatedShapeBuilder();
            builder.OpenConnectedFaceSet(false);
            var mat = material ?? ElementId.InvalidElementId;
            int caras = 0;
            for (int i = 0; i + 2 < m.F.Length; i += 3)
            {
                var a = M(m, m.F[i]);
                var b = M(m, m.F[i + 1]);
                var c = M(m, m.F[i + 2]);
                // A side shorter than 0.003 ft (about 0.9 mm) marks the triangle as degenerate.
                if (a.DistanceTo(b) < 0.003 || b.DistanceTo(c) < 0.003 || c.DistanceTo(a) < 0.003)
                    continue;        // triángulo degenerado: no cierra ninguna malla
                builder.AddFace(new TessellatedFace(new List<XYZ> { a, b, c }, mat));
                caras++;
            }
            builder.CloseConnectedFaceSet();
            // The face set is closed first even when no face was added, so the builder never stays
            // in an open state.
            if (caras == 0) return false;     // nada útil: mejor no crear el elemento
            // Target Solid + Fallback Abort: Revit cierra y orienta la malla; si no
            // puede, aborta en vez de crear basura.
            builder.Target = TessellatedShapeBuilderTarget.Solid;
            builder.Fallback = TessellatedShapeBuilderFallback.Abort;
            builder.Build();
            var catId = new ElementId(cat);
            // Categories that DirectShape does not accept fall back to Generic Models instead of
            // failing.
            if (!DirectShape.IsValidCategoryId(catId, doc)) catId = new ElementId(BuiltInCategory.OST_GenericModel);
            var ds = DirectShape.CreateElement(doc, catId);
            ds.SetShape(builder.GetBuildResult().GetGeometricalObjects());
            ds.Name = nombre;
            ds.ApplicationId = "EcosMapper";
            ds.ApplicationDataId = nombre;
            return true;
        }
        catch (Exception ex) { Log.Escribir($"DirectShape «{nombre}»: {ex.Message}"); return false; }
    }
    /// <summary>
    /// Vertex i takes three consecutive values: for i = 2 they are V[6], V[7] and V[8], converted
    /// to feet.
    /// </summary>
    private static XYZ M(MallaEntorno m, int i) => new(m.V[i * 3] / Pie, m.V[i * 3 + 1] / Pie, m.V[i * 3 + 2] / Pie);

    // Material propio en el proyecto por nombre: se reutiliza si ya existe — así
    // varias formas comparten un mismo color en vez de crear uno por elemento.
    private static ElementId? MaterialColor(Document doc, string nombre, Color color, int transparencia = 0)
    {
        try
        {
            // A material that already exists is found by name and then recoloured, so its colour
            // and transparency always end up as the last call set them.
            var m = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                        .FirstOrDefault(x => x.Name == nombre)
                    ?? doc.GetElement(Material.Create(doc, nombre)) as Material;
            if (m is null) return null;
            m.Color = color;
            m.Transparency = transparencia;
            m.UseRenderAppearanceForShading = false;
            return m.Id;
        }
        catch (Exception ex) { Log.Escribir($"Material «{nombre}»: {ex.Message}"); return null; }
    }

    // Pasto al tope y tierra debajo. La estructura del tipo de terreno cambia en
    // una copia del tipo (el original del proyecto no se toca) o, si el tipo no es
    // de capas, se le pinta pasto.
    private static bool MaterialTerreno(Document doc, Element terreno)
    {
        try
        {
            var pasto = MaterialColor(doc, "EF-Pasto", new Color(141, 187, 99));
            var tierra = MaterialColor(doc, "EF-Tierra", new Color(154, 107, 69));
            if (pasto is null || tierra is null) return false;

            // Types without a compound structure cannot take layers, so only the element's
            // structural material is set to grass.
            if (doc.GetElement(terreno.GetTypeId()) is not HostObjAttributes tipoActual)
            {
                var pintar = terreno.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                return pintar is not null && !pintar.IsReadOnly && pintar.Set(pasto);
            }
            // The suffix is added only once, so applying it to a type that already carries it
            // reuses that copy instead of piling up duplicates.
            var nombre = tipoActual.Name.EndsWith(" · EcosFlip") ? tipoActual.Name : tipoActual.Name + " · EcosFlip";
            var tipo = new FilteredElementCollector(doc).OfClass(tipoActual.GetType()).Cast<HostObjAttributes>()
                           .FirstOrDefault(x => x.Name == nombre)
                       ?? tipoActual.Duplicate(nombre) as HostObjAttributes;
            if (tipo is null) return false;

            var estructura = tipo.GetCompoundStructure();
            if (estructura is null) return false;
            var capas = estructura.GetLayers();
            if (capas.Count >= 2)
            {
                // Layer 0 is the top one and takes grass; every other layer takes earth.
                for (int i = 0; i < capas.Count; i++) estructura.SetMaterialId(i, i == 0 ? pasto : tierra);
            }
            else if (capas.Count == 1)
            {
                double grosor = capas[0].Width;                 // pies
                // For example, a 1 m layer (3.28 ft) gives min(0.49, 1.09) = 0.49 ft, which is 15
                // cm of grass. A 0.3 m layer (0.98 ft) gives 0.33 ft, about 10 cm.
                double grosorPasto = Math.Min(0.15 / Pie, grosor / 3); // el grueso del pasto: 15 cm como máximo
                try
                {
                    var nueva = CompoundStructure.CreateSimpleCompoundStructure(new List<CompoundStructureLayer>
                    {
                        new CompoundStructureLayer(grosorPasto, MaterialFunctionAssignment.Finish1, pasto),
                        new CompoundStructureLayer(grosor - grosorPasto, MaterialFunctionAssignment.Structure, tierra),
                    });
                    // The single exterior shell layer is the grass at index 0.
                    nueva.SetNumberOfShellLayers(ShellLayerType.Exterior, 1);
                    nueva.StructuralMaterialIndex = 1;          // el cuerpo, tierra
                    estructura = nueva;
                }
                catch (Exception e)
                { Log.Escribir("Capas pasto/tierra: " + e.Message); estructura.SetMaterialId(0, pasto); }
            }
            tipo.SetCompoundStructure(estructura);
            // The terrain is switched to the copy, so the project's original type keeps its own
            // layers.
            terreno.ChangeTypeId(tipo.Id);
            return true;
        }
        catch (Exception ex) { Log.Escribir("Material del terreno: " + ex.Message); return false; }
    }

    // Subcategoría con su propio color y grosor, para que las curvas de nivel y
    // los límites se vean distinto y se puedan ocultar por separado.
    private static GraphicsStyle Estilo(Document doc, string nombre, Color color, int grosor)
    {
        var lineas = doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines);
        // The subcategory is reused by name, but its colour and weight are overwritten on every
        // call.
        var sub = lineas.SubCategories.Contains(nombre) ? lineas.SubCategories.get_Item(nombre)
                                                        : doc.Settings.Categories.NewSubcategory(lineas, nombre);
        sub.LineColor = color;
        sub.SetLineWeight(grosor, GraphicsStyleType.Projection);
        return sub.GetGraphicsStyle(GraphicsStyleType.Projection);
    }

    // Una curva en el plano de cota zPies: XY en pies, cerrada o no. Cada cota usa
    // un solo plano, guardado en el diccionario que comparte el lote. Con suavizado
    // se prueba una spline por los vértices; si Revit la rechaza, se cae a tramos rectos.
    private static int DibujarCurva(Document doc, double[] xy, double zPies, bool cerrada, GraphicsStyle estilo, Dictionary<long, SketchPlane> planos, bool suavizar = true)
    {
        var pts = new List<XYZ>();
        for (int i = 0; i + 1 < xy.Length; i += 2)
        {
            var p = new XYZ(xy[i] / Pie, xy[i + 1] / Pie, zPies);
            // Consecutive points closer than 0.02 ft (about 6 mm) collapse into one.
            if (pts.Count == 0 || pts[^1].DistanceTo(p) > 0.02) pts.Add(p);
        }
        // A closed curve repeats its first point at the end; that copy is dropped because the
        // closing segment is added anyway.
        if (cerrada && pts.Count > 2 && pts[0].DistanceTo(pts[^1]) < 0.02) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 2) return 0;

        // The key rounds the elevation to thousandths of a foot, so 12.3456 ft gives 12346.
        // Elevations less than 0.0005 ft apart share one plane.
        long claveCota = (long)Math.Round(zPies * 1000);
        if (!planos.TryGetValue(claveCota, out var plano))
            planos[claveCota] = plano = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, zPies)));

        if (suavizar && pts.Count >= 3)
        {
            try
            {
                var hs = HermiteSpline.Create(pts, cerrada);
                var curva = doc.Create.NewModelCurve(hs, plano);
                curva.LineStyle = estilo;
                return 1;
            }
            catch { /* la spline no se pudo crear: se traza recto, mejor eso que nada */ }
        }

        int n = 0;
        // An open curve with n points has n − 1 segments; a closed one adds the segment from the
        // last point back to the first.
        int segmentos = cerrada ? pts.Count : pts.Count - 1;
        for (int i = 0; i < segmentos; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            // Segments below Revit's short-curve tolerance would make NewModelCurve throw, so they
            // are skipped and not counted.
            if (a.DistanceTo(b) < doc.Application.ShortCurveTolerance) continue;
            var curva = doc.Create.NewModelCurve(Line.CreateBound(a, b), plano);
            curva.LineStyle = estilo;
            n++;
        }
        return n;
    }

    // Serializa un ElementId por su valor numérico.
    private static object Id(ElementId id) => id.Value;

    // Los avisos de Revit se descartan y se deja seguir, en vez de que un aviso
    // aborte toda la topografía y bote la transacción entera.
    private sealed class SinAdvertencias : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor fa)
        {
            // Only warnings are deleted. Errors are left in place, and with Continue they can
            // still roll the transaction back, which shows up as Commit not returning Committed.
            foreach (var f in fa.GetFailureMessages())
                if (f.GetSeverity() == FailureSeverity.Warning) fa.DeleteWarning(f);
            return FailureProcessingResult.Continue;
        }
    }
}
