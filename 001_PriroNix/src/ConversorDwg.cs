using System.Diagnostics;
using System.IO;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix;

/// <summary>Convierte en DWG, dentro del contexto de la API de Revit, el DXF que pide el panel
/// y publica el resultado al panel.</summary>
internal sealed class ConversorDwg : IExternalEventHandler
{
    public ExternalEvent Evento { get; set; } = null!;

    private readonly Action<string> _publicar;
    /// <summary>
    /// Pedir enqueues and Execute dequeues; a concurrent queue lets the WebView2 side and the Revit
    /// API context touch it safely.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(object? id, string nombre, string dxf)> _cola
        = new();

    public ConversorDwg(Action<string> publicar) => _publicar = publicar;

    public string GetName() => "PRIRONIX: DWG de EcosMapper";

    /// <summary>Punto de pedido desde el WebView2: no usa la API de Revit.</summary>
    public void Pedir(Dictionary<string, object?> m)
    {
        m.TryGetValue("id", out var id);
        string dxf = Json.Txt(m, "dxf");
        if (string.IsNullOrEmpty(dxf) || !dxf.Contains("EOF")) // un DXF cortado no abre: lo decimos claro
        {
            Error(id, "El dibujo llegó incompleto. Vuelve a pulsar DWG.");
            return;
        }

        // Enqueue before Raise so the item is already waiting when Execute runs.
        _cola.Enqueue((id, Seguro(Json.Txt(m, "nombre")), dxf));
        var r = Evento.Raise();
        if (r != ExternalEventRequest.Accepted && r != ExternalEventRequest.Pending)
        {
            _cola.Clear();   // sin un Execute pendiente nadie la atiende: que no la corra un pedido posterior
            Error(id, "Revit no aceptó la orden ahora (" + r + "). Termina el comando activo (Esc) y vuelve a intentarlo.");
            return;
        }
        _publicar(Json.Objeto(("tipo", "dwg-creando"), ("id", id)));
    }

    public static string Carpeta
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "PRIRONIX", "EcosMapper");
            // Creating the folder on every read keeps it present even if the user deleted it; an
            // existing folder is left as is.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Contexto API: importa el DXF a un documento temporal y lo exporta a DWG.</summary>
    public void Execute(UIApplication app)
    {
        // An empty queue means an earlier Execute already drained this request.
        if (!_cola.TryDequeue(out var item)) return;
        // A unique folder per request keeps temporary DXF files from colliding; it is deleted in
        // finally.
        string tmp = Path.Combine(Path.GetTempPath(), "prironix_" + Guid.NewGuid().ToString("N"));
        Document? doc = null;
        try
        {
            Directory.CreateDirectory(tmp);
            string dxf = Path.Combine(tmp, item.nombre + ".dxf");
            // Written without a BOM, so the file starts directly with the DXF content.
            File.WriteAllText(dxf, item.dxf, new UTF8Encoding(false));

            // Documento aparte: el proyecto del usuario no se ensucia ni se marca como modificado.
            doc = app.Application.NewProjectDocument(UnitSystem.Imperial);

            // La importación vive en una vista: se usa una 3D isométrica.
            View3D v3;
            using (Transaction tr = new(doc, "EcosMapper DWG"))
            {
                tr.Start();
                ViewFamilyType viewFamilyType = new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                    .FirstOrDefault(v => v.ViewFamily == ViewFamily.ThreeDimensional)
                    ?? throw new InvalidOperationException("el proyecto temporal no tiene tipo de vista 3D");
                v3 = View3D.CreateIsometric(doc, viewFamilyType.Id);

                // Metros, llevado al origen, todas las capas en una sola tanda.
                DWGImportOptions opt = new()
                {
                    Unit = ImportUnit.Meter,
                    Placement = ImportPlacement.Origin,
                    ThisViewOnly = false,
                    ColorMode = ImportColorMode.Inverted,
                };
                // Throwing here leaves the transaction uncommitted, so disposal rolls it back.
                if (!doc.Import(dxf, opt, v3, out _))
                    throw new InvalidOperationException("Revit no pudo leer el DXF");
                tr.Commit();
            }

            // Nombre y carpeta estables: solo se añade sufijo si ya existe.
            string carpeta = Carpeta;
            string nombre = item.nombre;
            // If "Plano.dwg" exists this tries "Plano (2)", then "Plano (3)", and so on.
            for (int i = 2; File.Exists(Path.Combine(carpeta, nombre + ".dwg")); i++)
                nombre = item.nombre + " (" + i + ")";

            DWGExportOptions exp = new()
            {
                FileVersion = ACADVersion.R2013, // AutoCAD 2013
                TargetUnit = ExportUnit.Millimeter,
                SharedCoords = false,
                MergedViews = true,
            };
            // Only the 3D view that holds the import is exported.
            var ids = new List<ElementId> { v3.Id };
            if (!doc.Export(carpeta, nombre, ids, exp))
                throw new InvalidOperationException("Revit no pudo exportar el DWG");

            string ruta = Path.Combine(carpeta, nombre + ".dwg");
            // The path is confirmed before Explorer is pointed at it and before it is published.
            if (!File.Exists(ruta))
                throw new InvalidOperationException("no apareció el archivo DWG exportado");
            // Failing to open Explorer must not turn a finished conversion into an error.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + ruta + "\"") { UseShellExecute = true }); }
            catch { /* aviso sin explorador */ }

            Log.Escribir("EcosMapper DWG: " + ruta);
            _publicar(Json.Objeto(("tipo", "dwg-listo"), ("id", item.id), ("ruta", ruta),
                ("mensaje", "DWG guardado en Documentos › PRIRONIX › EcosMapper › " + nombre + ".dwg")));
        }
        catch (Exception ex) { Log.Escribir("EcosMapper DWG: " + ex); Error(item.id, "No se pudo crear el DWG: " + ex.Message); }
        finally
        {
            // The temporary project is closed without saving; cleanup errors are swallowed so the
            // queue still drains.
            try { doc?.Close(false); } catch { }
            try { Directory.Delete(tmp, true); } catch { }
            if (!_cola.IsEmpty) Execute(app);   // Revit junta los Raise pendientes en un solo Execute
        }
    }

    /// <summary>
    /// Blank or fully stripped names become "EcosMapper"; the result is capped at 80 characters.
    /// </summary>
    private static string Seguro(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) s = "EcosMapper";
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        s = s.Replace("..", "_").Trim().TrimStart('.');
        return s.Length == 0 ? "EcosMapper" : (s.Length > 80 ? s[..80] : s);
    }

    private void Error(object? id, string mensaje)
    {
        Log.Escribir("→ error DWG id=" + id + ": " + mensaje);
        _publicar(Json.Objeto(("tipo", "error"), ("id", id), ("mensaje", mensaje)));
    }
}
