using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix
{
    // La edición y la versión van escritas en el propio ensamblado (XML del
    // csproj); así qué DLL/paquete es cada zip sale del .dll, no de las
    // carpetas PriroNix_2024_V1/_0.
    internal static class Producto
    {
        public const string Marca = "PRIRONIX";

        /// <summary>
        /// Read from AssemblyMetadata attributes. A build without them reports edition "2026",
        /// version "1.0" and seal 0.
        /// </summary>
        public static readonly string Edicion = Leer("MelvivioEdicion", "2026");
        public static readonly string Version = Leer("MelvivioVersion", "1.0");
        // Marca de compilación: cambia en cada build y delata a qué zip/DLL
        // pertenece un panel abierto.
        public static readonly long Sello = long.TryParse(Leer("MelvivioSello", "0"), out var s) ? s : 0;

        /// <summary>
        /// Example: "2026 · v1.0"; NombreCompleto then gives "PRIRONIX 2026 · v1.0".
        /// </summary>
        public static string EdicionYVersion { get { return Edicion + " · v" + Version; } }
        public static string NombreCompleto { get { return Marca + " " + EdicionYVersion; } }

        private static string Leer(string clave, string porDefecto)
        {
            // With duplicate keys the first attribute found wins. A null Value also falls back to
            // the default.
            var atributo = typeof(Producto).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == clave);
            return atributo?.Value ?? porDefecto;
        }
    }

    // =====================================================================
    //  PUENTE BELVOFEN ⇄ REVIT
    //  Recibe el mensaje «cargar-familia» de la página, descarga el .rfa y lo
    //  carga en el documento activo por medio de un ExternalEvent (toda la API
    //  de Revit se usa siempre desde el hilo principal).
    // =====================================================================
    internal sealed class Puente
    {
        private readonly string _version;
        private readonly CargadorFamilia _cargador;
        private readonly ExternalEvent _evento;
        private readonly CargadorTextura _texturas;
        // Lo más reciente que vio el plugin (proyecto ya abierto al abrir Revit,
        // o cualquier cambio después). Se le entrega a la página en cuanto se abre.
        public string Proyecto { get; private set; } = "";
        // Vista de la página a la que hay que saltar cuando la página vuelve a
        // abrir (null ≙ no saltar a ningún lado).
        public string VistaPendiente { get; set; }
        /// <summary>
        /// Starts as a no-op, so anything published before the panel wires it is dropped rather
        /// than throwing.
        /// </summary>
        public Action<string> Publicar { get; set; } = _ => { };  // lo pone PanelFamilias

        // Lo último que describe el archivo en Revit; viaja a la página en cada
        // mensaje «revit», y la ventana TIN local se refresca con ella.
        public string InfoProyecto { get; private set; } = "{}";
        public void ActualizarInfo(Document doc)
        {
            // InfoProyecto is set before sending, so the "revit" message already carries the new
            // info.
            InfoProyecto = InfoTopografia.Leer(doc);
            EnviarEstadoRevit();
            VentanaTopografia.ActualizarEstado();
        }

        // Un solo HttpClient para todas las descargas, con descompresión
        // automática y un tope generoso de tiempo (las familias pesan MB).
        private static readonly HttpClient Http = CrearHttp();
        // No se descarga dos veces al mismo tiempo: si la página repite el pedido,
        // el segundo espera y luego ve que el archivo ya está.
        private static readonly SemaphoreSlim UnaDescargaALaVez = new SemaphoreSlim(1, 1);

        private static HttpClient CrearHttp()
        {
            var h = new HttpClient(new HttpClientHandler
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
            });
            // A timeout surfaces as TaskCanceledException, which Descargar turns into its "took
            // too long" message.
            h.Timeout = TimeSpan.FromMinutes(5);
            // Example: "PRIRONIX/2026-1.0 (Revit)".
            h.DefaultRequestHeaders.UserAgent.ParseAdd("PRIRONIX/" + Producto.Edicion + "-" + Producto.Version + " (Revit)");
            return h;
        }



        public Puente(string versionRevit)
        {
            _version = versionRevit;
            _cargador = new CargadorFamilia(this);
            _evento = ExternalEvent.Create(_cargador);
            // The handler needs its own event, but ExternalEvent.Create needs the handler first.
            // So it is assigned after creation.
            _cargador.Evento = _evento;
            // These lambdas read Publicar when they run, not now. Messages therefore reach
            // whatever Publicar the panel sets later.
            _texturas = new CargadorTextura(json => Publicar(json));
            _texturas.Evento = ExternalEvent.Create(_texturas);
            var captura = new CapturaVista(json => Publicar(json));
            captura.Evento = ExternalEvent.Create(captura);
            // Puente keeps no reference to captura; it is reachable only through
            // Ia.ControlIa.Captura.
            Ia.ControlIa.Captura = captura;
        }

        public void EnviarEstadoRevit()
        {
            Publicar(Json.Objeto(
                ("tipo", "revit"), ("version", _version), ("proyecto", Proyecto),
                ("info", new JsonCrudo(InfoProyecto))));
            // The jump is resent with every state message until the page answers "vista-ok", which
            // clears it.
            if (!string.IsNullOrEmpty(VistaPendiente))
                Publicar(Json.Objeto(("tipo", "ir"), ("vista", VistaPendiente)));
        }

        public void IrA(string vista)
        {
            // Stored as well as sent, so a page that is not open yet still gets it on its next
            // "hola".
            VistaPendiente = vista;
            Publicar(Json.Objeto(("tipo", "ir"), ("vista", vista)));
        }

        public void ActualizarProyecto(string titulo)
        {
            // null and "" count as the same title, so no message is sent when nothing really
            // changed.
            if ((titulo ?? "") == Proyecto) return;
            Proyecto = titulo ?? "";
            EnviarEstadoRevit();
        }

        // ----- respuestas a la página ------------------------------------
        // Para el mismo pedido puede llegar más de una respuesta: primero
        // «colocando» (la familia ya está descargada) y al final «cargada» o
        // «error».
        internal void Responder(string tipo, object id, string mensaje = null, string aviso = null)
        {
            // When both are given, only mensaje is sent. aviso is still logged below.
            string json = mensaje != null
                ? Json.Objeto(("tipo", tipo), ("id", id), ("mensaje", mensaje))
                : aviso != null
                    ? Json.Objeto(("tipo", tipo), ("id", id), ("aviso", aviso))
                    : Json.Objeto(("tipo", tipo), ("id", id));
            if (tipo == "error") Log.Escribir("→ error id=" + id + ": " + mensaje);
            if (aviso != null) Log.Escribir("→ cargada con aviso id=" + id + ": " + aviso);
            Publicar(json);
        }

        // ----- mensajes que llegan de la página --------------------------
        // `origen` es la URL de la página que lo mandó. Las órdenes de IA solo
        // se aceptan desde el panel, así que aquí se comprueba también el origen.
        public void Recibir(string json, Uri origen = null)
        {
            Dictionary<string, object> msg;
            try
            {
                var v = Json.Leer(json);
                // A first parse that yields a string means the JSON came wrapped in quotes, so it
                // is parsed again.
                if (v is string anidado) v = Json.Leer(anidado);   // por si alguien lo manda doblemente serializado
                msg = v as Dictionary<string, object>;
            }
            catch (Exception ex) { Log.Escribir("Mensaje no es JSON válido: " + ex.Message); return; }
            // Arrays, numbers and JSON null end up here and are dropped silently.
            if (msg == null) return;

            if (Ia.ControlIa.EsMensajeIa(Json.Txt(msg, "tipo")))
            {
                // Solo la página del panel manda órdenes de IA; vale también
                // con la barra final (/prironix/).
                string ruta = origen?.AbsolutePath.TrimEnd('/') ?? "";
                if (!ruta.Equals("/prironix", StringComparison.OrdinalIgnoreCase))
                {
                    Log.Escribir("[ECOS-IA] Mensaje ignorado: no viene del panel ("
                                 + origen + ")");
                    return;
                }
                Ia.ControlIa.Atender(msg, Publicar);
                return;
            }

            // Unknown message types are ignored.
            switch (Json.Txt(msg, "tipo"))
            {
                // The task is discarded. Preparar reports its own failures through Responder, so
                // the page still gets an answer.
                case "cargar-familia":   _ = Preparar(msg, nuevoProyecto: false); break;
                case "nuevo-proyecto":   _ = Preparar(msg, nuevoProyecto: true); break;
                case "cargar-textura":   _texturas.Preparar(msg); break;
                case "abrir-topografia": VentanaTopografia.Mostrar(); break;
                case "convertir-dwg":    VentanaTopografia.PedirDwg(msg); break;
                case "crear-topografia": VentanaTopografia.AtenderPedido(msg, Publicar); break;
                case "hola":
                    // La página acaba de abrir: entregarle el estado más reciente
                    // (proyecto abierto al abrir Revit, o el último cambio).
                    EnviarEstadoRevit();
                    break;
                case "vista-ok":         VistaPendiente = null; break;
                case "plugin-actualizar": Ia.ControlIa.Atender(msg, Publicar); break;
            }
        }

        // Descargar y cargar una familia ocupa segundos. La página envía su propio
        // id con cada pedido y se le avisa en cuanto el archivo está listo en Revit,
        // así puede mostrar que la familia se está cargando.
        private async Task Preparar(Dictionary<string, object> msg, bool nuevoProyecto)
        {
            // A missing id stays null and is echoed back as null.
            msg.TryGetValue("id", out var id);
            string nombre = Json.Txt(msg, "nombre");
            string url = Json.Txt(msg, "url");
            string archivo = Json.Txt(msg, "nombreArchivo");
            bool colocar = Json.Bool(msg, "colocar", true);
            // BelvoFen informa la clase (tipoFamilia = tipo de familia, clase, categoria) para enganchar al activar.
            string clase = new[] { "tipoFamilia", "clase", "categoria" }
                .Select(k => Json.Txt(msg, k)).FirstOrDefault(v => v != "") ?? "modelo";
            Log.Escribir($"← {Json.Txt(msg, "tipo")} id={id} «{nombre}» archivo={archivo} colocar={colocar} clase={clase}");
            string queEs = nuevoProyecto ? "la plantilla" : "la familia";

            try
            {
                // Only https, or http to a loopback host such as localhost, is accepted before
                // anything is downloaded.
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                    !(uri.Scheme == "https" ||
                      (uri.Scheme == "http" && uri.IsLoopback)))     // solo para probar contra un servidor local
                {
                    Responder("error", id, "El enlace de descarga de " + queEs + " no es válido. " +
                                           "Vuelve a pulsar el botón en la biblioteca.");
                    return;
                }

                // The default extension only applies when nombreArchivo is blank. A supplied name
                // keeps its own extension and is checked below.
                string nombreSeguro = NombreSeguro(archivo, nombre, nuevoProyecto ? ".rte" : ".rfa");
                string ext = Path.GetExtension(nombreSeguro).ToLowerInvariant();
                AccionPedido accion;
                if (nuevoProyecto)
                {
                    if (ext != ".rte")
                    {
                        Responder("error", id, "Para crear un proyecto hace falta una plantilla de " +
                                               "proyecto de Revit (.rte). «" + archivo + "» no lo es.");
                        return;
                    }
                    accion = AccionPedido.NuevoProyecto;
                }
                else if (ext == ".rfa") accion = AccionPedido.CargarFamilia;
                else if (ext == ".rft") accion = AccionPedido.NuevaFamilia;
                else
                {
                    Responder("error", id, "Solo se pueden cargar familias (.rfa) o plantillas de " +
                                           "familia (.rft). «" + archivo + "» no lo es.");
                    return;
                }

                // Families go to Rutas.Familias; both kinds of template go to Rutas.Plantillas.
                string carpeta = accion == AccionPedido.CargarFamilia ? Rutas.Familias : Rutas.Plantillas;
                string ruta = Path.Combine(carpeta, nombreSeguro);

                // Con varios componentes de una categoría en el panel, el plugin puede descargar a la vez; serializarlo evita leer una familia a medio escribir.
                var error = await Descargar(uri, ruta);
                if (error != null) { Responder("error", id, error); return; }

                // Con la plantilla el comandito sigue girando hasta que el proyecto o familia está abierto y visible en Revit.
                if (!nuevoProyecto) Responder("colocando", id);

                _cargador.Encolar(new PedidoFamilia
                {
                    Id = id, Accion = accion,
                    Nombre = string.IsNullOrWhiteSpace(nombre)
                        ? Path.GetFileNameWithoutExtension(nombreSeguro) : nombre,
                    Ruta = ruta, Colocar = colocar, Clase = clase,
                });
                // Accepted and Pending both leave the queued order in place to be handled by the
                // event.
                var estado = _evento.Raise();
                if (estado != ExternalEventRequest.Accepted &&
                    estado != ExternalEventRequest.Pending)
                {
                    // Si Revit no admite el evento, se limpia la orden pendiente y se comunica el fallo de inmediato.
                    _cargador.Descartar(id);
                    Responder("error", id, "Revit no aceptó la orden en este momento (" + estado + "). " +
                                           "Termina el comando que tengas activo (pulsa Esc) y vuelve a intentarlo.");
                }
            }
            catch (Exception ex)
            {
                Log.Escribir("Preparar: " + ex);
                Responder("error", id, "Algo falló al preparar " + queEs + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null on success, including when a valid file is already there. Otherwise it
        /// returns a message meant for the user.
        /// </summary>
        private static async Task<string> Descargar(Uri uri, string ruta)
        {
            // Every download goes through the same semaphore, even to different paths. That keeps
            // the existence check and the final move from racing with another download.
            await UnaDescargaALaVez.WaitAsync().ConfigureAwait(false);
            try
            {
                // A file that is already present and passes the check is reused without contacting
                // the server. A truncated or non-Revit one is downloaded again.
                if (File.Exists(ruta) && EsArchivoRevit(ruta)) return null;   // ya estaba

                // Writing to a ".parcial" file first means the final path only ever receives a
                // complete file that passed EsArchivoRevit.
                string temporal = ruta + ".parcial";
                HttpResponseMessage respuesta;
                try
                {
                    // ResponseHeadersRead streams the body straight to disk instead of buffering
                    // several MB in memory.
                    respuesta = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                }
                catch (TaskCanceledException)
                {
                    return "La descarga de la familia tardó demasiado. Revisa tu conexión y vuelve a intentarlo.";
                }
                catch (HttpRequestException ex)
                {
                    return "No se pudo descargar la familia (sin conexión con el servidor): " + ex.Message;
                }
                using (respuesta)
                {
                    int codigo = (int)respuesta.StatusCode;
                    // 401, 403, 404 and 410 are treated as an expired link. Any other non-success
                    // code is treated as a passing server failure.
                    if (codigo == 404 || codigo == 410 || codigo == 401 || codigo == 403)
                        return "El enlace de descarga venció o ya no es válido (código " + codigo + "). " +
                               "Vuelve a pulsar Colocar en la biblioteca.";
                    if (!respuesta.IsSuccessStatusCode)
                        return "El servidor no entregó la familia (código " + codigo + "). " +
                               "Inténtalo de nuevo en un momento.";

                    using (var origen = await respuesta.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var destino = File.Create(temporal))
                        await origen.CopyToAsync(destino).ConfigureAwait(false);
                }

                if (!EsArchivoRevit(temporal))
                {
                    File.Delete(temporal);
                    return "Lo que llegó del servidor no es un archivo de Revit (¿se pidió iniciar " +
                           "sesión?). Recarga la biblioteca y vuelve a intentarlo.";
                }
                // File.Move fails when the destination exists, so an old file that failed the
                // check above is deleted first.
                if (File.Exists(ruta)) File.Delete(ruta);
                File.Move(temporal, ruta);
                // Whole KB, truncated: 1536 bytes logs as 1 KB.
                Log.Escribir("Descargado " + ruta + " (" + (new FileInfo(ruta).Length / 1024) + " KB)");
                return null;
            }
            catch (IOException ex)
            {
                return "No se pudo guardar la familia en " + Rutas.Familias + ": " + ex.Message;
            }
            finally
            {
                // Released in finally, so an early return or exception never blocks later
                // downloads. Exceptions other than IOException still propagate to Preparar's
                // catch.
                UnaDescargaALaVez.Release();
            }
        }

        // Una familia (.rfa), plantilla de familia (.rft) o plantilla de proyecto (.rte)
        // nunca pesa menos de 512 bytes, y las tres son archivos compuestos (CFBF).
        // Eso permite descartar al instante la página de error o de login que
        // algún día se cuele en lugar del archivo, y volver a bajar uno corrupto.
        private static bool EsArchivoRevit(string ruta)
        {
            try
            {
                var cabecera = new byte[8];
                using (var stream = File.OpenRead(ruta))
                {
                    // Files under 512 bytes, or unable to supply 8 header bytes, are rejected
                    // before comparing.
                    if (stream.Length < 512 || stream.Read(cabecera, 0, 8) != 8) return false;
                }
                // Any mismatch with these first 8 bytes returns false.
                byte[] cfbf = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
                return cabecera.SequenceEqual(cfbf);
            }
            catch { return false; }
        }

        // Un nombre de archivo solo puede acabar en la carpeta de familias:
        // nada de rutas, barras ni caracteres raros que lo saquen de ahí.
        private static string NombreSeguro(string archivo, string nombre, string extPorDefecto)
        {
            // Example: an empty archivo, nombre "Puerta" and ".rfa" give "Puerta.rfa"; both blank
            // give "archivo.rfa".
            string n = string.IsNullOrWhiteSpace(archivo)
                ? (string.IsNullOrWhiteSpace(nombre) ? "archivo" : nombre) + extPorDefecto
                : archivo;
            // Turning / into \ lets GetFileName drop folder parts written with either slash. For
            // example "a/b/c.rfa" becomes "c.rfa" and "..\x.rfa" becomes "x.rfa".
            n = Path.GetFileName((n ?? "").Replace('/', '\\'));
            foreach (char c in Path.GetInvalidFileNameChars())
                n = n.Replace(c, '_');
            // Leading dots are removed, so ".rfa" turns into "rfa". That has no extension and is
            // then refused by the extension check in Preparar.
            n = n.Trim().TrimStart('.');
            // Example: "..." trims to "" and becomes "archivo.rfa".
            return string.IsNullOrEmpty(n) ? "archivo" + extPorDefecto : n;
        }
    }
}
