/*
 * Test harness for the programs built beside the tests: TorreDexPrueba gives each test a temporary
 * HOME, starts programs there with redirected I/O and can write a mcp.json pointing at any port,
 * while EndpointPrueba stands in for the host with a loopback HTTP listener that records each
 * request and replies through a callback.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PriroNix.Tests.Puente;

/// <summary>TorreDex como lo arranca una CLI de IA: un proceso con HOME propio y JSON-RPC por stdin.</summary>
internal sealed class TorreDexPrueba : IDisposable
{
    public readonly string Home = Directory.CreateTempSubdirectory("prironix-home-").FullName;

    /// <summary>
    /// Made up front because Environment.GetFolderPath returns an empty path for a folder that does
    /// not exist.
    /// </summary>
    public TorreDexPrueba() => Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));

    public string CarpetaIa => Path.Combine(Home, ".local", "share", "PRIRONIX", "ia");

    public void EscribirMcp(int puerto, string clave)
    {
        Directory.CreateDirectory(CarpetaIa);
        // pid 1 and revit "2026" are fixed; only the port in the url and the key vary.
        File.WriteAllText(Path.Combine(CarpetaIa, "mcp.json"),
            "{\"url\":\"http://127.0.0.1:" + puerto + "/mcp\",\"clave\":\"" + clave + "\",\"pid\":1,\"revit\":\"2026\"}");
    }

    /// <summary>Arranca uno de los programas compilados junto a las pruebas, con este HOME y la E/S redirigida.</summary>
    public Process Arrancar(string programa, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, programa + ".dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Overriding HOME moves the child's per-user folders into the temporary one.
        psi.Environment["HOME"] = Home;
        return Process.Start(psi)!;
    }

    public (int Salida, string[] Lineas, string Error) Correr(string entrada, params string[] args)
    {
        using var p = Arrancar("TorreDex", args);
        // Both streams are read before any input is written, so neither pipe can fill up and stall
        // the child.
        var salida = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(entrada);
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(60000), "TorreDex no terminó");
        // Empty entries are dropped, so the trailing newline and blank lines add no lines.
        var lineas = salida.Result.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        return (p.ExitCode, lineas, error.Result);
    }

    public static int PuertoLibre()
    {
        // Port 0 lets the system pick a free port, which is read and then released for the caller
        // to bind.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public void Dispose()
    {
        // Clean-up errors are ignored so Dispose never throws.
        try { Directory.Delete(Home, true); } catch { }
    }
}

/// <summary>Un endpoint HTTP de prueba en loopback que anota lo recibido y contesta lo que se le diga.</summary>
internal sealed class EndpointPrueba : IDisposable
{
    private readonly HttpListener _http = new();
    public readonly int Puerto = TorreDexPrueba.PuertoLibre();
    /// <summary>
    /// Filled from the listener's background task, hence the lock when adding.
    /// </summary>
    public readonly List<(string Autorizacion, string Cuerpo)> Recibido = new();

    public string Url => "http://127.0.0.1:" + Puerto + "/";

    /// <summary>
    /// Adapts a body-only callback: the path is ignored and a null text becomes an empty body.
    /// </summary>
    public EndpointPrueba(Func<string, (int Codigo, string Cuerpo)> responder)
        : this((_, cuerpo) => { var (codigo, texto) = responder(cuerpo); return (codigo, Encoding.UTF8.GetBytes(texto ?? "")); }) { }

    /// <summary>Contesta según la ruta pedida (sin la barra inicial) y el cuerpo recibido.</summary>
    public EndpointPrueba(Func<string, string, (int Codigo, byte[] Datos)> responder)
    {
        _http.Prefixes.Add(Url);
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                // After Close, GetContextAsync throws and the loop ends.
                try { ctx = await _http.GetContextAsync(); } catch { return; }
                string cuerpo = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                lock (Recibido) Recibido.Add((ctx.Request.Headers["Authorization"], cuerpo));
                // The path goes to the callback without its leading slash, for example "mcp" for
                // /mcp.
                var (codigo, datos) = responder(ctx.Request.Url!.AbsolutePath.TrimStart('/'), cuerpo);
                ctx.Response.StatusCode = codigo;
                ctx.Response.ContentLength64 = datos.Length;
                ctx.Response.OutputStream.Write(datos);
                ctx.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener stops the background loop.
    /// </summary>
    public void Dispose() => _http.Close();
}
