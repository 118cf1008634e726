/*
 * Exercises the MCP HTTP transport directly: first the normal path of initialize, ping,
 * tools/list, tools/call, batches and notifications, then each rejection, from HTTP status codes
 * through JSON-RPC error codes to the write gate with its approval callback.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using PriroNix.Ia.Mcp;

namespace PriroNix.Tests.Mcp;

[Collection("Revit")]
public class ProtocoloMcpTests
{
    [Fact]
    public void BuenCamino_InitializePingListaLlamadaLoteYNotificacion()
    {
        using var s = new ServidorMcpPrueba();

        var init = s.Rpc("initialize", new JObject { ["protocolVersion"] = "2025-03-26" })["result"];
        Assert.Equal("2025-03-26", (string)init["protocolVersion"]);
        Assert.Equal(McpServer.ServerName, (string)init["serverInfo"]["name"]);
        Assert.Empty((JObject)s.Rpc("ping")["result"]);

        var herramientas = (JArray)s.Rpc("tools/list")["result"]["tools"];
        Assert.Equal(RevitMcpTools.BuildAll().Count, herramientas.Count);
        Assert.Contains(herramientas, t => (string)t["name"] == "list_levels" && t["inputSchema"]["type"] != null);

        Assert.Equal(2, (int)s.Llamar("list_levels")["count"]);

        // A batch of three: the notification in the middle gets no reply, so only ids 7 and 8 come
        // back, in request order.
        using var lote = s.Enviar("[{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}," +
                                  "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}," +
                                  "{\"jsonrpc\":\"2.0\",\"id\":8,\"method\":\"tools/call\",\"params\":{\"name\":\"list_phases\"}}]");
        var respuestas = JArray.Parse(ServidorMcpPrueba.Cuerpo(lote));
        Assert.Equal(new[] { 7, 8 }, respuestas.Select(r => (int)r["id"]));
        Assert.Contains("Construcción nueva", (string)respuestas[1]["result"]["content"][0]["text"]);

        // A lone notification has nothing to answer, so the reply is 202 Accepted.
        using var aviso = s.Enviar("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
        Assert.Equal(HttpStatusCode.Accepted, aviso.StatusCode);
    }

    [Fact]
    public void Rechazos_ClaveOrigenHostMetodoHerramientaJsonYEscritura()
    {
        using var s = new ServidorMcpPrueba();
        const string ping = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"ping\"}";

        Assert.Equal(HttpStatusCode.Unauthorized, s.Enviar(ping, clave: null).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, s.Enviar(ping, clave: "otra").StatusCode);
        // Any Origin header is refused with 403, even a loopback one.
        Assert.Equal(HttpStatusCode.Forbidden, s.Enviar(ping, ajustar: r => r.Headers.Add("Origin", "http://127.0.0.1")).StatusCode);
        // A Host other than the loopback address is also refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, s.Enviar(ping, ajustar: r => r.Headers.Host = "atacante.example").StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, s.Enviar(null, HttpMethod.Get).StatusCode);

        // An unknown tool is a JSON-RPC error with code -32602, not a tool result with isError.
        Assert.Equal(-32602, (int)s.Rpc("tools/call", new JObject { ["name"] = "no_existe" })["error"]["code"]);
        // Sent raw because the text is not valid JSON; the reply carries parse error -32700.
        using var roto = s.Enviar("{\"jsonrpc\":");
        Assert.Equal(-32700, (int)JObject.Parse(ServidorMcpPrueba.Cuerpo(roto))["error"]["code"]);

        const string nivel = "{\"name\":\"Azotea\",\"elevation\":9}";
        // Writing starts off, so create_level fails with the write-disabled message.
        Assert.Contains("DESHABILITADA", s.Error("create_level", nivel));

        var pedidas = new List<string>();
        s.Servidor.WriteEnabled = true;
        // The callback receives the tool name and its arguments; returning false refuses, and the
        // level count stays at 2.
        s.Servidor.AprobarEscritura = (herramienta, args) => { pedidas.Add(herramienta + " " + args["name"]); return false; };
        Assert.Contains("NO aprobó", s.Error("create_level", nivel));
        Assert.Equal(new[] { "create_level Azotea" }, pedidas);
        Assert.Equal(2, (int)s.Llamar("list_levels")["count"]);

        s.Servidor.AprobarEscritura = (_, _) => true;
        Assert.Equal("Azotea", (string)s.Llamar("create_level", nivel)["nombre"]);
        Assert.Equal(3, (int)s.Llamar("list_levels")["count"]);
    }
}
