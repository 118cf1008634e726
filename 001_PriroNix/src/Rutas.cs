using System.Diagnostics;
using System.IO;

namespace PriroNix;

/// <summary>
/// Dónde vive cada cosa: la copia gestionada del runtime, los archivos del proyecto y los
/// modelos creados.
/// </summary>
internal static class Rutas
{
    /// <summary>Carpeta de datos del plugin en AppData local.</summary>
    public static readonly string Base =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "PRIRONIX");

    public static string WebView2  => Asegurar(Path.Combine(Base, "WebView2"));
    public static string Familias  => Asegurar(Path.Combine(Base, "familias"));
    public static string Plantillas => Asegurar(Path.Combine(Base, "plantillas"));
    public static string Texturas  => Asegurar(Path.Combine(Base, "texturas"));
    public static string ArchivoLog => Path.Combine(Asegurar(Base), "prironix.log");

    /// <summary>Documentos/PRIRONIX/&lt;sub&gt;: a la vista en vez de escondida en AppData.</summary>
    public static string Creados(string sub) =>
        Asegurar(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
            "PRIRONIX", sub));

    /// <summary>
    /// Una ruta libre: el primer "Nombre (n)" que no exista todavía.
    /// </summary>
    public static string Libre(string carpeta, string nombre, string ext)
    {
        foreach (var c in Path.GetInvalidFileNameChars())
            nombre = nombre.Replace(c, '_');
        nombre = string.IsNullOrWhiteSpace(nombre) ? "Nuevo" : nombre.Trim();
        var ruta = Path.Combine(carpeta, nombre + ext);
        for (var i = 2; File.Exists(ruta); i++)
            ruta = Path.Combine(carpeta, $"{nombre} ({i}){ext}");
        return ruta;
    }

    /// <summary>Carpeta del plugin instalado.</summary>
    public static string Plugin => Path.GetDirectoryName(typeof(Rutas).Assembly.Location) ?? "";

    private static string Asegurar(string dir)
    {
        Directory.CreateDirectory(dir); // no-op si ya existe
        return dir;
    }

    /// <summary>Abrir con el programa asociado, fuera de Revit.</summary>
    public static void Abrir(string destino)
    {
        try { Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true }); }
        catch (System.Exception e) { Log.Escribir("No se pudo abrir " + destino + ": " + e.Message); }
    }
}
