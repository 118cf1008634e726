using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix
{
    /// <summary>
    /// La parte del puente que corre en el hilo de Revit: carga la familia descargada en el proyecto
    /// activo y deja empezada su colocación (la ubicas con el ratón, Esc para terminar), o crea un
    /// proyecto (.rte) o una familia (.rft) nuevos, los guarda en Documentos/PRIRONIX y los abre.
    /// Contesta a la página por el puente: «cargada» o «error».
    /// </summary>
    internal sealed class CargadorFamilia : IExternalEventHandler
    {
        private readonly Puente _puente;
        /// <summary>
        /// A plain list under lock, not a queue, because Descartar must remove entries from the
        /// middle.
        /// </summary>
        private readonly List<PedidoFamilia> _cola = new List<PedidoFamilia>();

        public CargadorFamilia(Puente puente) => _puente = puente;

        public ExternalEvent Evento { get; set; }

        public string GetName() => "PRIRONIX: cargar familia";

        public void Encolar(PedidoFamilia pedido)
        {
            lock (_cola) _cola.Add(pedido);
        }

        /// <summary>Quita de la cola el pedido de ese id (Revit no aceptó el evento).</summary>
        public void Descartar(object id)
        {
            // Equals compares by value, so a boxed id still matches. Every request with that id is
            // removed, not just the first.
            lock (_cola) _cola.RemoveAll(p => Equals(p.Id, id));
        }

        public void Execute(UIApplication app)
        {
            PedidoFamilia p;
            // The oldest request is taken and removed under the lock. Encolar and Descartar run on
            // other threads.
            lock (_cola)
            {
                if (_cola.Count == 0) return;
                p = _cola[0];
                _cola.RemoveAt(0);
            }
            try
            {
                if (p.Accion == AccionPedido.CargarFamilia) Cargar(app, p);
                else Crear(app, p);
            }
            catch (Exception ex)
            {
                Log.Escribir("CargadorFamilia: " + ex);
                // The reply names the action that failed. A transaction left open by Cargar is
                // rolled back when its using block disposes it.
                _puente.Responder("error", p.Id, "Revit no pudo " + (p.Accion == AccionPedido.CargarFamilia
                    ? "cargar la familia" : "crear el archivo") + ": " + ex.Message);
            }
        }

        private void Cargar(UIApplication app, PedidoFamilia p)
        {
            var uidoc = app.ActiveUIDocument;
            // Families can only be placed in a project. An open family document is refused just
            // like no document.
            if (uidoc == null || uidoc.Document.IsFamilyDocument)
            {
                _puente.Responder("error", p.Id, "Abre un proyecto de Revit para cargar la familia «" + p.Nombre + "».");
                return;
            }
            var doc = uidoc.Document;
            FamilySymbol tipo;
            using (var t = new Transaction(doc, "PRIRONIX: cargar " + p.Nombre))
            {
                t.Start();
                // Si ya estaba cargada, Revit no la vuelve a cargar: se usa la del proyecto.
                string nombre = Path.GetFileNameWithoutExtension(p.Ruta);
                // The fallback finds the family by the file name without extension. It only works
                // when the family keeps the file's name.
                if (!doc.LoadFamily(p.Ruta, out Family familia))
                    familia = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                        .FirstOrDefault(f => f.Name == nombre);
                tipo = familia?.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
                if (tipo == null)
                {
                    // Rolling back undoes a load that brought in no usable type, so the project is
                    // left unchanged.
                    t.RollBack();
                    _puente.Responder("error", p.Id, "Revit no encontró ningún tipo en la familia «" + p.Nombre + "».");
                    return;
                }
                // A type has to be active before it can be placed. This must happen inside the
                // transaction.
                if (!tipo.IsActive) tipo.Activate();
                t.Commit();
            }
            Log.Escribir($"Familia «{tipo.FamilyName}» lista (clase {p.Clase}), colocar={p.Colocar}");
            // La colocación empieza cuando el evento termina: la página ya puede dar la familia por cargada.
            if (p.Colocar) uidoc.PostRequestForElementTypePlacement(tipo);
            _puente.Responder("cargada", p.Id);
        }

        private void Crear(UIApplication app, PedidoFamilia p)
        {
            bool proyecto = p.Accion == AccionPedido.NuevoProyecto;
            string sub = proyecto ? "Proyectos" : "Familias";
            // p.Ruta here is the template (.rte or .rft) the new file is built from, not the file
            // to load.
            var doc = proyecto ? app.Application.NewProjectDocument(p.Ruta) : app.Application.NewFamilyDocument(p.Ruta);
            string ruta = Rutas.Libre(Rutas.Creados(sub), p.Nombre, proyecto ? ".rvt" : ".rfa");
            // The new document has no window of its own. It is saved to disk, closed, and then
            // opened again through the UI so it becomes the active document.
            doc.SaveAs(ruta);
            doc.Close(false);
            app.OpenAndActivateDocument(ruta);
            Log.Escribir("Creado y abierto " + ruta);
            _puente.Responder("cargada", p.Id, "Se creó «" + Path.GetFileName(ruta) + "» en Documentos › PRIRONIX › " + sub + ".");
        }
    }
}
