using System;
using System.Linq;
using PriroNix;
using PriroNix.UI;

namespace PriroNixSetup;

internal static class Programa
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Flags are compared in lowercase, but values are read from the original args at the same
        // position.
        var flags = args.Select(x => x.Trim().ToLowerInvariant()).ToList();

        try
        {
            // Llamadas internas del propio setup al volver de pedirle permisos: trabajan y salen.
            if (flags.Contains("/elevado-instalar"))
            {
                var valor = args.ElementAtOrDefault(flags.IndexOf("/elevado-instalar") + 1) ?? "";
                // Parts that don't parse become 0 and are dropped. For example, "2024,x,2025"
                // gives 2024 and 2025.
                var anios = valor.Split(',')
                    .Select(s => int.TryParse(s, out var n) ? n : 0)
                    .Where(n => n > 0).ToList();
                // Exit code 0 means every result was Ok. An empty list also gives 0.
                return Motor.Instalar(anios, null).All(r => r.Estado == Estado.Ok) ? 0 : 1;
            }
            if (flags.Contains("/elevado-desinstalar"))
                return Motor.Desinstalar(soloProgramData: true, null).All(r => r.Estado == Estado.Ok) ? 0 : 1;

            var desinstalar = flags.Contains("/uninstall") || flags.Contains("/desinstalar");
            // /quiet only has an effect together with an uninstall flag.
            if (desinstalar && flags.Contains("/quiet")) return DesinstalarEnSilencio();

            var app = new System.Windows.Application
            {
                // Cerrando la ventana sola se termina; así no quedan procesos colgados.
                ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose,
            };
            return app.Run(new VentanaSetup(desinstalar));
        }
        catch (Exception ex)
        {
            // Arrancando no siempre hay System.Windows.Application instanciada: se crea si
            // hace falta para poder mostrar el mensaje.
            try
            {
                if (System.Windows.Application.Current is null) _ = new System.Windows.Application();
                MaqAviso.Error("Instalador", "No se pudo continuar")
                    .ConMensaje(Producto.NombreCompleto + ": " + ex.Message)
                    .Ver();
            }
            catch { }
            // Returns 1 even if the message could not be shown.
            return 1;
        }
    }

    /// <summary>El mismo trámite que con ventana, para avisos automáticos.</summary>
    private static int DesinstalarEnSilencio()
    {
        var resultados = Motor.Desinstalar(soloProgramData: false, null);

        // Removal first runs for everything this user can reach. Only if some folder lacked
        // permission is the elevated pass started, and a nonzero or cancelled result stops here.
        if (resultados.Any(r => r.Estado == Estado.SinPermiso)
            && Motor.Elevar("/elevado-desinstalar") != 0) return 1;

        if (resultados.Any(r => r.Estado == Estado.Bloqueado || r.Estado == Estado.Error)) return 1;

        // The registry entry and the setup copy are removed only when nothing was locked or
        // failed.
        Motor.QuitarRegistro();
        Motor.BorrarseAlSalir();
        return 0;
    }
}
