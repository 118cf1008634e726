// Parte del sustituto de la API de Revit: el arranque de un complemento, sus comandos y la cinta.
// La cinta es inerte: anota las pestañas, los paneles y los botones que se le dan.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public enum Result { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public interface IExternalCommandAvailability
    {
        bool IsCommandAvailable(UIApplication applicationData, CategorySet selectedCategories);
    }

    public class ExternalCommandData
    {
        internal ExternalCommandData(UIApplication app) { Application = app; }
        public UIApplication Application { get; }
    }

    /// <summary>Lo que Revit le da a un complemento al arrancar: la aplicación, su ventana, la cinta y los paneles.</summary>
    public class UIControlledApplication
    {
        internal readonly List<string> Pestanas = new();
        internal readonly List<RibbonPanel> Paneles = new();

        internal UIControlledApplication(Application app) { ControlledApplication = new ControlledApplication(app); }

        public ControlledApplication ControlledApplication { get; }
        public IntPtr MainWindowHandle => IntPtr.Zero;

#pragma warning disable CS0067 // el sustituto no cambia de vista por su cuenta
        public event EventHandler<Events.ViewActivatedEventArgs> ViewActivated;
#pragma warning restore CS0067

        public void CreateRibbonTab(string tabName)
        {
            if (Pestanas.Contains(tabName)) throw new ArgumentException("La pestaña «" + tabName + "» ya existe.");
            Pestanas.Add(tabName);
        }

        public RibbonPanel CreateRibbonPanel(string tabName, string panelName)
        {
            if (!Pestanas.Contains(tabName)) throw new ArgumentException("No existe la pestaña «" + tabName + "».");
            var panel = new RibbonPanel(panelName);
            Paneles.Add(panel);
            return panel;
        }

        /// <summary>Da de alta un panel acoplable; como Revit, le pide enseguida al proveedor cómo es.</summary>
        public void RegisterDockablePane(DockablePaneId id, string title, IDockablePaneProvider provider) =>
            DockablePane.Registrar(id, title, provider);
    }

    public class RibbonPanel
    {
        internal readonly List<RibbonItemData> Botones = new();
        internal RibbonPanel(string nombre) { Name = nombre; }
        public string Name { get; }

        public RibbonItem AddItem(RibbonItemData itemData)
        {
            if (Botones.Any(b => b.Name == itemData.Name)) throw new ArgumentException("Ya hay un botón «" + itemData.Name + "».");
            Botones.Add(itemData);
            return new PushButton(itemData.Name);
        }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string ToolTip { get; set; }
    }

    /// <summary>Un botón de la cinta que corre un comando externo de un ensamblado.</summary>
    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
        }

        public string Text { get; set; }
        public string AvailabilityClassName { get; set; }
        /// <summary>En Revit es un ImageSource de WPF; esta biblioteca sencilla no referencia WPF.</summary>
        public object LargeImage { get; set; }
        public object Image { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(string nombre) { Name = nombre; }
        public string Name { get; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(string nombre) : base(nombre) { }
    }
}

namespace Autodesk.Revit.UI.Events
{
    public class ViewActivatedEventArgs : EventArgs
    {
        public Document Document { get; }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    /// <summary>La aplicación tal como la ve un complemento al arrancar: su versión y los eventos de documentos.</summary>
    public class ControlledApplication
    {
        readonly Application _app;
        internal ControlledApplication(Application app) { _app = app; }

        public string VersionNumber => _app.VersionNumber;

#pragma warning disable CS0067 // el sustituto no avisa de documentos abiertos ni cerrados
        public event EventHandler<DB.Events.DocumentCreatedEventArgs> DocumentCreated;
        public event EventHandler<DB.Events.DocumentOpenedEventArgs> DocumentOpened;
        public event EventHandler<DB.Events.DocumentClosedEventArgs> DocumentClosed;
#pragma warning restore CS0067
    }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentCreatedEventArgs : EventArgs
    {
        public Document Document { get; }
    }

    public class DocumentOpenedEventArgs : EventArgs
    {
        public Document Document { get; }
    }

    public class DocumentClosedEventArgs : EventArgs
    {
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Los elementos que un comando externo puede señalar si falla.</summary>
    public class ElementSet : ColeccionRevit<Element> { }
}
