// Parte del sustituto de la API de Revit: las vistas 3D y lo que se exporta de una vista.
// Ningún paquete servido escribe DWG: Export escribe la geometría importada de las vistas (los CAD
// importados o vinculados) como DXF ASCII, con sus capas, en la unidad pedida. ExportImage es un
// renderizador en blanco: un PNG blanco del tamaño pedido por vista.
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public enum UnitSystem { Imperial, Metric }
    public enum ACADVersion { R2007 = 3, R2010 = 4, R2013 = 5, R2018 = 6 }
    public enum ExportUnit { Default, Inch, Foot, Millimeter, Centimeter, Meter }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum ExportRange { CurrentView, VisibleRegionOfCurrentView, SetOfViews }
    public enum ImageFileType { BMP, JPEGLossless, JPEGMedium, JPEGSmallest, PNG, TARGA, TIFF }

    /// <summary>Una vista 3D (isométrica).</summary>
    public class View3D : View
    {
        View3D() : base(ViewType.ThreeD) { }

        /// <summary>Una vista 3D isométrica nueva, «Vista 3D N».</summary>
        public static View3D CreateIsometric(Document document, ElementId viewFamilyTypeId)
        {
            if (document.GetElement(viewFamilyTypeId) is not ViewFamilyType { ViewFamily: ViewFamily.ThreeDimensional })
                throw new ArgumentException("viewFamilyTypeId no es un tipo de vista 3D.");
            var v = new View3D { TipoId = viewFamilyTypeId };
            v.Name = document.NombreLibre("Vista 3D", v.CompiteEnNombre, numerarSiempre: true);
            return document.Agregar(v);
        }
    }

    public class DWGExportOptions
    {
        public ACADVersion FileVersion { get; set; } = ACADVersion.R2018;
        public ExportUnit TargetUnit { get; set; }
        public bool SharedCoords { get; set; }
        public bool MergedViews { get; set; }
    }

    public class ImageExportOptions
    {
        readonly List<ElementId> _vistas = new();
        public string FilePath { get; set; } = "";
        public int PixelSize { get; set; } = 512;
        public ZoomFitType ZoomType { get; set; } = ZoomFitType.Zoom;
        public ExportRange ExportRange { get; set; } = ExportRange.CurrentView;
        public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
        public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
        public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { _vistas.Clear(); _vistas.AddRange(viewsAndSheets); }
        internal IReadOnlyList<ElementId> Vistas => _vistas;
    }

    public partial class Document
    {
        /// <summary>
        /// Escribe «carpeta/nombre.dwg» con las curvas de los CAD que se ven en las vistas (los de
        /// la vista y los de todo el modelo). Como Revit, no exporta con una transacción abierta.
        /// </summary>
        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
        {
            if (Abierta != null) throw new InvalidOperationException("No se puede exportar con una transacción abierta.");
            if (views == null || views.Count == 0 || views.Any(v => GetElement(v) is not View)) throw new ArgumentException("views tiene que nombrar vistas.");
            if (!Directory.Exists(folder)) return false;
            double k = 1 / Unidades.Pies(options.TargetUnit);
            string N(double v) => Math.Round(v * k, 6).ToString("R", CultureInfo.InvariantCulture);
            var dxf = new StringBuilder();
            void G(object codigo, object valor) => dxf.Append(codigo).Append('\n').Append(valor).Append('\n');
            G(0, "SECTION"); G(2, "HEADER");
            G(9, "$ACADVER"); G(1, options.FileVersion switch { ACADVersion.R2007 => "AC1021", ACADVersion.R2010 => "AC1024", ACADVersion.R2013 => "AC1027", _ => "AC1032" });
            G(9, "$INSUNITS"); G(70, Unidades.CodigoDxf(options.TargetUnit));
            G(0, "ENDSEC"); G(0, "SECTION"); G(2, "ENTITIES");
            foreach (var cad in Elementos.OfType<ImportInstance>().Where(i => i.OwnerViewId == ElementId.InvalidElementId || views.Contains(i.OwnerViewId)))
                foreach (var c in cad.get_Geometry(null).OfType<GeometryInstance>().SelectMany(g => g.GetInstanceGeometry()).OfType<Curve>())
                {
                    string capa = GetElement(c.GraphicsStyleId)?.Name ?? "0";
                    XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);
                    if (c is Arc a)
                    {
                        double Ang(XYZ p) => Math.Round((Math.Atan2(p.Y - a.Center.Y, p.X - a.Center.X) * 180 / Math.PI + 360) % 360, 6);
                        (double ini, double fin) = a.Normal.Z >= 0 ? (Ang(p0), Ang(p1)) : (Ang(p1), Ang(p0));
                        G(0, "ARC"); G(8, capa); G(10, N(a.Center.X)); G(20, N(a.Center.Y)); G(40, N(a.Radius));
                        G(50, ini.ToString("R", CultureInfo.InvariantCulture)); G(51, fin.ToString("R", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        G(0, "LINE"); G(8, capa); G(10, N(p0.X)); G(20, N(p0.Y)); G(11, N(p1.X)); G(21, N(p1.Y));
                    }
                }
            G(0, "ENDSEC"); G(0, "EOF");
            File.WriteAllText(Path.Combine(folder, name + ".dwg"), dxf.ToString(), new UTF8Encoding(false));
            return true;
        }

        /// <summary>
        /// Un PNG blanco de PixelSize × PixelSize por vista: «FilePath.png» para la vista activa, o
        /// «FilePath - tipo - vista.png» para un conjunto de vistas. No con una transacción abierta.
        /// </summary>
        public void ExportImage(ImageExportOptions options)
        {
            if (Abierta != null) throw new InvalidOperationException("No se puede exportar con una transacción abierta.");
            if (options.PixelSize < 32) throw new ArgumentException("PixelSize es demasiado pequeño.");
            if (options.ExportRange != ExportRange.SetOfViews) { Png(options.FilePath + ".png", options.PixelSize); return; }
            foreach (var id in options.Vistas)
            {
                var v = GetElement(id) as View ?? throw new ArgumentException("El conjunto de vistas nombra algo que no es una vista.");
                Png(options.FilePath + " - " + (GetElement(v.GetTypeId())?.Name ?? "Vista") + " - " + v.Name + ".png", options.PixelSize);
            }
        }

        static void Png(string ruta, int lado)
        {
            var filas = new byte[(lado * 3 + 1) * lado];
            Array.Fill(filas, (byte)0xFF);
            for (int y = 0; y < lado; y++) filas[y * (lado * 3 + 1)] = 0;   // filtro «ninguno» en cada fila
            var comprimido = new MemoryStream();
            using (var z = new ZLibStream(comprimido, CompressionLevel.Fastest, leaveOpen: true)) z.Write(filas);
            var cabecera = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(cabecera, lado);
            BinaryPrimitives.WriteInt32BigEndian(cabecera.AsSpan(4), lado);
            cabecera[8] = 8; cabecera[9] = 2;   // 8 bits por canal, RGB
            using var f = File.Create(ruta);
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Trozo(f, "IHDR", cabecera);
            Trozo(f, "IDAT", comprimido.ToArray());
            Trozo(f, "IEND", Array.Empty<byte>());
        }

        static void Trozo(Stream s, string tipo, byte[] datos)
        {
            var t = Encoding.ASCII.GetBytes(tipo);
            var n = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(n, datos.Length);
            s.Write(n); s.Write(t); s.Write(datos);
            uint crc = 0xFFFFFFFF;
            foreach (var b in t.Concat(datos))
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            BinaryPrimitives.WriteUInt32BigEndian(n, ~crc);
            s.Write(n);
        }
    }

    /// <summary>Pies por unidad de un dibujo importado o exportado, y su código DXF ($INSUNITS).</summary>
    internal static class Unidades
    {
        internal static double Pies(ImportUnit u) => u switch
        {
            ImportUnit.Meter => 1 / 0.3048, ImportUnit.Decimeter => 1 / 3.048, ImportUnit.Centimeter => 1 / 30.48,
            ImportUnit.Foot => 1, ImportUnit.Inch => 1 / 12.0, _ => 1 / 304.8,
        };

        internal static double Pies(ExportUnit u) => u switch
        {
            ExportUnit.Meter => 1 / 0.3048, ExportUnit.Centimeter => 1 / 30.48, ExportUnit.Foot => 1, ExportUnit.Inch => 1 / 12.0, _ => 1 / 304.8,
        };

        internal static int CodigoDxf(ExportUnit u) => u switch
        {
            ExportUnit.Inch => 1, ExportUnit.Foot => 2, ExportUnit.Centimeter => 5, ExportUnit.Meter => 6, _ => 4,
        };
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Un proyecto nuevo con la plantilla por defecto, en el sistema de unidades dado.</summary>
        public Document NewProjectDocument(UnitSystem unitSystem) => NewProjectDocument("");
    }
}
