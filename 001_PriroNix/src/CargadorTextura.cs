using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

namespace PriroNix;

/// <summary>
/// Aplica una textura (p. ej. de Textures.com) al documento activo de Revit.
///
/// Se descarga el paquete (ZIP o imagen suelta) a la carpeta de texturas, se
/// reconocen sus mapas (Albedo/Roughness/Normal/Height…) y se arma un material
/// con su apariencia. El trabajo sobre el documento se hace en el hilo de Revit
/// (ExternalEvent) y el resultado se devuelve a la página.
/// </summary>
internal sealed class CargadorTextura : IExternalEventHandler
{
    /// <summary>
    /// One client is shared by all downloads. The 10-minute timeout leaves room for large texture
    /// packages.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    private sealed class Pedido
    {
        public object? Id;
        public string Nombre = "";
        public string Carpeta = "";
        /// <summary>
        /// Keys are the first element of each rule in TipoMapa ("albedo", "normal", and so on).
        /// Values are full file paths.
        /// </summary>
        public Dictionary<string, string> Mapas = new();   // tipo → ruta
    }

    private readonly ConcurrentQueue<Pedido> _cola = new();
    private readonly Action<string> _publicar;

    public ExternalEvent? Evento { get; set; }

    public CargadorTextura(Action<string> publicar) => _publicar = publicar;

    public string GetName() => "PRIRONIX: aplicar textura";

    /// <summary>Descarga/prepara la textura y encola el trabajo.</summary>
    public async Task Preparar(Dictionary<string, object?> m)
    {
        m.TryGetValue("id", out var id);
        var nombre = Json.Txt(m, "nombre");
        var url = Json.Txt(m, "url");
        var res = Json.Txt(m, "resolucion");

        try
        {
            // Solo se acepta una dirección absoluta por https (o http local).
            if (!Uri.TryCreate(url, UriKind.Absolute, out var origen))
            {
                Error(id, "El enlace de la textura no es válido. Vuelve a pulsar Aplicar.");
                return;
            }
            var confiable = origen.Scheme == Uri.UriSchemeHttps
                || (origen.Scheme == Uri.UriSchemeHttp && origen.IsLoopback);   // pruebas locales
            if (!confiable)
            {
                Error(id, "El enlace de la textura no es válido. Vuelve a pulsar Aplicar.");
                return;
            }

            var seguro = Seguro(string.IsNullOrWhiteSpace(nombre) ? "Textura" : nombre);
            // The folder name combines name and resolution. The same texture in another resolution
            // gets its own folder and its own download.
            var carpeta = Path.Combine(Rutas.Texturas, seguro + (string.IsNullOrWhiteSpace(res) ? "" : "_" + Seguro(res)));

            // A folder that already holds files is reused as it is, with no new download.
            if (!Directory.Exists(carpeta) || !Directory.EnumerateFiles(carpeta).Any())
            {
                _publicar(Json.Objeto(("tipo", "colocando"), ("id", id)));

                var zip = carpeta + ".zip";
                // ResponseHeadersRead streams the body straight to the file instead of holding it
                // all in memory.
                using (var resp = await Http.GetAsync(origen, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (!resp.IsSuccessStatusCode)
                    {
                        Error(id, $"El servidor no entregó la textura (código {(int)resp.StatusCode}).");
                        return;
                    }
                    await using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    await using var dst = File.Create(zip);
                    await src.CopyToAsync(dst).ConfigureAwait(false);
                }

                // ¿es realmente un ZIP?
                var cabecera = new byte[2];
                // A file shorter than two bytes leaves the header as zeros, so it is treated as a
                // loose image.
                using (var fs = File.OpenRead(zip)) fs.Read(cabecera, 0, 2);

                // The folder may exist but be empty. It is recreated so files from a failed
                // earlier attempt are never mixed in.
                if (Directory.Exists(carpeta)) Directory.Delete(carpeta, true);
                Directory.CreateDirectory(carpeta);

                // These are the first two bytes of a ZIP file, which the check above looks for.
                if (cabecera[0] == 0x50 && cabecera[1] == 0x4B)
                {
                    using var paquete = ZipFile.OpenRead(zip);
                    foreach (var entry in paquete.Entries.Where(e => e.Length > 0))
                    {
                        // Only the file name is kept, so an entry cannot write outside the folder.
                        // Same-named files from different folders in the package overwrite each
                        // other, and the last one wins.
                        var fichero = Path.GetFileName(entry.FullName);       // sin carpetas del paquete
                        if (string.IsNullOrWhiteSpace(fichero) || !EsImagen(fichero)) continue;
                        var nombreSeguro = Seguro(Path.GetFileNameWithoutExtension(fichero)) + Path.GetExtension(fichero).ToLowerInvariant();
                        entry.ExtractToFile(Path.Combine(carpeta, nombreSeguro), overwrite: true);
                    }
                }
                else
                {
                    // Any non-ZIP download is saved as the albedo map with a .jpg name, whatever
                    // its real format.
                    File.Move(zip, Path.Combine(carpeta, seguro + "_albedo.jpg"));
                }
                try { File.Delete(zip); } catch { }
            }

            var pedido = new Pedido
            {
                Id = id,
                Nombre = string.IsNullOrWhiteSpace(nombre) ? seguro : nombre,
                Carpeta = carpeta,
            };
            // Un mapa por tipo reconocido; el primero que aparezca se queda.
            foreach (var f in Directory.EnumerateFiles(carpeta).Where(EsImagen))
            {
                var tipo = TipoMapa(Path.GetFileNameWithoutExtension(f));
                if (tipo != null && !pedido.Mapas.ContainsKey(tipo)) pedido.Mapas[tipo] = f;
            }
            if (!pedido.Mapas.ContainsKey("albedo"))
            {
                // sin color reconocido, la primera imagen hace de color
                var primera = Directory.EnumerateFiles(carpeta).FirstOrDefault(EsImagen);
                if (primera == null) { Error(id, "El paquete de la textura no trae imágenes."); return; }
                pedido.Mapas["albedo"] = primera;
            }

            _cola.Enqueue(pedido);
            // Evento has to be assigned before the first Preparar.
            var r = Evento!.Raise();
            if (r != ExternalEventRequest.Accepted && r != ExternalEventRequest.Pending)
            {
                _cola.Clear();   // sin un Execute pendiente nadie lo atiende: que no lo corra un pedido posterior
                Error(id, $"Revit no aceptó la orden ahora ({r}). Termina el comando activo (Esc) y vuelve a intentarlo.");
            }
        }
        catch (Exception ex)
        {
            Log.Escribir("Textura (preparar): " + ex);
            Error(id, "No se pudo preparar la textura: " + ex.Message);
        }
    }

    public void Execute(UIApplication app)
    {
        if (!_cola.TryDequeue(out var p)) return;
        try
        {
            var uidoc = app.ActiveUIDocument;
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                Error(p.Id, "Abre un proyecto de Revit para aplicar la textura.");
                return;
            }
            var doc = uidoc.Document;
            // Using a fixed name means applying the same texture again finds and updates the same
            // material instead of adding a new one.
            var nombreMat = "EcosFlip · " + p.Nombre;

            // Todo el paquete entra en UN solo asset + UN solo material.
            int actualizados = 0, caras = 0;
            string detalle;
            using (var t = new Transaction(doc, "PRIRONIX: textura " + p.Nombre))
            {
                t.Start();

                // A material with this name is reused if it already exists; otherwise a new one is
                // created.
                var mat = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>()
                    .FirstOrDefault(x => x.Name == nombreMat)
                    ?? doc.GetElement(Material.Create(doc, nombreMat)) as Material;

                Apariencia(app, doc, mat, p);
                mat.UseRenderAppearanceForShading = true;

                // pintar lo que ya esté seleccionado, si hay algo
                var opciones = new Options { ComputeReferences = true, IncludeNonVisibleObjects = false };
                // Only the current selection is painted. With nothing selected the material is
                // still created, and the reply explains how to use it.
                foreach (var eid in uidoc.Selection.GetElementIds())
                {
                    var e = doc.GetElement(eid);
                    if (e == null) continue;
                    var antes = caras;
                    foreach (var s in Solidos(e.get_Geometry(opciones)))
                        foreach (Face f in s.Faces)
                        {
                            // Each face is tried on its own, so one face Revit refuses does not
                            // stop the rest.
                            try { doc.Paint(eid, f, mat.Id); caras++; }
                            catch { /* cara en la que Revit no pinta, se sigue con el resto */ }
                        }
                    // An element counts only when at least one of its faces was painted. For
                    // example, a selected wall with 6 painted faces plus a line with none gives "1
                    // element(s) (6 faces)".
                    if (caras > antes) actualizados++;
                }
                t.Commit();
            }
            detalle = actualizados > 0
                ? $"Material «{nombreMat}» aplicado a {actualizados} elemento(s) ({caras} caras)."
                : $"Material «{nombreMat}» listo: selecciona elementos y vuelve a pulsar Aplicar, o úsalo con Pintar.";

            Log.Escribir($"Textura: {detalle} Mapas: {string.Join(",", p.Mapas.Keys)}");
            _publicar(Json.Objeto(
                ("tipo", "textura-aplicada"), ("id", p.Id), ("mensaje", detalle)));
        }
        catch (Exception ex)
        {
            Log.Escribir("Textura (Revit): " + ex);
            Error(p.Id, "Revit no pudo crear el material: " + ex.Message);
        }
        finally
        {
            // Runs in finally, so requests still queued are handled even when this one failed.
            if (!_cola.IsEmpty) Execute(app);   // Revit junta los Raise pendientes en un solo Execute
        }
    }

    // ---------------- apariencia (el shader del asset) ----------------

    /// <summary>
    /// Si el paquete trae Roughness, Normal o Metallic se intenta una apariencia
    /// FÍSICA; si no, o si no se puede, la apariencia Genérica.
    /// </summary>
    private static void Apariencia(UIApplication app, Document doc, Material mat, Pedido p)
    {
        // Any of these three maps triggers the physical attempt. Albedo alone always goes to
        // Generic.
        var conEfecto = p.Mapas.ContainsKey("roughness") || p.Mapas.ContainsKey("normal") || p.Mapas.ContainsKey("metallic");
        if (conEfecto && AparienciaFisica(app, doc, mat, p)) return;
        AparienciaGenerica(app, doc, mat, p);
    }

    /// <summary>Apariencia física: Color + Roughness + relieve (Normal, o Height).</summary>
    private static bool AparienciaFisica(UIApplication app, Document doc, Material mat, Pedido p)
    {
        AppearanceAssetElement? aplicado = null;
        try
        {
            // The library template is picked by its property names, not by its asset name.
            var plantilla = app.Application.GetAssets(AssetType.Appearance)
                .FirstOrDefault(a => a.FindByName("opaque_albedo") != null
                    && a.FindByName("surface_roughness") != null && a.FindByName("surface_normal") != null);
            if (plantilla == null)
            {
                Log.Escribir("Textura PBR: esta versión de Revit no trae la apariencia física; se usa Genérico.");
                return false;
            }

            // The " (PBR)" suffix keeps this asset apart from the Generic one. Unico adds a number
            // if the name is taken.
            aplicado = AppearanceAssetElement.Create(doc, Unico(doc, mat.Name + " (PBR)"), plantilla);
            using (var sc = new AppearanceAssetEditScope(doc))
            {
                var ed = sc.Start(aplicado.Id);
                Bitmap(ed.FindByName("opaque_albedo"), p.Mapas["albedo"]);
                if (p.Mapas.TryGetValue("roughness", out var r))
                    Bitmap(ed.FindByName("surface_roughness"), r);
                if (p.Mapas.TryGetValue("normal", out var n))
                    Relieve(ed.FindByName("surface_normal"), n, esNormal: true);
                else if (p.Mapas.TryGetValue("height", out var h))
                    Relieve(ed.FindByName("surface_normal"), h, esNormal: false);
                sc.Commit(true);
            }
            mat.AppearanceAssetId = aplicado.Id;
            Log.Escribir("Textura PBR: apariencia física con " + string.Join(", ", p.Mapas.Keys));
            return true;
        }
        catch (Exception ex)
        {
            // Si la apariencia física no se pudo editar, se descarta para no
            // dejar assets huérfanos en el proyecto y se usa la Genérica.
            Log.Escribir("Textura PBR: no se pudo armar la apariencia física, se usa Genérico. " + ex.Message);
            // GetElement is checked first because the asset may already be gone. Returning false
            // makes the caller fall back to Generic in the same transaction.
            try { if (aplicado != null && doc.GetElement(aplicado.Id) != null) doc.Delete(aplicado.Id); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Conecta un mapa de relieve (BumpMapSchema) y lo marca como Normal o
    /// Height con bumpmap_Type (1 = Normal, 0 = Height).
    /// </summary>
    private static void Relieve(AssetProperty? prop, string ruta, bool esNormal)
    {
        if (prop == null) return;
        // The BumpMapSchema asset is connected only when the property has none. An existing
        // connected asset is reused and edited.
        if (prop.NumberOfConnectedProperties == 0) prop.AddConnectedAsset("BumpMapSchema");
        var bm = prop.GetSingleConnectedAsset();
        if (bm == null) return;

        if (bm.FindByName("bumpmap_Bitmap") is AssetPropertyString bitmap && bitmap.IsValidValue(ruta)) bitmap.Value = ruta;
        if (bm.FindByName("bumpmap_Type") is AssetPropertyInteger tipo) tipo.Value = esNormal ? 1 : 0;   // 1 = Normal, 0 = Height
        // 1 m por mapa, en pies (medida interna de Revit)
        foreach (var esc in new[] { "texture_RealWorldScaleX", "texture_RealWorldScaleY" })
            if (bm.FindByName(esc) is AssetPropertyDistance d && d.IsValidValue(3.280839895013123))
                d.Value = 3.280839895013123;
    }

    /// <summary>Apariencia Genérica: color y, si lo hay, relieve. Es la de respaldo.</summary>
    private static void AparienciaGenerica(UIApplication app, Document doc, Material mat, Pedido p)
    {
        AppearanceAssetElement? apariencia = null;
        if (mat.AppearanceAssetId != ElementId.InvalidElementId)
            apariencia = doc.GetElement(mat.AppearanceAssetId) as AppearanceAssetElement;

        // An appearance that already has generic_diffuse is edited in place. Any other appearance,
        // or none, is replaced by a Generic one.
        if (apariencia == null || apariencia.GetRenderingAsset()?.FindByName("generic_diffuse") == null)
        {
            // duplicar el asset Genérico del proyecto si lo hay
            var existente = new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement))
                .Cast<AppearanceAssetElement>()
                .FirstOrDefault(a => a.GetRenderingAsset()?.FindByName("generic_diffuse") != null);
            var nombreAsset = Unico(doc, mat.Name);
            if (existente != null) apariencia = existente.Duplicate(nombreAsset);
            else
            {
                var plantilla = app.Application.GetAssets(AssetType.Appearance)
                    .FirstOrDefault(a => a.FindByName("generic_diffuse") != null)
                    ?? throw new InvalidOperationException("no hay ninguna apariencia «Genérico» disponible");
                apariencia = AppearanceAssetElement.Create(doc, nombreAsset, plantilla);
            }
            mat.AppearanceAssetId = apariencia.Id;
        }

        using var scope = new AppearanceAssetEditScope(doc);
        var ed = scope.Start(apariencia.Id);
        Bitmap(ed.FindByName("generic_diffuse"), p.Mapas["albedo"]);

        // Relieve: Height o Bump como bump (amount 0.3); solo si no hay
        // ninguno de los dos, la Normal como mapa Normal (amount 1.0).
        var relieve = p.Mapas.TryGetValue("height", out var h) ? h
                    : p.Mapas.TryGetValue("bump", out var b) ? b : null;
        // relieve gets the Normal path only when neither Height nor Bump was found.
        var conNormal = relieve == null && p.Mapas.TryGetValue("normal", out relieve);
        if (relieve != null)
        {
            try
            {
                if (conNormal) Relieve(ed.FindByName("generic_bump_map"), relieve, esNormal: true);
                else Bitmap(ed.FindByName("generic_bump_map"), relieve);
                if (ed.FindByName("generic_bump_amount") is AssetPropertyDouble amt)
                    amt.Value = conNormal ? 1.0 : 0.3;
            }
            catch (Exception ex)
            {
                Log.Escribir("Textura relieve: " + ex.Message);
                // If the first attempt fails, the map is connected again as a plain bitmap. The
                // bump amount may then keep its previous value.
                try { Bitmap(ed.FindByName("generic_bump_map"), relieve); } catch { }
            }
        }

        scope.Commit(true);
    }

    /// <summary>
    /// Conecta un mapa al UnifiedBitmap del asset y fija su escala real.
    /// </summary>
    private static void Bitmap(AssetProperty? prop, string ruta)
    {
        if (prop == null) return;
        // The UnifiedBitmapSchema asset is connected only when the property has none. An existing
        // bitmap is reused and only its path and scale change.
        if (prop.NumberOfConnectedProperties == 0) prop.AddConnectedAsset("UnifiedBitmapSchema");
        var bm = prop.GetSingleConnectedAsset();
        if (bm == null) return;
        // IsValidValue guards each write. A rejected path or scale is skipped without raising an
        // error.
        if (bm.FindByName("unifiedbitmap_Bitmap") is AssetPropertyString bitmap && bitmap.IsValidValue(ruta))
            bitmap.Value = ruta;
        // 1 m por mapa, en pies (medida interna de Revit).
        foreach (var esc in new[] { "texture_RealWorldScaleX", "texture_RealWorldScaleY" })
            if (bm.FindByName(esc) is AssetPropertyDistance d && d.IsValidValue(3.280839895013123))
                d.Value = 3.280839895013123;
    }

    /// <summary>Todos los sólidos de una geometría, entrando en las instancias.</summary>
    private static IEnumerable<Solid> Solidos(GeometryElement? g)
    {
        if (g == null) yield break;
        foreach (var o in g)
        {
            // Solids with no faces or no volume are skipped; there would be nothing to paint on
            // them.
            if (o is Solid s && s.Faces.Size > 0 && s.Volume > 0) yield return s;
            else if (o is GeometryInstance gi)
                foreach (var interior in Solidos(gi.GetInstanceGeometry())) yield return interior;
        }
    }

    private static string Unico(Document doc, string nombre)
    {
        var existentes = new FilteredElementCollector(doc).OfClass(typeof(AppearanceAssetElement))
            .Select(e => e.Name).ToHashSet();
        var candidato = nombre;
        // Numbering starts at 2. "Mat" becomes "Mat (2)", then "Mat (3)", until the name is free
        // among appearance assets.
        for (int i = 2; existentes.Contains(candidato); i++) candidato = $"{nombre} ({i})";
        return candidato;
    }

    // ---------------- ficheros y tipos ----------------

    private static bool EsImagen(string n) =>
        new[] { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp" }
            .Contains(Path.GetExtension(n).ToLowerInvariant());

    /// <summary>
    /// Reconoce el tipo de mapa por el nombre del archivo (Textures.com usa
    /// sufijos tipo "hormigon-visto-002_color.jpg"). Devuelve null si no
    /// reconoce ninguno.
    /// </summary>
    private static string? TipoMapa(string n)
    {
        // The name is wrapped in underscores so a tag at the start or end matches too.
        // "brick_color" becomes "_brick_color_" and matches "_color_". Tags joined with a hyphen
        // are not recognised.
        var x = "_" + n.ToLowerInvariant() + "_";
        string[][] reglas =
        {
            new[] { "normal", "_normal_", "_nor_", "_nrm_", "_normalgl_", "_nor_gl_" },
            new[] { "height", "_height_", "_disp_", "_displacement_" },
            new[] { "bump",   "_bump_" },
            new[] { "roughness", "_roughness_", "_rough_" },
            new[] { "metallic", "_metallic_", "_metal_", "_metalness_" },
            new[] { "ao", "_ao_", "_occlusion_", "_ambientocclusion_" },
            new[] { "opacity", "_opacity_", "_alpha_", "_mask_" },
            new[] { "albedo", "_albedo_", "_basecolor_", "_diffuse_", "_diff_", "_color_", "_col_" },
        };
        // Rules are checked in order and the first match wins. "wall_normal_color" comes out as
        // "normal", not "albedo".
        foreach (var r in reglas) if (r.Skip(1).Any(x.Contains)) return r[0];
        return null;
    }

    private static string Seguro(string s)
    {
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Leading dots and ".." are removed, the result is cut to 80 characters, and an empty
        // result falls back to "Textura". For example, " .wood " becomes "wood".
        return s.Replace("..", "_").Trim().TrimStart('.') is { Length: > 0 } bueno
            ? (bueno.Length > 80 ? bueno[..80] : bueno)
            : "Textura";
    }

    private void Error(object? id, string mensaje)
    {
        Log.Escribir($"→ error textura id={id}: {mensaje}");
        _publicar(Json.Objeto(("tipo", "error"), ("id", id), ("mensaje", mensaje)));
    }
}
