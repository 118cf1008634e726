// Parte del sustituto de la API de Revit: la aplicación de interfaz, el documento de interfaz y la selección.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>
    /// La aplicación de interfaz. La última que se construye con <c>new UIApplication(app)</c> es la
    /// que está «en marcha»: la que reciben los eventos externos en el hilo de la API.
    /// </summary>
    public partial class UIApplication
    {
        static volatile UIApplication _enMarcha;

        public UIApplication(Application aplicacion)
        {
            Application = aplicacion ?? throw new ArgumentNullException(nameof(aplicacion));
            _enMarcha = this;
        }

        public Application Application { get; }

        /// <summary>El documento activo (el último abierto), o null si no hay ninguno.</summary>
        public UIDocument ActiveUIDocument => Application.Activo is Document d ? new UIDocument(d) : null;

        internal static UIApplication EnMarcha => _enMarcha;
    }

    public partial class UIDocument
    {
        public UIDocument(Document doc) { Document = doc ?? throw new ArgumentNullException(nameof(doc)); }

        public Document Document { get; }
        public Selection.Selection Selection => new Selection.Selection(Document);

        public View ActiveView
        {
            get => Document.ActiveView;
            set
            {
                if (value == null || value.Document != Document || value.IsTemplate || !value.IsValidObject)
                    throw new ArgumentException("Esa vista no se puede activar en este documento.");
                Document.ActiveView = value;
            }
        }

    }
}

namespace Autodesk.Revit.UI.Selection
{
    /// <summary>La selección del usuario (una por documento).</summary>
    public class Selection
    {
        readonly Document _doc;
        internal Selection(Document doc) { _doc = doc; }

        public ICollection<ElementId> GetElementIds() => _doc.Seleccion.Where(id => _doc.GetElement(id) != null).ToList();

        public void SetElementIds(ICollection<ElementId> ids)
        {
            _doc.Seleccion.Clear();
            _doc.Seleccion.AddRange(ids ?? Array.Empty<ElementId>());
        }
    }
}
