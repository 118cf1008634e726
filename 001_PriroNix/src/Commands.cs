/*
 * Defines the ribbon commands that open the PRIRONIX tools, plus an availability rule that keeps
 * their buttons enabled at all times. Each command first asks PanelFamilias.HayRuntime whether the
 * WebView2 runtime is present, and offers its download when it is missing. Only then does it show
 * the dockable pane, or for topography its own window. ECOS-IA also checks IaHost.Disponible and
 * moves the pane to its "ia" page. Every path, including a caught exception, returns
 * Result.Succeeded, and failures are reported only through the log and a MaqAviso dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriroNix.UI;

namespace PriroNix;

/// <summary>Disponibilidad de los botones del ribbon.</summary>
public class SiempreDisponible : IExternalCommandAvailability
{
    /// <summary>Disponible siempre, haya o no proyecto abierto.</summary>
    public bool IsCommandAvailable(UIApplication app, CategorySet categorias) => true;
}

/// <summary>
/// ReadOnly mode lets Revit run the command without an open transaction, which fits because the
/// command only shows UI.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class CmdFamilias : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            if (!PanelFamilias.HayRuntime(out var detalle))
            {
                var aviso = MaqAviso.Advertencia("Familias", "Falta Microsoft Edge WebView2")
                    .ConMensaje(detalle)
                    .ConBoton("Descargar WebView2", "bajar", primario: true)
                    .ConBoton("Cerrar", "ok");
                // Ver returns the key of the pressed button, so only "bajar" opens the download
                // link, while "Cerrar" or closing the dialog just ends the command.
                if (aviso.Ver(App.VentanaRevit) == "bajar")
                    Rutas.Abrir(PanelFamilias.UrlDescargaRuntime);
                // The pane is not shown without the runtime, so the user must press the button
                // again after installing.
                return Result.Succeeded;
            }
            data.Application.GetDockablePane(App.PanelId).Show();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // The full exception goes to the log, and the dialog shows only ex.Message.
            Log.Escribir("CmdFamilias: " + ex);
            MaqAviso.Error("Familias", "No se pudo abrir el panel")
                .ConMensaje("Revit no dejó mostrar el panel de PRIRONIX. Si no hay ningún proyecto abierto, abre uno y vuelve a pulsar Familias.\n\nDetalle: " + ex.Message)
                .Ver(App.VentanaRevit);
            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class CmdEcosIa : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            if (!PanelFamilias.HayRuntime(out var detalle))
            {
                var aviso = MaqAviso.Advertencia("ECOS-IA", "Falta Microsoft Edge WebView2")
                    .ConMensaje(detalle)
                    .ConBoton("Descargar WebView2", "bajar", primario: true)
                    .ConBoton("Cerrar", "ok");
                if (aviso.Ver(App.VentanaRevit) == "bajar")
                    Rutas.Abrir(PanelFamilias.UrlDescargaRuntime);
                return Result.Succeeded;
            }
            // This check comes after the runtime check, so a machine without WebView2 sees the
            // WebView2 notice first.
            if (!Ia.IaHost.Disponible)
            {
                MaqAviso.Info("ECOS-IA", "Necesita Revit 2025 o superior")
                    .ConMensaje("ECOS-IA trabaja dentro del modelo con herramientas que Revit agregó en 2025. " +
                        "En esta versión puedes seguir usando Familias, Topografía y Texturas.")
                    .Ver(App.VentanaRevit);
                return Result.Succeeded;
            }
            data.Application.GetDockablePane(App.PanelId).Show();
            // The null-conditional call leaves the pane on its current page when App.Puente is
            // null.
            App.Puente?.IrA("ia");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Escribir("CmdEcosIa: " + ex);
            MaqAviso.Error("ECOS-IA", "No se pudo abrir el panel")
                .ConMensaje("Revit no dejó mostrar el panel de PRIRONIX.\n\nDetalle: " + ex.Message)
                .Ver(App.VentanaRevit);
            return Result.Succeeded;
        }
    }
}

[Transaction(TransactionMode.ReadOnly)]
public class CmdTopografia : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        try
        {
            if (!PanelFamilias.HayRuntime(out var detalle))
            {
                var aviso = MaqAviso.Advertencia("Topografía", "Falta Microsoft Edge WebView2")
                    .ConMensaje(detalle)
                    .ConBoton("Descargar WebView2", "bajar", primario: true)
                    .ConBoton("Cerrar", "ok");
                if (aviso.Ver(App.VentanaRevit) == "bajar")
                    Rutas.Abrir(PanelFamilias.UrlDescargaRuntime);
                return Result.Succeeded;
            }
            // Topography opens its own window instead of the dockable pane, so App.PanelId is not
            // used here.
            VentanaTopografia.Mostrar();
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Escribir("CmdTopografia: " + ex);
            MaqAviso.Error("Topografía", "No se pudo abrir EcosMapper")
                .ConMensaje(ex.Message)
                .Ver(App.VentanaRevit);
            return Result.Succeeded;
        }
    }
}
