// Parte del sustituto de la API de Revit: los paneles acoplables. Son inertes: anotan lo que el
// proveedor les da y si se pidió mostrarlos.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    public class DockablePaneId : IEquatable<DockablePaneId>
    {
        public DockablePaneId(Guid value) { Guid = value; }
        public Guid Guid { get; }
        public bool Equals(DockablePaneId o) => o is not null && o.Guid == Guid;
        public override bool Equals(object obj) => Equals(obj as DockablePaneId);
        public override int GetHashCode() => Guid.GetHashCode();
    }

    public enum DockPosition { Top = 56, Left, Right, Bottom, Floating, Tabbed }

    public interface IDockablePaneProvider
    {
        void SetupDockablePane(DockablePaneProviderData data);
    }

    public class DockablePaneProviderData
    {
        /// <summary>En Revit es un FrameworkElement de WPF; esta biblioteca sencilla no referencia WPF.</summary>
        public object FrameworkElement { get; set; }
        public DockablePaneState InitialState { get; set; } = new DockablePaneState();
        public bool VisibleByDefault { get; set; } = true;
    }

    public class DockablePaneState
    {
        public DockPosition DockPosition { get; set; } = DockPosition.Tabbed;
        public Rectangle FloatingRectangle { get; private set; }
        public void SetFloatingRectangle(Rectangle rect) => FloatingRectangle = rect;
    }

    /// <summary>Un panel acoplable dado de alta al arrancar; Show solo anota que se pidió verlo.</summary>
    public class DockablePane
    {
        static readonly Dictionary<DockablePaneId, DockablePane> Registrados = new();

        readonly DockablePaneProviderData _datos = new();
        bool _visible;

        DockablePane(DockablePaneId id, string titulo) { Id = id; Titulo = titulo; }

        public DockablePaneId Id { get; }
        internal string Titulo { get; }
        public void Show() => _visible = true;

        internal static void Registrar(DockablePaneId id, string titulo, IDockablePaneProvider proveedor)
        {
            lock (Registrados)
            {
                // Throws System.ArgumentException here, whereas the Revit API reports such errors
                // with its own Autodesk.Revit.Exceptions types, so a catch written for one does
                // not catch the other.
                if (Registrados.ContainsKey(id)) throw new ArgumentException("Ese panel acoplable ya está dado de alta.");
                var panel = new DockablePane(id, titulo);
                proveedor.SetupDockablePane(panel._datos);
                panel._visible = panel._datos.VisibleByDefault;
                Registrados[id] = panel;
            }
        }

        internal static DockablePane Buscar(DockablePaneId id)
        {
            lock (Registrados)
                return Registrados.TryGetValue(id, out var p) ? p : throw new InvalidOperationException("Ese panel acoplable no está dado de alta.");
        }
    }

    public partial class UIApplication
    {
        public DockablePane GetDockablePane(DockablePaneId id) => DockablePane.Buscar(id);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Un rectángulo de pantalla en píxeles.</summary>
    public class Rectangle
    {
        public Rectangle(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Left { get; }
        public int Top { get; }
        public int Right { get; }
        public int Bottom { get; }
    }
}
