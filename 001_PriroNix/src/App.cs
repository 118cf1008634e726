using Autodesk.Revit.UI;

namespace PriroNix;

/// <summary>
/// El arranque que llama Revit: el panel de familias (BelvoFen), los botones de la cinta, la
/// topografía y, desde Revit 2025, el servidor MCP de ECOS-IA. Los cambios de documento y de vista
/// le llegan al panel por el puente.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>"2025", "2026"…: la versión de Revit en que corre el complemento.</summary>
    public static string VersionRevit { get; internal set; } = "";
    /// <summary>La ventana principal de Revit, dueña de los avisos y de la ventana de topografía.</summary>
    public static IntPtr VentanaRevit { get; private set; }
    /// <summary>El panel acoplable de PRIRONIX (Familias y ECOS-IA).</summary>
    public static DockablePaneId PanelId { get; private set; }
    internal static Puente Puente { get; private set; }

    private const string Pestana = "PRIRONIX";

    public Result OnStartup(UIControlledApplication app)
    {
        try
        {
            VersionRevit = app.ControlledApplication.VersionNumber;
            VentanaRevit = app.MainWindowHandle;
            Puente = new Puente(VersionRevit);
            PanelId = new DockablePaneId(new Guid("6C3E2B0A-51D4-4F7E-9A38-2F1B7C5D9E41"));
            app.RegisterDockablePane(PanelId, "PRIRONIX · Familias", new PanelFamilias(Puente));

            app.CreateRibbonTab(Pestana);
            var panel = app.CreateRibbonPanel(Pestana, "BelvoFen");
            Boton(panel, typeof(CmdFamilias), "Familias", "La biblioteca de familias de BelvoFen: busca una y pulsa Colocar.", Iconos.Familias);
            Boton(panel, typeof(CmdEcosIa), "ECOS-IA", "Claude Code, Codex o Gemini CLI trabajando dentro del modelo (Revit 2025 o superior).", null);
            Boton(panel, typeof(CmdTopografia), "Topografía", "EcosMapper: un terreno real, con sus curvas, vías y entorno, como sólido topográfico.", Iconos.Topografia);
            Boton(panel, typeof(CmdAcercaDe), "Acerca de", "Versión de PRIRONIX y carpeta de las familias descargadas.", null);

            VentanaTopografia.Registrar();
            // ECOS-IA trabaja con herramientas que Revit agregó en 2025.
            if (int.TryParse(VersionRevit, out var anio) && anio >= 2025) Ia.IaHost.Registrar();

            app.ControlledApplication.DocumentOpened += (s, e) => Actualizar(e.Document);
            app.ControlledApplication.DocumentCreated += (s, e) => Actualizar(e.Document);
            app.ControlledApplication.DocumentClosed += (s, e) => Actualizar(null);
            app.ViewActivated += (s, e) => Actualizar(e.Document);

            Log.Escribir("PRIRONIX " + Producto.EdicionYVersion + " cargado");
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            Log.Escribir("OnStartup: " + ex);
            return Result.Failed;
        }
    }

    public Result OnShutdown(UIControlledApplication app)
    {
        Ia.IaHost.Apagar();
        return Result.Succeeded;
    }

    // Cada botón corre su comando de este mismo ensamblado y está disponible aunque no haya proyecto.
    private static void Boton(RibbonPanel panel, Type comando, string texto, string ayuda, System.Windows.Media.ImageSource imagen)
    {
        panel.AddItem(new PushButtonData(comando.Name, texto, typeof(App).Assembly.Location, comando.FullName)
        {
            AvailabilityClassName = typeof(SiempreDisponible).FullName,
            ToolTip = ayuda,
            LargeImage = imagen,
        });
    }

    // El título y el estado del documento (o nada, si se cerró) viajan a la página.
    private static void Actualizar(Autodesk.Revit.DB.Document doc)
    {
        try
        {
            Puente.ActualizarProyecto(doc?.Title ?? "");
            Puente.ActualizarInfo(doc);
        }
        catch (Exception ex) { Log.Escribir("Estado del documento: " + ex.Message); }
    }
}
