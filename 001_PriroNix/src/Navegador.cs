/*
 * Hosts a WebView2 control as the plugin's browser and reports the page's messages, navigation
 * results and process failures through events. Iniciar must run first: it sets up the loader,
 * creates the environment on the given data folder, configures settings and attaches handlers
 * before the first Navigate. Until then, Publicar and Recargar do nothing. Navigation stays inside
 * only for allowed origins, the three sign-in hosts, or about/data/blob addresses; other
 * http/https links open outside.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace PriroNix
{
    // El navegador real: WebView2 (Edge) metido en la ventana.
    internal sealed class Navegador : INavegador
    {
        public UIElement Control => _control;

        private readonly WebView2 _control = new WebView2();
        /// <summary>
        /// Static, so it is shared by every instance. It is set before the attempt, so a failed
        /// SetLoaderDllFolderPath is never retried.
        /// </summary>
        private static bool _loaderListo;

        // Versión del runtime de WebView2 instalado, o null si no hay ninguno.
        public static string VersionRuntime()
        {
            // The loader folder has to be set before any environment call, so the version check
            // prepares it too.
            PrepararLoader();
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString(null); }
            catch (WebView2RuntimeNotFoundException) { return null; }
        }

        // `SetLoaderDllFolderPath` hace que busque `WebView2Loader.dll` en la carpeta del plugin
        // cuando el DLL está ahí.
        public static void PrepararLoader()
        {
            if (_loaderListo) return;

            _loaderListo = true;

            try
            {
                if (System.IO.File.Exists(System.IO.Path.Combine(Rutas.Plugin, "WebView2Loader.dll")))
                    CoreWebView2Environment.SetLoaderDllFolderPath(Rutas.Plugin);
            }
            catch (Exception e) { Log.Escribir("SetLoaderDllFolderPath ignorado: " + e.Message); }
        }

        public event Action<string, string> MensajeRecibido;
        public event Action<bool, int, string> NavegacionTerminada;
        public event Action<string> ProcesoCaido;

        private CoreWebView2 Core => _control.CoreWebView2;

        public async Task Iniciar(string carpetaDatos, string url)
        {
            PrepararLoader();

            var env = await CoreWebView2Environment.CreateAsync(null, carpetaDatos);

            // Core stays null until this completes, and the settings and handlers below depend on
            // it.
            await _control.EnsureCoreWebView2Async(env);

            var ajustes = Core.Settings;
            ajustes.IsStatusBarEnabled = false;
            // El clic derecho tiene que andar igual que en el sitio.
            ajustes.AreDefaultContextMenusEnabled = true;
            ajustes.IsZoomControlEnabled = true;
            ajustes.AreDevToolsEnabled = false;

            Core.WebMessageReceived += (o, e) =>
            {
                string json;
                // If reading the JSON throws, the message is dropped without raising
                // MensajeRecibido.
                try { json = e.WebMessageAsJson; }
                catch { return; }

                MensajeRecibido?.Invoke(json, e.Source ?? "");
            };

            Core.NavigationCompleted += (o, e) =>
                NavegacionTerminada?.Invoke(e.IsSuccess, e.HttpStatusCode,
                    e.IsSuccess ? "" : e.WebErrorStatus.ToString());

            Core.ProcessFailed += (o, e) => ProcesoCaido?.Invoke(e.ProcessFailedKind.ToString());

            Core.NewWindowRequested += (o, e) =>
            {
                // Sign-in popups keep Handled false, so WebView2 opens its own window for them.
                // Every other request is marked handled and sent to the external browser instead.
                if (EsInicioDeSesion(e.Uri)) return;

                e.Handled = true;
                AbrirAfuera(e.Uri);
            };

            Core.NavigationStarting += (o, e) =>
            {
                // A URI that cannot be parsed as absolute is let through unchecked.
                if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var destino)) return;

                if (destino.Scheme == "about" || destino.Scheme == "data" || destino.Scheme == "blob") return;
                if (PanelFamilias.EsOrigenPermitido(destino) || EsInicioDeSesion(e.Uri)) return;

                // Un enlace a otro sitio no entra en la ventana: se abre afuera y la sesión queda
                // donde estaba.
                e.Cancel = true;
                AbrirAfuera(e.Uri);
            };

            // Navigating only after the handlers are attached makes the first load pass through
            // NavigationStarting too.
            Core.Navigate(url);
        }

        private static void AbrirAfuera(string uri)
        {
            // Only http and https reach Rutas.Abrir; a mailto: link, for example, is only logged.
            if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http"))
                Rutas.Abrir(u.AbsoluteUri);
            else
                Log.Escribir("Enlace ignorado (solo http/https): " + uri);
        }

        private static bool EsInicioDeSesion(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || u.Scheme != "https") return false;

            // The host must match exactly after lowercasing; a subdomain such as
            // x.accounts.google.com does not count.
            var huesped = u.Host.ToLowerInvariant();
            return huesped == "accounts.google.com"
                || huesped == "login.microsoftonline.com"
                || huesped == "appleid.apple.com";
        }

        // Lo que el plugin le dice a la página.
        public void Publicar(string json)
        {
            // Before Iniciar, Core is null and the post is skipped; errors from the call are
            // logged.
            try { Core?.PostWebMessageAsJson(json); }
            catch (Exception e) { Log.Escribir("PostWebMessageAsJson: " + e.Message); }
        }

        public void Recargar(string url)
        {
            if (Core != null) Core.Navigate(url);
        }

        /// <summary>
        /// This becomes true once EnsureCoreWebView2Async has finished in Iniciar.
        /// </summary>
        public bool Listo => _control.CoreWebView2 != null;
    }
}
