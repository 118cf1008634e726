using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using PriroNix.Ia.Mcp;

namespace PriroNix.Tests.Mcp;

/// <summary>Las pruebas que usan el sustituto de Revit van de una en una: comparten su hilo de la API.</summary>
[CollectionDefinition("Revit")]
public sealed class ColeccionRevit { }

/// <summary>
/// Un proyecto nuevo del sustituto de Revit con el servidor MCP escuchando en loopback, como lo
/// monta IaHost.Registrar: RevitRequestBridge + ExternalEvent, con clave.
/// </summary>
internal sealed class ServidorMcpPrueba : IDisposable
{
    public const string Clave = "clave-de-prueba";

    /// <summary>
    /// The Application comes from the Revit substitute.
    /// </summary>
    public readonly Application App = new Application();
    public readonly Document Doc;
    public readonly UIApplication UiApp;
    public readonly McpServer Servidor;
    readonly HttpClient _http = new HttpClient();
    int _ultimoId;

    public ServidorMcpPrueba()
    {
        Doc = App.NewProjectDocument("");
        UiApp = new UIApplication(App);
        var puente = new RevitRequestBridge();
        // The bridge needs its ExternalEvent before the server starts, so tool calls reach the API
        // thread.
        puente.SetEvent(ExternalEvent.Create(puente));
        Servidor = new McpServer(puente) { Clave = Clave };
        // A free port keeps successive tests from clashing.
        Servidor.Start(Puente.TorreDexPrueba.PuertoLibre());
    }

    /// <summary>Cambia el modelo dentro de una transacción, como haría un comando.</summary>
    public T Modelar<T>(Func<Document, T> cambios) => Modelar(Doc, cambios);

    public static T Modelar<T>(Document doc, Func<Document, T> cambios)
    {
        using var t = new Transaction(doc, "Prueba");
        // Commit only runs if cambios returns.
        t.Start();
        var r = cambios(doc);
        t.Commit();
        return r;
    }

    public Level Nivel(string nombre) => new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().Single(l => l.Name == nombre);

    /// <summary>Un muro recto del tipo de la plantilla, con coordenadas y altura en metros.</summary>
    public Wall Muro(Level nivel, double x0, double y0, double x1, double y1, double alto = 3)
    {
        // Tests rely on the template's first wall type being "Genérico - 200 mm".
        var tipo = new FilteredElementCollector(Doc).OfClass(typeof(WallType)).First().Id;
        // Metres are converted to feet. The wall has a base offset of 0 and is neither flipped nor
        // structural.
        return Wall.Create(Doc, Line.CreateBound(new XYZ(x0 / 0.3048, y0 / 0.3048, 0), new XYZ(x1 / 0.3048, y1 / 0.3048, 0)),
            tipo, nivel.Id, alto / 0.3048, 0, false, false);
    }

    /// <summary>Una petición HTTP cruda a /mcp; por defecto POST con la clave.</summary>
    public HttpResponseMessage Enviar(string cuerpo, HttpMethod metodo = null, string clave = Clave, Action<HttpRequestMessage> ajustar = null)
    {
        var req = new HttpRequestMessage(metodo ?? HttpMethod.Post, Servidor.Url);
        if (cuerpo != null) req.Content = new StringContent(cuerpo, Encoding.UTF8, "application/json");
        // With clave null no Authorization header is sent, which is how the 401 case is tested.
        if (clave != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", clave);
        // ajustar runs last, so it can override method, body or headers.
        ajustar?.Invoke(req);
        return _http.Send(req);
    }

    /// <summary>Una llamada JSON-RPC; devuelve la respuesta entera (con result o error).</summary>
    public JObject Rpc(string metodo, JObject parametros = null)
    {
        // Each call gets a new, higher id so every response can be paired with its request.
        var pedido = new JObject { ["jsonrpc"] = "2.0", ["id"] = ++_ultimoId, ["method"] = metodo };
        if (parametros != null) pedido["params"] = parametros;
        using var r = Enviar(pedido.ToString());
        // JSON-RPC errors also arrive with HTTP 200.
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        return JObject.Parse(Cuerpo(r));
    }

    /// <summary>El cuerpo de una respuesta HTTP como texto.</summary>
    public static string Cuerpo(HttpResponseMessage r) => r.Content.ReadAsStringAsync().Result;

    /// <summary>tools/call tal cual: el result con su content e isError.</summary>
    public JObject LlamarCrudo(string herramienta, string argsJson = "{}") =>
        (JObject)Rpc("tools/call", new JObject { ["name"] = herramienta, ["arguments"] = JObject.Parse(argsJson) })["result"];

    /// <summary>tools/call de una herramienta que tiene que salir bien: su resultado ya como JSON.</summary>
    public JToken Llamar(string herramienta, string argsJson = "{}")
    {
        var r = LlamarCrudo(herramienta, argsJson);
        // A tool's JSON result travels as text in the first content item.
        string texto = (string)r["content"][0]["text"];
        Assert.False((bool)r["isError"], texto);
        return JToken.Parse(texto);
    }

    /// <summary>El texto de error de una herramienta que tiene que fallar.</summary>
    public string Error(string herramienta, string argsJson = "{}")
    {
        var r = LlamarCrudo(herramienta, argsJson);
        Assert.True((bool)r["isError"]);
        return (string)r["content"][0]["text"];
    }

    public void Dispose()
    {
        // The server is stopped before the client is disposed, freeing the port for the next test.
        Servidor.Stop();
        _http.Dispose();
    }
}
