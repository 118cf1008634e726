/*
 * Hosts the library web page inside a dockable Revit pane, in an embedded browser behind a loading
 * and error card. The constructor builds the card and points the Puente's Publicar delegate at
 * PublicarEnPagina. On Loaded it schedules Iniciar, which checks that a browser runtime exists and
 * then creates and starts the browser (WebView2, or CefSharp when Revit supplies it). Navigation
 * results either hide the card or refill it with retry buttons. Messages from the page go through
 * an origin check before reaching Puente.Recibir, and Reintentar either reloads a ready browser or
 * restarts Iniciar.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriroNix.UI;
using Grid = System.Windows.Controls.Grid;
using Panel = System.Windows.Controls.Panel;
using RevitApplication = Autodesk.Revit.ApplicationServices.Application;

namespace PriroNix
{
    // =====================================================================
    //  PANEL ACOPLABLE · FAMILIAS
    //  Hospeda el mismo BelvoFen que la orden, dentro del panel lateral de
    //  Revit: desde el botón «Colocar» de la biblioteca la familia se carga
    //  en el proyecto y queda elegida para colocarla con un clic en el
    //  modelo.
    // =====================================================================
    public class PanelFamilias : Page, IDockablePaneProvider
    {
        // Desde la landing de la orden se puede apuntar a otro servidor sin
        // recompilar (`set PRIRONIX_URL=http://localhost:3000/...`).
        public static readonly string Url =
            string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("PRIRONIX_URL"))
                ? "https://belvofen.example/prironix"
                : Environment.GetEnvironmentVariable("PRIRONIX_URL").Trim();

        /// <summary>
        /// Opened by the «Descargar WebView2» button that EstadoSinRuntime shows when the runtime
        /// check fails.
        /// </summary>
        public const string UrlDescargaRuntime =
            "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        private readonly Puente _puente;
        private readonly Grid _raiz = new Grid();
        private readonly Border _capa;            // pantalla de carga / errores
        private readonly TextBlock _capaTitulo;
        private readonly TextBlock _capaTexto;
        private readonly WrapPanel _capaBotones;
        /// <summary>
        /// Created once in CrearNavegador and kept for the life of the panel; later retries reuse
        /// this instance instead of building another control.
        /// </summary>
        private INavegador _nav;
        /// <summary>
        /// Blocks re-entry into Iniciar while its await is still pending, because Loaded can fire
        /// again each time the pane is shown.
        /// </summary>
        private bool _iniciando;
        /// <summary>
        /// Cached result of the CEF detection; null means it has not been checked yet.
        /// </summary>
        private static bool? _usaCef;

        internal PanelFamilias(Puente puente)
        {
            _puente = puente;
            // El puente llama a este delegado en cuanto alguien pide recargar la
            // página; manda los datos a la página que ya está abierta.
            _puente.Publicar = PublicarEnPagina;

            Background = Brushes.White;
            MinWidth = 300;
            Content = _raiz;

            _capaTitulo = new TextBlock
            {
                FontSize = 15, FontWeight = FontWeights.Bold,
                Foreground = MaqUI.Br("#1E2733"), TextWrapping = TextWrapping.Wrap
            };
            _capaTexto = new TextBlock
            {
                FontSize = 12.5, Foreground = MaqUI.Br("#64748B"),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
                LineHeight = 18
            };
            _capaBotones = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };

            // Lo primero que se ve mientras la página de BelvoFen termina de
            // cargar: marca + mensaje + acción.
            var marca = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 14)
            };
            // El mismo dibujo que el botón de la cinta, en todos los estados.
            marca.Children.Add(new Image
            {
                Source = Iconos.Familias, Width = 34, Height = 34,
                Margin = new Thickness(0, 0, 10, 0)
            });
            marca.Children.Add(new TextBlock
            {
                Text = Producto.NombreCompleto, FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = MaqUI.Br("#1E2733"), VerticalAlignment = VerticalAlignment.Center
            });

            var cajaCapa = new StackPanel();
            cajaCapa.Children.Add(marca);
            cajaCapa.Children.Add(_capaTitulo);
            cajaCapa.Children.Add(_capaTexto);
            cajaCapa.Children.Add(_capaBotones);

            _capa = new Border
            {
                Background = Brushes.White, Padding = new Thickness(24),
                Child = new Border
                {
                    Background = MaqUI.Br("#F5F7FA"),
                    BorderBrush = MaqUI.Br("#E2E7ED"), BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 18, 20, 18),
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 40, 0, 0),
                    Child = cajaCapa
                }
            };
            // Z-index 10 keeps the card above the browser control, which CrearNavegador inserts at
            // index 0 of the same Grid.
            Panel.SetZIndex(_capa, 10);
            _raiz.Children.Add(_capa);

            // The card is visible from construction, so the pane never shows a blank browser area
            // while startup runs.
            Estado("Conectando con BelvoFen…", "Abriendo la biblioteca de familias.");

            // InvokeAsync lets the Loaded handler return before the async startup begins on the
            // dispatcher.
            Loaded += (s, e) => Dispatcher.InvokeAsync(Iniciar);
        }

        // ---- IDockablePaneProvider: cómo se comporta el panel -------------
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = this;
            // Anclado a la derecha; si se suelta, flota junto al borde derecho
            // de la pantalla, a media altura.
            var wa = SystemParameters.WorkArea;
            const int ancho = 430;
            // Worked example: with a work area right edge of 1920 and top of 0, der is 1880 and
            // arriba is 110. The floating rectangle then spans x 1450 to 1880, and from y 110 down
            // to 50 pixels above the work area bottom.
            int der = (int)wa.Right - 40, arriba = (int)wa.Top + 110;
            data.InitialState = new DockablePaneState
            {
                DockPosition = DockPosition.Right
            };
            data.InitialState.SetFloatingRectangle(
                new Rectangle(der - ancho, arriba, der, (int)wa.Bottom - 50));
            // The pane stays hidden until something shows it explicitly.
            data.VisibleByDefault = false;
        }

        // ---- comprobaciones previas ----------------------------------------
        /// <summary>¿Está instalado Microsoft Edge WebView2 Runtime?</summary>
        public static bool HayRuntime(out string problema)
        {
            // Revit 2026 trae su propio navegador (CEF) y no usa WebView2.
            if (UsaCefDeRevit) { problema = ""; return true; }
            // If the runtime components cannot even load, the exception becomes a message asking
            // to reinstall the plugin rather than escaping to Revit.
            try
            {
                var v = VersionRuntime();
                // A null or empty version string counts as not installed.
                if (string.IsNullOrEmpty(v))
                {
                    problema = "PRIRONIX muestra la biblioteca con Microsoft Edge WebView2 y no está " +
                               "instalado en esta PC. Descárgalo gratis de Microsoft (\"Evergreen " +
                               "Bootstrapper\"), instálalo y vuelve a pulsar Familias. No hace falta reiniciar Revit.";
                    return false;
                }
                problema = "";
                return true;
            }
            catch (Exception ex)
            {
                Log.Escribir("Comprobar WebView2: " + ex);
                problema = "No se pudieron cargar los componentes de WebView2 del plugin (" + ex.GetType().Name +
                           ": " + ex.Message + "). Reinstala PRIRONIX con instalar.ps1. Si sigue igual, " +
                           "instala o repara Microsoft Edge WebView2.";
                return false;
            }
        }

        /// <summary>
        /// NoInlining keeps the call to Navegador in its own method, so a failure to load the
        /// WebView2 types surfaces when this method runs, inside HayRuntime's try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string VersionRuntime()
        {
            return UsaCefDeRevit ? "CefSharp de Revit" : Navegador.VersionRuntime();
        }

        // Revit 2025/2026 traen CefSharp propio (usan .NET 8). Detectarlo a
        // tiempo de ejecución evita acoplarse a un build concreto de Revit.
        internal static bool UsaCefDeRevit
        {
            get
            {
                // Detection runs only once; every later read returns the cached value.
                if (_usaCef.HasValue) return _usaCef.Value;
                _usaCef = NavegadorCef.RevitUsaCef();
                return _usaCef.Value;
            }
        }

        // La landing pública habla con este panel (orígenes permitidos para el puente).
        internal static bool EsOrigenPermitido(Uri u)
        {
            if (u == null) return false;
            Uri meta;
            if (Uri.TryCreate(Url, UriKind.Absolute, out meta) &&
                string.Equals(u.Host, meta.Host, StringComparison.OrdinalIgnoreCase))
                return true;
            string h = u.Host.ToLowerInvariant();
            return u.Scheme == "https" && (h == "belvofen.example" || h.EndsWith(".belvofen.example"));
        }

        // ---- navegador -------------------------------------------------------
        private async void Iniciar()
        {
            // Returns if startup is already running or the browser is ready, so repeated Loaded
            // events never create a second browser.
            if (_iniciando || (_nav != null && _nav.Listo)) return;
            _iniciando = true;
            try
            {
                string problema;
                if (!HayRuntime(out problema))
                {
                    EstadoSinRuntime(problema);
                    return;
                }
                Estado("Conectando con BelvoFen…", "Abriendo la biblioteca de familias.");
                await CrearNavegador();
            }
            catch (Exception ex)
            {
                Log.Escribir("Iniciar WebView2: " + ex);
                Estado("No se pudo iniciar el navegador",
                       "WebView2 no arrancó dentro de Revit: " + ex.Message + "\n\n" +
                       "Cierra y reabre el panel. Si se repite, revisa el registro en " + Rutas.ArchivoLog,
                       new object[] { "Reintentar", (Action)(() => Reintentar()) });
            }
            finally
            {
                // Cleared in finally so that a failed start can be retried through Reintentar.
                _iniciando = false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private async Task CrearNavegador()
        {
            // Revit 2026 carga CefSharp de forma diferida → esperar antes de crear el control CEF.
            if (_nav == null && UsaCefDeRevit)
            {
                // Polls up to 60 times, 500 ms apart (about 30 seconds). If CEF is still not
                // ready, the exception thrown below reaches Iniciar's catch and shows the retry
                // card.
                for (int i = 0; i < 60 && !NavegadorCef.CefListo(); i++) await Task.Delay(500);
                if (!NavegadorCef.CefListo())
                    throw new InvalidOperationException("el navegador interno de Revit (CEF) no está listo");
            }

            // Handlers are attached only when the control is created, so retries after a failure
            // do not subscribe them twice.
            if (_nav == null)
            {
                _nav = UsaCefDeRevit ? (INavegador)new NavegadorCef() : new Navegador();
                _nav.MensajeRecibido += AlRecibirMensaje;
                _nav.NavegacionTerminada += AlTerminarNavegacion;
                _nav.ProcesoCaido += tipo =>
                {
                    Log.Escribir("WebView2 ProcessFailed: " + tipo);
                    Estado("La página se detuvo",
                           "El navegador interno se cerró (" + tipo + "). Pulsa Reintentar.",
                           new object[] { "Reintentar", (Action)(() => Reintentar()) });
                };
                // Index 0 places the browser beneath the card that was already added to _raiz.
                _raiz.Children.Insert(0, _nav.Control);
            }

            // Runs on every call, including retries that reuse an existing control.
            await _nav.Iniciar(Rutas.WebView2, Url);
            Log.Escribir("Navegador iniciado (" + VersionRuntime() + ")");
        }

        private void AlTerminarNavegacion(bool ok, int http, string error)
        {
            // Si el aviso «Conectando…» tapa la página cuando BelvoFen ya respondió
            // (no recibe el mensaje «hola»), reenviar aquí.
            _puente.EnviarEstadoRevit();

            if (ok)
            {
                // Only a successful navigation hides the card; every failure path below either
                // leaves it as it was or refills it.
                _capa.Visibility = Visibility.Collapsed;
                return;
            }
            Log.Escribir($"Navegación fallida: http={http} {error}");
            if (error == "OperationCanceled") return;   // BelvoFen sustituyó la página
            // A status of 400 or above adds a second button that just hides the card to show the
            // page anyway. Any other failure, such as a network error with no HTTP status, offers
            // only Reintentar.
            if (http >= 400)
            {
                Estado("BelvoFen respondió con un error",
                       $"La biblioteca devolvió el código HTTP {http}. Si BelvoFen se está actualizando, " +
                       "espera un momento y pulsa Reintentar.",
                       new object[] { "Reintentar", (Action)(() => Reintentar()),
                                      "Ver la página igual", (Action)(() => _capa.Visibility = Visibility.Collapsed) });
            }
            else
            {
                Estado("No se pudo abrir BelvoFen",
                       "Revisa tu conexión a internet y pulsa Reintentar.\n(" + error + ")",
                       new object[] { "Reintentar", (Action)(() => Reintentar()) });
            }
        }

        private void AlRecibirMensaje(string json, string origen)
        {
            Uri u;
            // The parsed Uri is passed on because Puente.Recibir also checks its path before
            // accepting IA messages.
            if (!Uri.TryCreate(origen, UriKind.Absolute, out u) || !EsOrigenPermitido(u))
            {
                Log.Escribir("Mensaje ignorado de origen no permitido: " + origen);
                return;
            }
            _puente.Recibir(json, u);
        }

        private void Reintentar()
        {
            // With a ready browser, the card is shown again and Url is reloaded;
            // AlTerminarNavegacion hides the card when that navigation succeeds.
            if (_nav != null && _nav.Listo)
            {
                Estado("Conectando con BelvoFen…", "Abriendo la biblioteca de familias.");
                _nav.Recargar(Url);
            }
            else
            {
                Iniciar();
            }
        }

        private void PublicarEnPagina(string json)
        {
            // Calls from other threads are re-posted to the dispatcher, since the browser control
            // belongs to the UI thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(() => PublicarEnPagina(json)); return; }
            // Messages sent before the browser is ready are dropped. The page still receives
            // current state later, through the «hola» message or the EnviarEstadoRevit call in
            // AlTerminarNavegacion.
            if (_nav != null && _nav.Listo) _nav.Publicar(json);
        }

        private void EstadoSinRuntime(string problema)
        {
            Estado("Falta Microsoft Edge WebView2", problema,
                   new object[] { "Descargar WebView2", (Action)(() => Rutas.Abrir(UrlDescargaRuntime)),
                                  "Ya lo instalé, reintentar", (Action)(() => Reintentar()) });
        }

        /// <summary>
        /// botones is a flat list of label and action pairs read two at a time, and a trailing
        /// unpaired element is ignored. For example, four items give two buttons, the first drawn
        /// as primary; with none, the card shows only the title and text.
        /// </summary>
        private void Estado(string titulo, string texto, params object[] botones)
        {
            _capaTitulo.Text = titulo;
            _capaTexto.Text = texto;
            _capaBotones.Children.Clear();
            bool primero = true;
            for (int i = 0; i + 1 < botones.Length; i += 2)
            {
                _capaBotones.Children.Add(Boton((string)botones[i], (Action)botones[i + 1], primero));
                primero = false;
            }
            _capa.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// primario chooses a blue fill with white text and no border; otherwise the button is
        /// white with a 1-pixel grey border and grey text.
        /// </summary>
        private static UIElement Boton(string texto, Action accion, bool primario)
        {
            var b = new Border
            {
                Background = primario ? MaqUI.Br("#2563EB") : Brushes.White,
                BorderBrush = MaqUI.Br("#D8DEE6"), BorderThickness = new Thickness(primario ? 0 : 1),
                CornerRadius = new CornerRadius(9), Padding = new Thickness(16, 0, 16, 0), Height = 38,
                Margin = new Thickness(0, 8, 8, 0), Cursor = Cursors.Hand,
                Child = new TextBlock
                {
                    Text = texto, FontWeight = FontWeights.Bold, FontSize = 12.5,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = primario ? Brushes.White : MaqUI.Br("#475569")
                }
            };
            b.MouseEnter += (s, e) => b.Opacity = 0.9;
            b.MouseLeave += (s, e) => b.Opacity = 1;
            // The action fires on left-button release over the Border; a null action does nothing.
            b.MouseLeftButtonUp += (s, e) => { if (accion != null) accion(); };
            return b;
        }
    }
}
