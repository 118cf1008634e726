// Parte del sustituto de la API de Revit: colores, subcategorías con su estilo de línea, líneas de
// modelo (rectas y splines) y las opciones de las notas de texto.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public class Color
    {
        /// <summary>
        /// The red, green and blue arguments are ignored in this stub and the object keeps no
        /// channels. Revit's Color stores them and exposes them as its Red, Green and Blue
        /// properties.
        /// </summary>
        public Color(byte red, byte green, byte blue) { }
    }

    public enum GraphicsStyleType { Projection, Cut }

    /// <summary>Una subcategoría tiene padre, color y grosor de línea, y un estilo de línea por cada uso.</summary>
    public partial class Category
    {
        internal Category Padre;
        internal Document Documento;
        readonly Dictionary<GraphicsStyleType, GraphicsStyle> _estilos = new();
        readonly Dictionary<GraphicsStyleType, int> _grosores = new();
        CategoryNameMap _subcategorias;
        Color _color = new Color(0, 0, 0);

        public CategoryNameMap SubCategories => _subcategorias ??= new CategoryNameMap();

        public Color LineColor
        {
            get => _color;
            set { var antes = _color; Documento?.Cambio(() => _color = antes); _color = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        /// <summary>Grosor de plumilla, de 1 a 16 como en Revit.</summary>
        public void SetLineWeight(int grosor, GraphicsStyleType tipo)
        {
            if (grosor < 1 || grosor > 16) throw new ArgumentOutOfRangeException(nameof(grosor), "El grosor de línea va de 1 a 16.");
            bool habia = _grosores.TryGetValue(tipo, out var antes);
            Documento?.Cambio(() => { if (habia) _grosores[tipo] = antes; else _grosores.Remove(tipo); });
            _grosores[tipo] = grosor;
        }

        public GraphicsStyle GetGraphicsStyle(GraphicsStyleType tipo) => _estilos.GetValueOrDefault(tipo);

        /// <summary>Una subcategoría nueva de esta, con sus estilos de proyección y de corte en el modelo.</summary>
        internal Category NuevaSubcategoria(Document doc, string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre) || SubCategories.Contains(nombre))
                throw new ArgumentException("La subcategoría «" + nombre + "» no es válida o ya existe.");
            var sub = new Category(BuiltInCategory.INVALID, nombre, CategoryType, false) { Padre = this, Documento = doc };
            foreach (var tipo in new[] { GraphicsStyleType.Projection, GraphicsStyleType.Cut })
                sub._estilos[tipo] = doc.Agregar(new GraphicsStyle(sub));
            doc.Cambio(() => SubCategories.Mapa.Remove(nombre));
            SubCategories.Mapa[nombre] = sub;
            return sub;
        }
    }

    public class CategoryNameMap : IEnumerable<Category>
    {
        internal readonly SortedDictionary<string, Category> Mapa = new(StringComparer.Ordinal);
        public int Size => Mapa.Count;
        public bool Contains(string nombre) => nombre != null && Mapa.ContainsKey(nombre);
        public Category get_Item(string nombre) => Mapa.GetValueOrDefault(nombre);
        public IEnumerator<Category> GetEnumerator() => Mapa.Values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public partial class Categories
    {
        internal Document Documento;

        public Category NewSubcategory(Category parentCategory, string name)
        {
            if (parentCategory == null || parentCategory.Padre != null) throw new ArgumentException("Solo una categoría de primer nivel admite subcategorías.");
            return parentCategory.NuevaSubcategoria(Documento, name);
        }
    }

    /// <summary>Un elemento de curva con su estilo de línea (una subcategoría de Líneas).</summary>
    public abstract class CurveElement : Element
    {
        ElementId _estilo = ElementId.InvalidElementId;

        public Element LineStyle
        {
            get => Document?.GetElement(_estilo);
            set
            {
                if (value is not GraphicsStyle g || g.Document != Document) throw new ArgumentException("El estilo de línea no es un estilo de este documento.");
                var antes = _estilo;
                Registrar(() => _estilo = antes);
                _estilo = g.Id;
            }
        }
    }

    /// <summary>Spline que pasa por sus puntos; aquí, los tramos rectos entre ellos (cerrada si es periódica).</summary>
    public class HermiteSpline : Curve
    {
        readonly List<XYZ> _puntos;
        HermiteSpline(List<XYZ> puntos) { _puntos = puntos; }

        public static HermiteSpline Create(IList<XYZ> controlPoints, bool periodic)
        {
            if (controlPoints == null || controlPoints.Count < 2) throw new ArgumentException("Una spline necesita al menos dos puntos.");
            var pts = controlPoints.ToList();
            for (int i = 0; i + 1 < pts.Count; i++)
                if (pts[i].DistanceTo(pts[i + 1]) < TolCorta) throw new ArgumentException("Dos puntos de la spline coinciden.");
            if (periodic) pts.Add(pts[0]);
            return new HermiteSpline(pts);
        }

        /// <summary>
        /// Length, the end points, Tessellate and the evaluation in En all treat the spline as
        /// straight segments between its points. Revit's HermiteSpline is a smooth curve through
        /// those points, so its length and tessellation differ from these. In this stub a periodic
        /// spline is closed only by repeating the first point at the end.
        /// </summary>
        public override double Length => _puntos.Zip(_puntos.Skip(1), (a, b) => a.DistanceTo(b)).Sum();
        public override XYZ GetEndPoint(int i) => i == 0 ? _puntos[0] : _puntos[^1];
        public override IList<XYZ> Tessellate() => _puntos.ToList();
        public override Curve CreateTransformed(Transform t) => new HermiteSpline(_puntos.Select(t.OfPoint).ToList());

        internal override XYZ En(double t)
        {
            double resto = t * Length;
            for (int i = 0; i + 1 < _puntos.Count; i++)
            {
                double l = _puntos[i].DistanceTo(_puntos[i + 1]);
                if (resto <= l || i + 2 == _puntos.Count) return _puntos[i] + (_puntos[i + 1] - _puntos[i]) * (l < 1e-12 ? 0 : Math.Min(1, resto / l));
                resto -= l;
            }
            return _puntos[0];
        }
    }

    public enum HorizontalTextAlignment { Left = 1024, Center = 2048, Right = 4096 }
    /// <summary>
    /// TextNoteType is the only group defined here. Revit's ElementTypeGroup has many more members.
    /// </summary>
    public enum ElementTypeGroup { TextNoteType = 21 }

    public class TextNoteOptions
    {
        public TextNoteOptions(ElementId defaultTypeId) { TypeId = defaultTypeId; }
        public ElementId TypeId { get; set; }
        public HorizontalTextAlignment HorizontalAlignment { get; set; } = HorizontalTextAlignment.Left;
        /// <summary>Giro en radianes.</summary>
        public double Rotation { get; set; }
    }

    public partial class Document
    {
        /// <summary>El tipo por defecto de un grupo: aquí, el primer tipo de texto.</summary>
        public ElementId GetDefaultElementTypeId(ElementTypeGroup grupo) =>
            Elementos.OfType<TextNoteType>().FirstOrDefault()?.Id ?? ElementId.InvalidElementId;
    }
}

namespace Autodesk.Revit.Creation
{
    public partial class Document
    {
        /// <summary>Una línea de modelo (categoría Líneas) sobre un plano de boceto; la curva tiene que estar en el plano.</summary>
        public ModelCurve NewModelCurve(Curve geometryCurve, SketchPlane sketchPlane)
        {
            var plano = sketchPlane?.GetPlane() ?? throw new ArgumentNullException(nameof(sketchPlane));
            if (geometryCurve.Tessellate().Any(p => Math.Abs((p - plano.Origin).DotProduct(plano.Normal)) > 1e-6))
                throw new ArgumentException("La curva no está en el plano de boceto.");
            return _doc.Agregar(new ModelCurve(geometryCurve, sketchPlane, BuiltInCategory.OST_Lines, ElementId.InvalidElementId));
        }
    }
}
