/*
 * Runs the host program and TorreDex as two processes sharing one temporary HOME: the host
 * publishes mcp.json and serves MCP, and TorreDex, started once per exchange with JSON-RPC on
 * stdin, finds the host through that file and relays each request. Write approval is asked on the
 * host's stdout and answered on its stdin, and closing that stdin is what ends the host.
 */
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriroNix.Ia.Mcp;

namespace PriroNix.Tests.Puente;

/// <summary>El servicio MCP de ECOS-IA como lo usa una CLI de IA: el sustituto de Revit.exe y TorreDex, dos procesos.</summary>
public class RevitHostTests
{
    private static Process ArrancarRevit(TorreDexPrueba torre)
    {
        var revit = torre.Arrancar("RevitHost");
        // Reading this first line waits until the host reports it is serving on loopback.
        Assert.StartsWith("ECOS-IA listo en http://127.0.0.1:", revit.StandardOutput.ReadLine());
        return revit;
    }

    private static void Cerrar(Process revit)
    {
        revit.StandardInput.Close();
        // Closing stdin asks the host to stop; it must exit within 30 s and with code 0.
        Assert.True(revit.WaitForExit(30000), "El sustituto de Revit no terminó");
        Assert.Equal(0, revit.ExitCode);
    }

    /// <summary>
    /// Each request ends in a newline, since TorreDex takes one request per input line.
    /// </summary>
    private static string Llamar(int id, string herramienta, string args) =>
        "{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"tools/call\",\"params\":{\"name\":\"" + herramienta +
        "\",\"arguments\":" + args + "}}\n";

    [Fact]
    public void TorreDexLlegaALasHerramientasDelRevitEnMarcha()
    {
        using var torre = new TorreDexPrueba();
        using var revit = ArrancarRevit(torre);
        try
        {
            var mcp = JObject.Parse(File.ReadAllText(Path.Combine(torre.CarpetaIa, "mcp.json")));
            Assert.Equal(revit.Id, (int)mcp["pid"]);
            Assert.Equal("2026", (string)mcp["revit"]);

            var (salida, probar, _) = torre.Correr("", "--probar");
            Assert.Equal(0, salida);
            Assert.Equal("OK · " + RevitMcpTools.BuildAll().Count + " herramientas de Revit disponibles.", Assert.Single(probar));

            var (_, lineas, _) = torre.Correr(
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}\n" +
                "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n" +
                Llamar(2, "create_level", "{\"name\":\"Azotea\",\"elevation\":7.5}") +
                Llamar(3, "list_levels", "{}"));
            // Four input lines, three answers: the notification gets none.
            Assert.Equal(3, lineas.Length);
            Assert.Equal("ECOS-IA · Revit (PRIRONIX)", (string)JObject.Parse(lineas[0])["result"]["serverInfo"]["name"]);
            Assert.False((bool)JObject.Parse(lineas[1])["result"]["isError"]);
            var niveles = JToken.Parse((string)JObject.Parse(lineas[2])["result"]["content"][0]["text"]);
            // The new level is found anywhere in the result through the recursive name path, and
            // its 7.5 m elevation appears in the text.
            Assert.Contains(niveles.SelectTokens("$..name").Select(n => (string)n), n => n == "Azotea");
            Assert.Contains("7.5", niveles.ToString(Formatting.None));

            // Borrar pide aprobación: RevitHost hace de panel, la pregunta por su salida y la lee de su entrada.
            long nivel2 = (long)niveles.SelectToken("$..[?(@.name == 'Nivel 2')].id");
            JObject Borrar(string respuesta)
            {
                // TorreDex runs on a task because it waits until the host has an answer; meanwhile
                // the test reads the question and replies.
                var llamada = Task.Run(() => torre.Correr(Llamar(4, "delete_levels", "{\"levelIds\":[" + nivel2 + "]}")).Lineas);
                Assert.Equal("¿Apruebas delete_levels {\"levelIds\":[" + nivel2 + "]}? (s/n)", revit.StandardOutput.ReadLine());
                revit.StandardInput.WriteLine(respuesta);
                return (JObject)JObject.Parse(Assert.Single(llamada.Result))["result"];
            }
            // "n" refuses the deletion; the second call, answered "s", carries it out.
            Assert.Contains("El usuario NO aprobó este cambio", (string)Borrar("n")["content"][0]["text"]);
            var borrado = JObject.Parse((string)Borrar("s")["content"][0]["text"]);
            Assert.Equal((1, 2), ((int)borrado["borrados"], (int)borrado["elementosBorrados"]));   // el nivel y su planta
        }
        finally { Cerrar(revit); }
    }

    [Fact]
    public void SinEscrituraRechazaLosCambiosYAlCerrarNoDejaMcpJson()
    {
        using var torre = new TorreDexPrueba();
        Directory.CreateDirectory(torre.CarpetaIa);
        // Written before the host starts, escritura.txt with "no" turns writing off for that run.
        File.WriteAllText(Path.Combine(torre.CarpetaIa, "escritura.txt"), "no");
        using var revit = ArrancarRevit(torre);

        var (_, lineas, _) = torre.Correr(Llamar(1, "create_level", "{\"name\":\"Azotea\",\"elevation\":7.5}"));
        var resultado = JObject.Parse(Assert.Single(lineas))["result"];
        Assert.True((bool)resultado["isError"]);
        Assert.Contains("La escritura está DESHABILITADA", (string)resultado["content"][0]["text"]);

        Cerrar(revit);
        // Shutting down removes mcp.json, so TorreDex no longer finds a host to call.
        Assert.False(File.Exists(Path.Combine(torre.CarpetaIa, "mcp.json")));
    }
}
