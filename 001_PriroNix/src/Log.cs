using System.IO;

namespace PriroNix;

/// <summary>
/// Diario propio del plugin. Convive con el journal de Revit: aquí están los mensajes
/// de esta ventana, sin mezclarse con el resto de Revit.
/// </summary>
internal static class Log
{
    private static readonly object Candado = new();

    public static void Escribir(string texto)
    {
        try
        {
            lock (Candado)
            {
                var ruta = Rutas.ArchivoLog;
                if (File.Exists(ruta) && new FileInfo(ruta).Length > 1_000_000)
                    File.Delete(ruta); // rotación simple, sin archivar nada
                File.AppendAllText(ruta, $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} [Revit {App.VersionRevit}] {texto}{System.Environment.NewLine}");
            }
        }
        catch { /* un log que no se escribe no merece tumbar Revit */ }
    }
}
