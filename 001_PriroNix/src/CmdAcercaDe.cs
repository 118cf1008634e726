/*
 * Shows an "About" dialog with the product edition, version, Revit version, WebView2 runtime
 * version and data folder. It then opens that folder or the website, depending on which button's
 * key comes back.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using PriroNix.UI;

namespace PriroNix;

/// <summary>
/// ReadOnly fits because the command only reads values and shows a dialog; it never changes the
/// model.
/// </summary>
[Transaction(TransactionMode.ReadOnly)]
public class CmdAcercaDe : IExternalCommand
{
    public Result Execute(ExternalCommandData data, ref string message, ElementSet elements)
    {
        // Without a WebView2 runtime, the text shows "no instalado" instead of a version number.
        string wv = PanelFamilias.HayRuntime(out _) ? PanelFamilias.VersionRuntime() : "no instalado";
        string accion = MaqAviso.Celeste("Acerca de", "PRIRONIX " + Producto.Edicion)
            .ConBadge("v" + Producto.Version)
            .ConMensaje("Biblioteca de familias de Revit conectada a BelvoFen. Busca una familia en el panel Familias y pulsa Colocar: se descarga, se carga en tu proyecto y la ubicas con el ratón (Esc para terminar).\n\n"
                        + Producto.NombreCompleto + "\n"
                        + $"Revit {App.VersionRevit} · WebView2 {wv}\n"
                        + "Familias descargadas y registro en:")
            .ConRuta(Rutas.Base)
            .ConBoton("Abrir carpeta", "carpeta")
            .ConBoton("belvofen.com", "web")
            .ConBoton("Cerrar", "ok", primario: true)
            .Ver(App.VentanaRevit);
        // "ok" (Cerrar) and any other key fall through without opening anything.
        if (accion == "carpeta") Rutas.Abrir(Rutas.Base);
        else if (accion == "web") Rutas.Abrir(PanelFamilias.Url);
        // Returns Succeeded whichever button was chosen.
        return Result.Succeeded;
    }
}
