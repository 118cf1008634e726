/*
 * Hosts the EcosMapper terrain page in a WPF window owned by Revit and turns its requests into
 * Revit work through ExternalEvents. Registrar must run first, because it builds the shared
 * terrain creator and DWG converter that this window and the side panel's bridge both use. A
 * browser message goes through AlRecibir, which checks its origin and parses it, then
 * AtenderPedido or PedirDwg queue the work and raise the event. Results come back through
 * callbacks that publish to this window, if open, and to App.Puente. A status overlay covers the
 * browser until navigation succeeds.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Autodesk.Revit.UI;

namespace PriroNix;

/// <summary>
/// Convierte los terrenos creados en EcosMapper (JSON) en superficies topográficas de Revit.
/// </summary>
internal sealed class VentanaTopografia : Window
{
    /// <summary>
    /// The single open window, or null once it closes; being static lets Mostrar reuse it and lets
    /// the creator's callback reach it.
    /// </summary>
    private static VentanaTopografia _abierta;
    private static CreadorTopografia _creador;
    private static ExternalEvent _evento;

    public static string Url => PanelFamilias.Url.TrimEnd('/') + "/topografia";

    /// <summary>La creación corre fuera del hilo de la interfaz: hace falta un ExternalEvent.</summary>
    public static void Registrar()
    {
        _creador = new CreadorTopografia();
        _evento = ExternalEvent.Create(_creador);
        // Either target may be null; each one that exists receives the result, since both screens
        // share this creator.
        _creador.Publicar = json => {
            _abierta?.Publicar(json);
            App.Puente?.Publicar(json);
        };
        _dwg = new ConversorDwg(json => {
            _abierta?.Publicar(json);
            App.Puente?.Publicar(json);
        });
        _dwg.Evento = ExternalEvent.Create(_dwg);
    }

    private static ConversorDwg _dwg;

    /// <summary>Un DWG desde EcosMapper, venga de esta ventana o del puente del panel lateral.</summary>
    internal static void PedirDwg(Dictionary<string, object> m)
    {
        // Does nothing if Registrar has not run yet.
        _dwg?.Pedir(m);
    }

    /// <summary>
    /// Un pedido de EcosMapper, venga de esta ventana o del panel lateral: el puente es el que
    /// recibe en cada caso, y las dos pantallas comparten un único creador.
    /// </summary>
    internal static void AtenderPedido(Dictionary<string, object> m, System.Action<string> publicar)
    {
        // The id is echoed in every reply so the page can match it to its request; it stays null
        // when the message has none.
        m.TryGetValue("id", out var id);
        PedidoTopografia pedido;
        try { pedido = LectorTopografia.Leer(m); }
        catch (System.Exception e) {
            publicar(Json.Objeto(("tipo", "error"), ("id", id),
                ("mensaje", "Los datos de la topografía no son válidos: " + e.Message)));
            return;
        }
        // The request is queued before Raise so the handler finds it when Revit runs the event.
        // This line throws if Registrar has not run.
        _creador.Encolar(pedido);
        var res = _evento.Raise();
        // Only Accepted or Pending mean the event will run. In any other case the queue is emptied
        // so the stale request does not run on a later Raise.
        if (res != ExternalEventRequest.Accepted && res != ExternalEventRequest.Pending) {
            _creador.Vaciar();
            publicar(Json.Objeto(("tipo", "error"), ("id", id),
                ("mensaje", "Revit no aceptó la orden ahora (" + res + "). Termina el comando activo (Esc) y vuelve a intentarlo.")));
            return;
        }
        // This only acknowledges that the request was accepted; the outcome arrives later through
        // the creator's Publicar.
        publicar(Json.Objeto(("tipo", "topo-creando"), ("id", id)));
    }

    public static void Mostrar()
    {
        // A second call restores and focuses the existing window instead of opening another.
        if (_abierta != null) {
            if (_abierta.WindowState == WindowState.Minimized) _abierta.WindowState = WindowState.Normal;
            _abierta.Activate();
            return;
        }
        _abierta = new VentanaTopografia();
        // Clearing the static field lets the next Mostrar build a fresh window.
        _abierta.Closed += (s, e) => _abierta = null;
        _abierta.Show();
    }

    private readonly Grid _raiz = new();
    private readonly Border _capa;
    private readonly TextBlock _capaTitulo, _capaTexto;
    private INavegador _nav;

    private VentanaTopografia()
    {
        Title = Producto.NombreCompleto + " · Topografía (EcosMapper)";
        var trabajo = SystemParameters.WorkArea;
        // Capped at 1500×940 and at 90% of the work area; for example, a 1366×728 work area gives
        // 1229.4×655.2.
        Width  = System.Math.Min(1500, trabajo.Width * 0.9);
        Height = System.Math.Min(940, trabajo.Height * 0.9);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        Icon = Iconos.Topografia;
        Content = _raiz;
        // The owner is set through the window handle so this window stays above Revit's main
        // window.
        new WindowInteropHelper(this).Owner = App.VentanaRevit;

        _capaTitulo = new TextBlock { FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = UI.MaqUI.Br("#1E2733"), TextWrapping = TextWrapping.Wrap };
        _capaTexto = new TextBlock { FontSize = 12.5, Foreground = UI.MaqUI.Br("#64748B"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var panel = new StackPanel { Width = 420 };
        var cabecera = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 12) };
        cabecera.Children.Add(new Image { Source = Iconos.Topografia, Width = 34, Height = 34,
            Margin = new Thickness(0, 0, 10, 0) });
        cabecera.Children.Add(new TextBlock { Text = "EcosMapper", FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = UI.MaqUI.Br("#1E2733"), VerticalAlignment = VerticalAlignment.Center });
        panel.Children.Add(cabecera);
        panel.Children.Add(_capaTitulo);
        panel.Children.Add(_capaTexto);
        _capa = new Border { Background = Brushes.White, Child = new Border {
            Background = UI.MaqUI.Br("#F5F7FA"), BorderBrush = UI.MaqUI.Br("#E2E7ED"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
            Padding = new Thickness(22, 18, 22, 18), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Child = panel } };
        // The overlay is drawn above the browser, which is later inserted at index 0.
        Panel.SetZIndex(_capa, 10);
        _raiz.Children.Add(_capa);

        Estado("Conectando con EcosFlip…", "Abriendo el mapa de topografía.");
        // Browser creation waits until the window has loaded and is then queued on the dispatcher.
        Loaded += (s, e) => Dispatcher.InvokeAsync(Iniciar);
    }

    // El WebView se crea dentro de un método async.
    private async void Iniciar()
    {
        // Iniciar is async void, so any exception that is not caught here would escape to the
        // dispatcher; instead it is logged and shown in the overlay.
        try {
            if (!PanelFamilias.HayRuntime(out var problema)) {
                Estado("Falta Microsoft Edge WebView2", problema);
                return;
            }
            await CrearNavegador();
        } catch (System.Exception e) {
            Log.Escribir("Topografía, iniciar navegador: " + e);
            Estado("No se pudo abrir el mapa",
                e.Message + "\n\nCierra esta ventana y vuelve a pulsar Topografía.");
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private async System.Threading.Tasks.Task CrearNavegador()
    {
        // Con el motor de Revit hay que esperar a que CEF esté listo (ver NavegadorCef).
        if (PanelFamilias.UsaCefDeRevit)
            for (var i = 0; i < 60 && !NavegadorCef.CefListo(); i++)
                await System.Threading.Tasks.Task.Delay(500);
        // The loop waits up to 60 × 500 ms, which is 30 seconds. If CEF is still not ready after
        // that, the exception ends up in Iniciar's message.
        if (PanelFamilias.UsaCefDeRevit && !NavegadorCef.CefListo())
            throw new System.InvalidOperationException("el navegador interno de Revit (CEF) no está listo");

        _nav = PanelFamilias.UsaCefDeRevit ? new NavegadorCef() : new Navegador();
        _nav.MensajeRecibido += AlRecibir;
        // State is sent after every navigation, successful or not. A cancelled navigation leaves
        // the overlay unchanged.
        _nav.NavegacionTerminada += (ok, http, error) => {
            EnviarEstado();
            if (ok) { _capa.Visibility = Visibility.Collapsed; }
            else if (error != "OperationCanceled")
                Estado("No se pudo abrir EcosFlip", http >= 400
                    ? "EcosFlip respondió con el código " + http + "."
                    : "Revisa tu conexión a internet. (" + error + ")");
        };
        // Index 0 keeps the browser beneath the overlay.
        _raiz.Children.Insert(0, _nav.Control);
        await _nav.Iniciar(Rutas.WebView2, Url);
    }

    /// <summary>
    /// Without a bridge, the project is sent as empty text and the info as an empty object.
    /// </summary>
    private void EnviarEstado() => Publicar(Json.Objeto(
        ("tipo", "revit"), ("version", App.VersionRevit),
        ("proyecto", App.Puente?.Proyecto ?? ""), ("info", new JsonCrudo(App.Puente?.InfoProyecto ?? "{}"))));

    /// <summary>Desde el botón de Revit, por si esta ventana ya estaba abierta.</summary>
    public static void ActualizarEstado() => _abierta?.EnviarEstado();

    private void AlRecibir(string json, string origen)
    {
        // Solo se atienden mensajes de un origen permitido.
        if (!System.Uri.TryCreate(origen, System.UriKind.Absolute, out var u) || !PanelFamilias.EsOrigenPermitido(u)) {
            Log.Escribir("Topografía: mensaje ignorado de " + origen);
            return;
        }
        Dictionary<string, object> m;
        // A message may arrive as a JSON string that itself holds JSON text, so a string result is
        // parsed a second time.
        try { var obj = Json.Leer(json); if (obj is string s) obj = Json.Leer(s);
              m = obj as Dictionary<string, object>; }
        catch (System.Exception e) { Log.Escribir("Topografía: JSON no válido: " + e.Message); return; }
        // Messages that are not objects are ignored without logging.
        if (m == null) return;
        // Any other tipo value is ignored.
        switch (Json.Txt(m, "tipo")) {
            case "hola": EnviarEstado(); break;
            case "crear-topografia":
                AtenderPedido(m, Publicar);
                break;
            case "convertir-dwg":
                PedirDwg(m);
                break;
        }
    }

    private void Publicar(string json)
    {
        // Callbacks from ExternalEvents may arrive off the UI thread, so the call is re-queued
        // onto the dispatcher.
        if (!Dispatcher.CheckAccess()) { Dispatcher.InvokeAsync(() => Publicar(json)); return; }
        // Messages published before the navigator is ready are dropped, not queued.
        if (_nav != null && _nav.Listo) _nav.Publicar(json);
    }

    private void Estado(string titulo, string texto)
    {
        // This can show the overlay again after a successful load, for example on a later
        // navigation error.
        _capaTitulo.Text = titulo; _capaTexto.Text = texto; _capa.Visibility = Visibility.Visible;
    }
}
