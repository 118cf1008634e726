// Parte del sustituto de la API de Revit: CAD vinculado o importado.
// Ningún paquete servido lee DWG: aquí Link e Import leen el archivo como DXF ASCII (LINE,
// LWPOLYLINE y ARC, con sus capas) sea cual sea su extensión; Export (Export.cs) escribe DXF ASCII.
using System.Globalization;

namespace Autodesk.Revit.DB;

public class DWGImportOptions
{
    public ImportPlacement Placement { get; set; } = ImportPlacement.Centered;
    public ImportColorMode ColorMode { get; set; }
    public ImportUnit Unit { get; set; }
    public bool ThisViewOnly { get; set; }
    public bool OrientToView { get; set; } = true;
    public bool AutoCorrectAlmostVHLines { get; set; } = true;
}

/// <summary>Un modelo de Revit vinculado: el sustituto no vincula ninguno.</summary>
public class RevitLinkInstance : Element { }

/// <summary>Un CAD dentro del modelo: una categoría propia (el nombre del archivo) y una subcategoría por capa.</summary>
public class ImportInstance : Element
{
    readonly Category _categoria;
    readonly GeometryElement _dibujo;
    readonly Transform _colocacion;

    internal ImportInstance(Category categoria, GeometryElement dibujo, Transform colocacion, bool vinculado)
    {
        _categoria = categoria; _dibujo = dibujo; _colocacion = colocacion; IsLinked = vinculado; Name = categoria.Name;
    }

    public bool IsLinked { get; }
    public override Category Category => _categoria;
    public override GeometryElement get_Geometry(Options opciones) => new GeometryElement(new[] { new GeometryInstance(_dibujo, _colocacion) });
    public Transform GetTransform() => _colocacion;
}

public partial class Document
{
    /// <summary>
    /// The view argument is ignored in this stub, and of DWGImportOptions only Unit and Placement
    /// are read, so ThisViewOnly, OrientToView, ColorMode and AutoCorrectAlmostVHLines change
    /// nothing here, unlike Revit, which applies them.
    /// </summary>
    public bool Link(string archivo, DWGImportOptions opciones, View vista, out ElementId id) => MeterCad(archivo, opciones, true, out id);
    public bool Import(string archivo, DWGImportOptions opciones, View vista, out ElementId id) => MeterCad(archivo, opciones, false, out id);

    bool MeterCad(string archivo, DWGImportOptions opciones, bool vinculado, out ElementId id)
    {
        id = ElementId.InvalidElementId;
        List<(string capa, Curve curva)> dibujo;
        try { dibujo = Dxf.Leer(archivo, opciones?.Unit ?? ImportUnit.Default); }
        catch (Exception) { return false; }
        if (dibujo.Count == 0) return false;

        var categoria = new Category(BuiltInCategory.INVALID, Path.GetFileName(archivo), CategoryType.Model, false);
        var estilos = new Dictionary<string, ElementId>();
        var objetos = new List<GeometryObject>();
        foreach (var (capa, curva) in dibujo)
        {
            if (!estilos.TryGetValue(capa, out var estilo))
                estilos[capa] = estilo = Agregar(new GraphicsStyle(new Category(BuiltInCategory.INVALID, capa, CategoryType.Model, false))).Id;
            curva.GraphicsStyleId = estilo;
            objetos.Add(curva);
        }
        var colocacion = Transform.Identity;
        // Only Centered moves the drawing here; every other placement, Shared included, leaves it
        // at the file's own coordinates, unlike Revit, which positions a Shared import by shared
        // coordinates.
        if (opciones?.Placement == ImportPlacement.Centered)
        {
            var puntos = dibujo.SelectMany(d => new[] { d.curva.GetEndPoint(0), d.curva.GetEndPoint(1) }).ToList();
            colocacion = Transform.CreateTranslation(new XYZ(-(puntos.Min(p => p.X) + puntos.Max(p => p.X)) / 2, -(puntos.Min(p => p.Y) + puntos.Max(p => p.Y)) / 2, 0));
        }
        id = Agregar(new ImportInstance(categoria, new GeometryElement(objetos), colocacion, vinculado)).Id;
        return true;
    }
}

/// <summary>Lector mínimo de DXF ASCII: parejas código/valor; el dibujo en la unidad pedida (milímetros por defecto).</summary>
internal static class Dxf
{
    internal static List<(string, Curve)> Leer(string archivo, ImportUnit unidad)
    {
        double escala = Unidades.Pies(unidad);
        var l = File.ReadAllLines(archivo);
        var salida = new List<(string, Curve)>();
        for (int i = 0; i + 1 < l.Length; i += 2)
        {
            if (l[i].Trim() != "0") continue;
            string tipo = l[i + 1].Trim();
            if (tipo != "LINE" && tipo != "LWPOLYLINE" && tipo != "ARC") continue;
            var capa = "0";
            var cod = new List<(int, string)>();
            for (int j = i + 2; j + 1 < l.Length && l[j].Trim() != "0"; j += 2)
            {
                int c = int.Parse(l[j].Trim(), CultureInfo.InvariantCulture);
                if (c == 8) capa = l[j + 1].Trim(); else cod.Add((c, l[j + 1].Trim()));
            }
            double V(int c) => double.Parse(cod.First(x => x.Item1 == c).Item2, CultureInfo.InvariantCulture);
            XYZ P(double x, double y) => new XYZ(x * escala, y * escala, 0);
            if (tipo == "LINE") salida.Add((capa, Line.CreateBound(P(V(10), V(20)), P(V(11), V(21)))));
            else if (tipo == "ARC")
            {
                double a0 = V(50) * Math.PI / 180, a1 = V(51) * Math.PI / 180;
                if (a1 <= a0) a1 += 2 * Math.PI;
                salida.Add((capa, Arc.Create(P(V(10), V(20)), V(40) * escala, a0, a1, XYZ.BasisX, XYZ.BasisY)));
            }
            else
            {
                var xs = cod.Where(x => x.Item1 == 10).Select(x => double.Parse(x.Item2, CultureInfo.InvariantCulture)).ToList();
                var ys = cod.Where(x => x.Item1 == 20).Select(x => double.Parse(x.Item2, CultureInfo.InvariantCulture)).ToList();
                var pts = xs.Zip(ys, P).ToList();
                if (cod.Any(x => x.Item1 == 70 && (int.Parse(x.Item2) & 1) == 1) && pts.Count > 2) pts.Add(pts[0]);
                for (int k = 0; k + 1 < pts.Count; k++)
                    if (pts[k].DistanceTo(pts[k + 1]) >= Curve.TolCorta) salida.Add((capa, Line.CreateBound(pts[k], pts[k + 1])));
            }
        }
        return salida;
    }
}
