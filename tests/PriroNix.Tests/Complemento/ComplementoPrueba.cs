using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix.Tests.Complemento;

/// <summary>
/// El HOME de todo el proceso de pruebas: una carpeta temporal con .local/share y Documents, puesta
/// antes de que Rutas fije su base, para que el complemento no escriba en la casa de verdad.
/// </summary>
internal static class CasaDePrueba
{
    public static readonly string Home = Directory.CreateTempSubdirectory("prironix-casa-").FullName;
    public static string Documentos => Path.Combine(Home, "Documents");

#pragma warning disable CA2255 // el inicializador de módulo es justo lo que hace falta en las pruebas
    /// <summary>
    /// This runs once, when the test assembly loads and before any test touches Rutas, so HOME
    /// already points at the temporary folder.
    /// </summary>
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Preparar()
    {
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Directory.CreateDirectory(Documentos);
        // This sets HOME for the whole process, so every test and helper shares the same home.
        Environment.SetEnvironmentVariable("HOME", Home);
        // Delete errors are swallowed so that process exit never fails on a file that is still
        // held open.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Home, true); } catch { } };
    }
}

/// <summary>Un proyecto nuevo del sustituto de Revit y lo que el complemento le publica al panel.</summary>
internal sealed class ComplementoPrueba : IDisposable
{
    public readonly Application App = new Application();
    public readonly Document Doc;
    public readonly UIApplication UiApp;
    readonly BlockingCollection<string> _publicados = new();

    public ComplementoPrueba()
    {
        Doc = App.NewProjectDocument("");
        UiApp = new UIApplication(App);
    }

    /// <summary>El publicador que se le da al complemento (el panel).</summary>
    public void Publicar(string json) => _publicados.Add(json);

    /// <summary>El siguiente mensaje publicado de ese tipo; los de otros tipos se saltan.</summary>
    public Dictionary<string, object> Esperar(string tipo, int segundos = 30)
    {
        var hasta = DateTime.UtcNow.AddSeconds(segundos);
        // The timeout is recomputed on each pass so that skipped messages don't extend the total
        // wait past the given seconds. Math.Max keeps it at 0 or more, because -1 would make
        // TryTake wait forever and lower values throw.
        while (_publicados.TryTake(out var json, Math.Max(0, (int)(hasta - DateTime.UtcNow).TotalMilliseconds)))
        {
            var m = Mensaje(json);
            // Messages of other types are taken off the queue and lost, so a later Esperar for
            // them will not see them.
            if (Json.Txt(m, "tipo") == tipo) return m;
        }
        throw new TimeoutException("No se publicó «" + tipo + "».");
    }

    public static Dictionary<string, object> Mensaje(string json) => (Dictionary<string, object>)Json.Leer(json);

    public T Modelar<T>(Func<Document, T> cambios) => Mcp.ServidorMcpPrueba.Modelar(Doc, cambios);

    public List<T> De<T>() where T : Element => new FilteredElementCollector(Doc).OfClass(typeof(T)).Cast<T>().ToList();

    public Level Nivel(string nombre) => De<Level>().Single(l => l.Name == nombre);

    public void Dispose() => _publicados.Dispose();
}

/// <summary>
/// Un evento que Revit aceptó y todavía no corre: los Raise que llegan mientras tanto se juntan, y la
/// prueba llama una sola vez al Execute del manejador, como Revit.
/// </summary>
internal sealed class EventoPendiente : IExternalEventHandler
{
    public static ExternalEvent Crear() => ExternalEvent.Create(new EventoPendiente());
    public void Execute(UIApplication app) { }
    public string GetName() => "pendiente";
}

/// <summary>Los zips que sirve un endpoint de prueba: archivos en memoria por su nombre.</summary>
internal static class Archivos
{
    /// <summary>Un endpoint en loopback que sirve esos archivos por su nombre (404 si no lo tiene).</summary>
    public static Puente.EndpointPrueba Servir(Dictionary<string, byte[]> archivos) =>
        new((ruta, _) => archivos.TryGetValue(ruta, out var datos) ? (200, datos) : (404, Array.Empty<byte>()));

    /// <summary>Un zip con esas entradas (su contenido no importa: se lo nombra).</summary>
    public static byte[] Zip(params string[] entradas)
    {
        var ms = new MemoryStream();
        // leaveOpen keeps ms usable after the archive is disposed. Disposing the archive writes
        // the central directory, so ToArray only gives a complete zip after this block.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var e in entradas)
                using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write("contenido de " + e);
        return ms.ToArray();
    }
}
