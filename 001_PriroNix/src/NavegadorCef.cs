using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PriroNix
{
    // El motor CefSharp que trae Revit, puesto para mostrar la página en la ventana.
    //
    // CefSharp se toca por reflection porque no existe en todas las versiones de Revit y el
    // complemento se compila para todas.
    internal sealed class NavegadorCef : INavegador
    {
        /// <summary>
        /// True when libcef.dll sits next to the host executable. Any failure reading the process
        /// path counts as false.
        /// </summary>
        public static bool RevitUsaCef()
        {
            try
            {
                return System.IO.File.Exists(System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "") ?? "",
                    "libcef.dll"));
            }
            catch { return false; }
        }

        // Listo si libcef.dll ya está cargada en el proceso y CefSharp está inicializado.
        public static bool CefListo()
        {
            try
            {
                // GetModuleHandle only looks up a module that is already loaded and never loads
                // one, so this check does not pull CEF in early.
                if (GetModuleHandle("libcef.dll") == IntPtr.Zero) return false;

                var cef = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("CefSharp.Cef", false))
                    .FirstOrDefault(t => t != null);

                // Any loaded assembly may supply CefSharp.Cef. No such type, or a value that is
                // not a bool, reads as not ready.
                return cef?.GetProperty("IsInitialized", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) is bool inicializado && inicializado;
            }
            catch { return false; }
        }

        [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string nombre);

        private static System.Reflection.Assembly CefWpf()
        {
            // An already loaded CefSharp.Wpf is reused before asking the loader. The method
            // returns null when neither works.
            var asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "CefSharp.Wpf");
            if (asm != null) return asm;

            try { return System.Reflection.Assembly.Load("CefSharp.Wpf"); } catch { return null; }
        }

        // El prefijo con que el adaptador escribe los mensajes de la página en la consola.
        private const string Prefijo = "__prironix__:";

        // Se inyecta cada vez que termina de cargar el marco principal: le da a la página un
        // window.chrome.webview que manda los mensajes por CefSharp.PostMessage o, si no existe,
        // por console.log con el prefijo.
        private const string Adaptador = @"(function(){
  if (window.__prironixCef) return; window.__prironixCef = true;
  var envia = function(m){ var s = JSON.stringify(m);
    if (window.CefSharp && typeof CefSharp.PostMessage === 'function') CefSharp.PostMessage(s);
    else console.log('__prironix__:' + s); };
  var oyentes = [];
  window.addEventListener('prironix-mensaje', function(e){ oyentes.slice().forEach(function(cb){ try { cb({ data: e.detail }); } catch(x) {} }); });
  var wv = { postMessage: envia,
    addEventListener: function(t, cb){ if (t === 'message' && oyentes.indexOf(cb) < 0) oyentes.push(cb); },
    removeEventListener: function(t, cb){ var i = oyentes.indexOf(cb); if (i >= 0) oyentes.splice(i, 1); } };
  window.chrome = window.chrome || {}; if (!window.chrome.webview) window.chrome.webview = wv;
  window.dispatchEvent(new Event('prironix-listo'));
})();";

        private readonly Type _tipo;
        private readonly FrameworkElement _browser;
        private readonly Dispatcher _ui;
        private bool _listo;

        public NavegadorCef()
        {
            // Throws when CefSharp.Wpf is missing. GetType with true also throws when the control
            // type is absent.
            var asm = CefWpf() ?? throw new InvalidOperationException("CefSharp de Revit no está disponible");
            _tipo = asm.GetType("CefSharp.Wpf.ChromiumWebBrowser", true);
            _browser = (FrameworkElement)Activator.CreateInstance(_tipo);
            _ui = _browser.Dispatcher;

            // A missing event is only logged, so the control still works with fewer signals.
            Suscribir("FrameLoadEnd", nameof(AlTerminarCarga));
            Suscribir("LoadError", nameof(AlFallarCarga));
            Suscribir("ConsoleMessage", nameof(AlMensajeConsola));

            // Subscribed only when the CefSharp build has this event. Otherwise messages arrive
            // through the console prefix.
            if (_tipo.GetEvent("JavascriptMessageReceived") != null)
                Suscribir("JavascriptMessageReceived", nameof(AlMensajeJs));
        }

        public event Action<string, string> MensajeRecibido;
        public event Action<bool, int, string> NavegacionTerminada;
        /// <summary>
        /// CEF never raises this event, and handlers added to it are discarded.
        /// </summary>
        public event Action<string> ProcesoCaido { add { } remove { } }

        public UIElement Control => _browser;
        public bool Listo => _listo;

        public Task Iniciar(string carpetaDatos, string url)
        {
            // La URL queda como Address desde el principio: si el control todavía no está inicializado
            // CefSharp arranca solo cuando se le conecta al árbol y carga ese Address.
            _inicio = url;
            _tipo.GetProperty("Address").SetValue(_browser, url);
            return Task.CompletedTask;
        }

        public void Recargar(string url) => Cargar(url);

        public void Publicar(string json)
        {
            // Messages sent before the first main-frame load ends are dropped, not queued.
            if (!_listo) return;
            // json is spliced into the script as a literal, so it must be a complete JSON value.
            // Listeners receive it as {data: ...}, the same shape as a WebView2 message event.
            Ejecutar($"window.dispatchEvent(new CustomEvent('prironix-mensaje',{{detail:{json}}}));");
        }

        private void Suscribir(string evento, string metodo)
        {
            var e = _tipo.GetEvent(evento);
            if (e == null) { Log.Escribir("CefSharp sin evento " + evento); return; }
            var met = typeof(NavegadorCef).GetMethod(metodo, BindingFlags.Instance | BindingFlags.NonPublic);
            e.AddEventHandler(_browser, Delegate.CreateDelegate(e.EventHandlerType, this, met));
        }

        private void AlTerminarCarga(object s, EventArgs e)
        {
            var marco = Prop(e, "Frame");
            // Subframe loads are ignored; only the main frame drives readiness and the adapter.
            if (marco == null || !(Prop(marco, "IsMain") is bool esPrincipal && esPrincipal)) return;

            var url = Prop(e, "Url") as string ?? "";
            // 0 when the event carries no status code.
            int http = Prop(e, "HttpStatusCode") is int h ? h : 0;

            // CEF raises these events off the UI thread, so state changes and handlers run on the
            // dispatcher.
            _ui.InvokeAsync(() =>
            {
                _urlActual = url;

                // Si la página se fue a un sitio que no está permitido se vuelve a la inicial y
                // el enlace se abre afuera con el navegador del usuario.
                if (Uri.TryCreate(url, UriKind.Absolute, out var visitada)
                    && !PanelFamilias.EsOrigenPermitido(visitada)
                    && visitada.Scheme != "about" && visitada.Scheme != "data")
                {
                    Log.Escribir("Navegación fuera de BelvoFen, se abre afuera: " + url);
                    // Only http and https links go to the external browser. Other schemes are
                    // dropped, and the start page reloads.
                    if (visitada.Scheme == "https" || visitada.Scheme == "http")
                        Rutas.Abrir(url);
                    Cargar(_inicio);
                    return;
                }

                _listo = true;
                // The adapter is injected on every main-frame load, because each new page starts
                // without it. Its __prironixCef flag keeps a second injection into the same page
                // from adding listeners twice.
                Ejecutar(Adaptador);
                // A status of 0 counts as success, so loads without a status code also hide the
                // overlay.
                NavegacionTerminada?.Invoke(http == 0 || http < 400, http, http >= 400 ? "HTTP " + http : "");
            });
        }

        private void AlFallarCarga(object s, EventArgs e)
        {
            var marco = Prop(e, "Frame");
            if (marco == null || !(Prop(marco, "IsMain") is bool esPrincipal && esPrincipal)) return;

            // ErrorCode is an enum read by reflection, so its name is compared, not its number.
            var codigo = Prop(e, "ErrorCode")?.ToString() ?? "";
            var texto = Prop(e, "ErrorText") as string ?? "";

            // "Aborted" es navegación cancelada por un redirect (enlace a afuera, OAuth), no un fallo.
            if (codigo == "Aborted") return;

            _ui.InvokeAsync(() => NavegacionTerminada?.Invoke(false, 0, codigo + " " + texto));
        }

        private void AlMensajeJs(object s, EventArgs e)
        {
            // El origen es el del marco que mandó el mensaje, no el de la última página cargada.
            if (Prop(e, "Message") is string json)
            {
                // A missing Frame or Url gives an empty origin, which the panel then rejects.
                var origen = Prop(Prop(e, "Frame"), "Url") as string ?? "";
                _ui.InvokeAsync(() => MensajeRecibido?.Invoke(json, origen));
            }
        }

        private void AlMensajeConsola(object s, EventArgs e)
        {
            // Console lines without the exact prefix are ordinary page logging and are ignored.
            if (!(Prop(e, "Message") is string m) || !m.StartsWith(Prefijo, StringComparison.Ordinal)) return;

            // El origen es el del script que escribió la línea: el adaptador se inyecta con la dirección de su página.
            var json = m.Substring(Prefijo.Length);
            // Ejecutar injects the adapter with _urlActual as the script URL, so the adapter's
            // lines report the page address here.
            var origen = Prop(e, "Source") as string ?? "";
            _ui.InvokeAsync(() => MensajeRecibido?.Invoke(json, origen));
        }

        private void Cargar(string url)
        {
            try
            {
                // Load(string) is preferred, and setting Address is the fallback for builds
                // without it. Failures are only logged.
                var load = _tipo.GetMethod("Load", new[] { typeof(string) });
                if (load != null) load.Invoke(_browser, new object[] { url });
                else _tipo.GetProperty("Address").SetValue(_browser, url);
            }
            catch (Exception e) { Log.Escribir("CefSharp Load: " + e.Message); }
        }

        private void Ejecutar(string js)
        {
            try
            {
                // Until the native browser exists there is no main frame, and the script is
                // silently skipped.
                var navegador = _tipo.GetMethod("GetBrowser", Type.EmptyTypes)?.Invoke(_browser, null);
                var marco = navegador == null ? null : Prop(navegador, "MainFrame");
                if (marco == null) return;

                // ExecuteJavaScriptAsync may be declared only on an interface, so interfaces are
                // searched before the concrete type.
                var ejecutar = marco.GetType().GetInterfaces().Concat(new[] { marco.GetType() })
                    .Select(t => t.GetMethod("ExecuteJavaScriptAsync", new[] { typeof(string), typeof(string), typeof(int) }))
                    .FirstOrDefault(m => m != null);

                ejecutar?.Invoke(marco, new object[] { js, _urlActual, 1 });
            }
            catch (Exception e) { Log.Escribir("CefSharp ExecuteJavaScript: " + e.Message); }
        }

        private static object Prop(object o, string nombre)
        {
            if (o == null) return null;
            // Interfaces are searched as well, for properties the concrete type does not expose
            // publicly. A getter that throws reads as null, the same as a missing property.
            var p = o.GetType().GetProperty(nombre)
                    ?? o.GetType().GetInterfaces().Select(i => i.GetProperty(nombre)).FirstOrDefault(x => x != null);
            try { return p?.GetValue(o); } catch { return null; }
        }

        private string _urlActual = "";
        private string _inicio = "";
    }
}
