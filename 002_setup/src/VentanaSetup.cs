/*
 * The installer's window, built entirely in code. The constructor shows either one checkbox per
 * Revit year or, when uninstalling, a single notice. The action button calls Trabajar, which runs
 * Instalar or Desinstalar. Each of those does the file work on a worker thread through Motor and
 * reports back through Progreso. Years refused for lack of permission are retried by an elevated
 * copy of the setup, and Elevado applies its exit code to them. Mostrar then swaps the checkbox
 * list for one result line per year.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PriroNix;
using PriroNix.UI;

namespace PriroNixSetup;

/// <summary>
/// La ventana del instalador. Al instalar: las versiones de Revit del equipo, el aviso de
/// WebView2, los Revit abiertos, el progreso y el resultado por año. Al desinstalar: el mismo
/// trámite que <c>/uninstall /quiet</c>, con ventana, y además borra los datos del usuario.
/// Cerrándola termina el programa.
/// </summary>
internal sealed class VentanaSetup : Window
{
    /// <summary>
    /// Fixed at construction: it picks the flow Trabajar runs and whether the year checkboxes are
    /// built at all.
    /// </summary>
    private readonly bool _desinstalar;
    /// <summary>
    /// Keyed by Revit year and filled only in install mode; Instalar reads the chosen years from
    /// here.
    /// </summary>
    private readonly Dictionary<int, CheckBox> _casillas = new();
    /// <summary>
    /// Holds the checkboxes first; Mostrar later clears it and reuses it for the results.
    /// </summary>
    private readonly StackPanel _lista = new();
    /// <summary>
    /// Maximum is 1, so the fraction passed to Progreso maps straight onto the bar; 0.5 fills half
    /// of it.
    /// </summary>
    private readonly ProgressBar _barra = new() { Height = 6, Maximum = 1, Margin = new Thickness(0, 14, 0, 6) };
    private readonly TextBlock _estado = new() { FontSize = 12, Foreground = MaqUI.Br("#64748B"), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Disabled while a run is in progress. It is turned back on only on the paths where the user
    /// can try again.
    /// </summary>
    private readonly Button _accion = new() { Padding = new Thickness(18, 7, 18, 7), Margin = new Thickness(0, 0, 8, 0) };

    public VentanaSetup(bool desinstalar)
    {
        _desinstalar = desinstalar;
        Title = Producto.NombreCompleto + (desinstalar ? " · Desinstalar" : " · Instalar");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.CanMinimize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;

        var raiz = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        raiz.Children.Add(new TextBlock { Text = Producto.NombreCompleto, FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = MaqUI.Br("#1E2733") });
        raiz.Children.Add(new TextBlock { Margin = new Thickness(0, 4, 0, 14), FontSize = 12.5, Foreground = MaqUI.Br("#64748B"),
            TextWrapping = TextWrapping.Wrap, Text = desinstalar
                ? "Se quitará PRIRONIX de todas las versiones de Revit de este equipo."
                : "Elige las versiones de Revit en las que instalar PRIRONIX." });
        raiz.Children.Add(_lista);

        if (!desinstalar)
        {
            foreach (var anio in Motor.Anios)
            {
                // A year without Revit gets a checkbox that is disabled and unchecked, so it can
                // never be chosen. Installed years start checked.
                var instalado = Motor.RevitInstalado(anio);
                var casilla = new CheckBox
                {
                    Content = "Revit " + anio + (!instalado ? " · no está en este equipo"
                        : Motor.YaInstalado(anio) ? " · ya tiene PRIRONIX (se actualiza)" : ""),
                    IsEnabled = instalado, IsChecked = instalado, Margin = new Thickness(0, 3, 0, 3),
                };
                _casillas[anio] = casilla;
                _lista.Children.Add(casilla);
            }
            if (!Motor.HayWebView2())
                raiz.Children.Add(new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap,
                    Foreground = MaqUI.Br("#D97706"), FontSize = 12.5,
                    Text = "Falta Microsoft Edge WebView2: PRIRONIX se instala igual, pero sus paneles lo necesitan. " +
                           "Instálalo desde go.microsoft.com/fwlink/p/?LinkId=2124703." });
        }

        raiz.Children.Add(_barra);
        raiz.Children.Add(_estado);

        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0) };
        _accion.Content = desinstalar ? "Desinstalar" : "Instalar";
        // Errors are caught inside Trabajar, so none escape this async handler.
        _accion.Click += async (s, e) => await Trabajar();
        var cerrar = new Button { Content = "Cerrar", Padding = new Thickness(18, 7, 18, 7) };
        cerrar.Click += (s, e) => Close();
        botones.Children.Add(_accion);
        botones.Children.Add(cerrar);
        raiz.Children.Add(botones);
        Content = raiz;
    }

    private async Task Trabajar()
    {
        // After a successful run the button stays off. Only the catch below and the early returns
        // in Instalar turn it back on.
        _accion.IsEnabled = false;
        try
        {
            if (_desinstalar) await Desinstalar();
            else await Instalar();
        }
        catch (Exception ex)
        {
            _estado.Text = "No se pudo continuar: " + ex.Message;
            _accion.IsEnabled = true;
        }
    }

    /// <summary>
    /// Motor calls this from the worker thread, and Invoke moves the update onto the UI thread. An
    /// empty text moves the bar but keeps the previous status.
    /// </summary>
    private void Progreso(double fraccion, string texto) => Dispatcher.Invoke(() =>
    {
        _barra.Value = fraccion;
        if (texto != "") _estado.Text = texto;
    });

    private async Task Instalar()
    {
        var anios = _casillas.Where(c => c.Value.IsChecked == true).Select(c => c.Key).ToList();
        if (anios.Count == 0) { _estado.Text = "Marca al menos una versión de Revit."; _accion.IsEnabled = true; return; }

        // Con Revit abierto sus archivos están en uso: que los cierre antes de tocar nada.
        for (var abiertos = Motor.RevitAbiertos(anios); abiertos.Count > 0; abiertos = Motor.RevitAbiertos(anios))
        {
            // Asks again until none of the chosen Revit versions is open. Any answer other than
            // Reintentar stops here, before any file is touched.
            var respuesta = MaqAviso.Advertencia("Instalador", "Cierra Revit antes de seguir")
                .ConMensaje("Está abierto Revit " + string.Join(", ", abiertos) + ". Guarda tu trabajo, ciérralo y pulsa Reintentar.")
                .ConBoton("Reintentar", "otra", primario: true)
                .ConBoton("Cancelar", "no")
                .Ver(this);
            if (respuesta != "otra") { _accion.IsEnabled = true; return; }
        }

        // Runs off the UI thread so the window keeps repainting while Progreso reports.
        var resultados = await Task.Run(() => Motor.Instalar(anios, Progreso));

        var sinPermiso = resultados.Where(r => r.Estado == Estado.SinPermiso).ToList();
        // All denied years are retried at once by the elevated copy, passed comma-separated, e.g.
        // "/elevado-instalar 2024,2025".
        if (sinPermiso.Count > 0)
            Elevado(sinPermiso, Motor.Elevar("/elevado-instalar " + string.Join(",", sinPermiso.Select(r => r.Anio))));

        var instalados = resultados.Where(r => r.Estado == Estado.Ok).Select(r => r.Anio).ToList();
        // Runs after Elevado, so years fixed by the elevated copy are registered too.
        if (instalados.Count > 0) Motor.Registrar(instalados);
        Mostrar(resultados, "instalado");
    }

    private async Task Desinstalar()
    {
        var resultados = await Task.Run(() => Motor.Desinstalar(soloProgramData: false, Progreso));

        var sinPermiso = resultados.Where(r => r.Estado == Estado.SinPermiso).ToList();
        if (sinPermiso.Count > 0) Elevado(sinPermiso, Motor.Elevar("/elevado-desinstalar"));

        // Registry entries and user data are removed only when no year failed; this also holds for
        // an empty result list.
        if (!resultados.Any(r => r.Estado != Estado.Ok))
        {
            Motor.QuitarRegistro();
            Motor.BorrarDatos();
            // El borrado espera unos segundos a que el setup termine: se lanza al cerrar la ventana,
            // no mientras el usuario lee el resultado.
            Closed += (s, e) => Motor.BorrarseAlSalir();
        }
        Mostrar(resultados, "quitado");
    }

    /// <summary>Lo que hizo la copia elevada del setup: su código de salida vale para esos años.</summary>
    private static void Elevado(List<Resultado> sinPermiso, int codigo)
    {
        // A single exit code decides every year in the list. 0 marks them all Ok and any other
        // code leaves them SinPermiso. -1 also replaces the detail with the cancellation message;
        // other codes keep the earlier detail.
        foreach (var r in sinPermiso)
        {
            r.Estado = codigo == 0 ? Estado.Ok : Estado.SinPermiso;
            r.Detalle = codigo == -1 ? "Se canceló el permiso de administrador." : r.Detalle;
        }
    }

    private void Mostrar(List<Resultado> resultados, string hecho)
    {
        // Replaces the checkboxes, so after a run the years can no longer be changed in this
        // window.
        _lista.Children.Clear();
        foreach (var r in resultados)
            _lista.Children.Add(new TextBlock
            {
                Margin = new Thickness(0, 3, 0, 3), TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                Foreground = MaqUI.Br(r.Estado == Estado.Ok ? "#16A34A" : "#DC2626"),
                Text = "Revit " + r.Anio + ": " + r.Estado switch
                {
                    Estado.Ok => hecho,
                    Estado.SinPermiso => "sin permiso de administrador. " + r.Detalle,
                    Estado.Bloqueado => "sus archivos están en uso; cierra Revit y vuelve a intentarlo.",
                    _ => "error. " + r.Detalle,
                },
            });
        // No results gives "nothing to do", all Ok gives "Listo", and any other state gives
        // "Terminó con avisos".
        _estado.Text = resultados.Count == 0 ? "No había nada que hacer."
            : resultados.All(r => r.Estado == Estado.Ok) ? "Listo." : "Terminó con avisos.";
        // The bar is filled whatever the outcome, marking the run as finished.
        _barra.Value = 1;
    }
}
