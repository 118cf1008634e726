using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PriroNix.Tests.Geometria;

/// <summary>Un plano de prueba en DXF ASCII (en milímetros), guardado en un archivo temporal al pedirlo.</summary>
internal sealed class Dibujo
{
    readonly StringBuilder _entidades = new();

    public Dibujo Linea(string capa, double x0, double y0, double x1, double y1) =>
        Entidad("LINE", capa, (10, x0), (20, y0), (11, x1), (21, y1));

    /// <summary>Las cuatro líneas de un rectángulo.</summary>
    public Dibujo Rectangulo(string capa, double x0, double y0, double x1, double y1) =>
        Linea(capa, x0, y0, x1, y0).Linea(capa, x1, y0, x1, y1).Linea(capa, x1, y1, x0, y1).Linea(capa, x0, y1, x0, y0);

    /// <summary>Un rectángulo como polilínea cerrada.</summary>
    public Dibujo Polilinea(string capa, double x0, double y0, double x1, double y1) =>
        Entidad("LWPOLYLINE", capa, (90, 4), (70, 1), (10, x0), (20, y0), (10, x1), (20, y0), (10, x1), (20, y1), (10, x0), (20, y1));

    /// <summary>Un arco con centro, radio y ángulos en grados.</summary>
    public Dibujo Arco(string capa, double cx, double cy, double r, double a0, double a1) =>
        Entidad("ARC", capa, (10, cx), (20, cy), (40, r), (50, a0), (51, a1));

    /// <summary>Escribe el dibujo en un archivo temporal con esa extensión y devuelve su ruta.</summary>
    public string Guardar(string extension = ".dwg")
    {
        // A fresh GUID in the name keeps repeated or parallel saves from overwriting each other.
        // The content is DXF text whatever extension is given.
        string ruta = Path.Combine(Path.GetTempPath(), "prironix-" + Guid.NewGuid().ToString("N") + extension);
        File.WriteAllText(ruta, "0\nSECTION\n2\nENTITIES\n" + _entidades + "0\nENDSEC\n0\nEOF\n");
        return ruta;
    }

    /// <summary>
    /// Each entity is group code 0 with its type, then code 8 with its layer, then one code/value
    /// pair per line, as DXF ASCII expects.
    /// </summary>
    Dibujo Entidad(string tipo, string capa, params (int codigo, double valor)[] datos)
    {
        _entidades.Append("0\n").Append(tipo).Append("\n8\n").Append(capa).Append('\n');
        // Invariant culture makes 0.5 come out as "0.5" even where the decimal mark is a comma.
        foreach (var (codigo, valor) in datos)
            _entidades.Append(codigo).Append('\n').Append(valor.ToString(CultureInfo.InvariantCulture)).Append('\n');
        return this;
    }

    /// <summary>Los argumentos de una herramienta como JSON.</summary>
    public static string Args(object argumentos) => JObject.FromObject(argumentos).ToString();
}
