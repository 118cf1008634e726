using System.Collections.Concurrent;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix
{
    /// <summary>
    /// Foto de la vista activa en 2D y 3D, para que la IA pueda revisarla: la vista activa y, según
    /// sea, una vista 3D (la primera del proyecto, o una isométrica nueva si no hay) o la primera
    /// planta. Contesta «ia-captura» con id, ok, mensaje y las imágenes (PNG en base64).
    /// </summary>
    internal sealed class CapturaVista : IExternalEventHandler
    {
        /// <summary>
        /// Longest side in pixels. With FitToPage the view is scaled to fit, so the other side
        /// comes out shorter.
        /// </summary>
        private const int Lado = 1200;   // píxeles del lado mayor: nítida y ligera para la IA
        private readonly Action<string> _publicar;
        /// <summary>
        /// Holds the ids waiting for a photo. It is filled from the panel thread and emptied in
        /// Execute on the Revit thread, so it has to be a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<object> _cola = new ConcurrentQueue<object>();

        public CapturaVista(Action<string> publicar) => _publicar = publicar;

        public ExternalEvent Evento { get; set; }

        public string GetName() => "PRIRONIX: foto de la vista";

        /// <summary>Pedido desde el panel: no usa la API de Revit.</summary>
        public void Pedir(object id)
        {
            _cola.Enqueue(id);
            var r = Evento.Raise();
            // Execute will run only when the result is Accepted or Pending. Any other result means
            // no Execute is coming for this id.
            if (r != ExternalEventRequest.Accepted && r != ExternalEventRequest.Pending)
            {
                _cola.Clear();   // sin un Execute pendiente nadie la atiende: que no la corra un pedido posterior
                Responder(id, false, "Revit no aceptó la orden ahora (" + r + "). Termina el comando activo (Esc) y vuelve a intentarlo.");
            }
        }

        public void Execute(UIApplication app)
        {
            if (!_cola.TryDequeue(out var id)) return;
            // Each run gets its own new folder. Files left by an earlier run can never match the
            // prefix search below.
            string carpeta = Path.Combine(Path.GetTempPath(), "prironix_foto_" + Guid.NewGuid().ToString("N"));
            try
            {
                var uidoc = app.ActiveUIDocument;
                if (uidoc == null)
                {
                    Responder(id, false, "Abre un proyecto de Revit para tomar la foto de la vista.");
                    return;
                }
                var doc = uidoc.Document;
                var activa = uidoc.ActiveView;
                // The second view is the other dimension. From a 3D view it is the first plan.
                // From any other view it is a 3D view, which may be created here inside its own
                // transaction.
                var otra = activa is View3D ? PrimeraPlanta(doc) : Vista3D(doc);
                // A missing second view is dropped here. A project with no plan, or a family with
                // no 3D view, still replies with the active view alone.
                var vistas = new[] { activa, otra }.Where(v => v != null).ToList();

                Directory.CreateDirectory(carpeta);
                var imagenes = new List<Dictionary<string, object>>();
                foreach (var v in vistas)
                {
                    var opciones = new ImageExportOptions
                    {
                        FilePath = Path.Combine(carpeta, "vista" + imagenes.Count),
                        ExportRange = ExportRange.SetOfViews,
                        ZoomType = ZoomFitType.FitToPage,
                        PixelSize = Lado,
                        HLRandWFViewsFileType = ImageFileType.PNG,
                        ShadowViewsFileType = ImageFileType.PNG,
                    };
                    // ExportRange.SetOfViews exports only the ids given here, one view per call.
                    opciones.SetViewsAndSheets(new List<ElementId> { v.Id });
                    doc.ExportImage(opciones);
                    // Revit arma el nombre del archivo con el tipo y el nombre de la vista: se busca por el prefijo.
                    var png = Directory.GetFiles(carpeta, "vista" + imagenes.Count + "*.png").FirstOrDefault()
                              ?? throw new InvalidOperationException("Revit no dejó la imagen de «" + v.Name + "»");
                    imagenes.Add(new Dictionary<string, object>
                    {
                        ["vista"] = v.Name,
                        ["tipo"] = v is View3D ? "3d" : "2d",
                        ["png"] = Convert.ToBase64String(File.ReadAllBytes(png)),
                    });
                }
                _publicar(Json.Objeto(("tipo", "ia-captura"), ("id", id), ("ok", true),
                    ("mensaje", "Foto de " + string.Join(" y ", vistas.Select(v => "«" + v.Name + "»")) + "."),
                    ("imagenes", imagenes)));
            }
            catch (Exception ex)
            {
                Log.Escribir("Foto de la vista: " + ex);
                Responder(id, false, "No se pudo tomar la foto de la vista: " + ex.Message);
            }
            finally
            {
                // Cleanup errors are ignored so they never replace the reply already sent. This
                // also runs after the early return when no project is open.
                try { Directory.Delete(carpeta, true); } catch { }
                if (!_cola.IsEmpty) Execute(app);   // Revit junta los Raise pendientes en un solo Execute
            }
        }

        private static View PrimeraPlanta(Document doc) =>
            new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().FirstOrDefault(v => !v.IsTemplate);

        // La primera vista 3D del proyecto; si no tiene ninguna, se crea una isométrica (como el botón 3D de Revit).
        private static View Vista3D(Document doc)
        {
            var v3 = new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View3D>().FirstOrDefault(v => !v.IsTemplate);
            // In a family document no view is created. A null here just leaves the capture with
            // only the active view.
            if (v3 != null || doc.IsFamilyDocument) return v3;
            var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);
            // With no 3D view family type there is nothing to create a view from, so the capture
            // goes without a 3D view.
            if (tipo == null) return null;
            using (var t = new Transaction(doc, "PRIRONIX: vista 3D para ECOS-IA"))
            {
                t.Start();
                v3 = View3D.CreateIsometric(doc, tipo.Id);
                t.Commit();
            }
            return v3;
        }

        private void Responder(object id, bool ok, string mensaje) =>
            _publicar(Json.Objeto(("tipo", "ia-captura"), ("id", id), ("ok", ok), ("mensaje", mensaje)));
    }
}
