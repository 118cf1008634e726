/*
 * Drives TorreDex against EndpointPrueba instead of a real host, checking how it relays stdin
 * lines with the key from mcp.json, flattens replies to single lines, reports connection and key
 * failures as JSON-RPC errors and maps --probar outcomes to exit codes.
 */
namespace PriroNix.Tests.Puente;

public class TorreDexTests
{
    [Fact]
    public void ReenviaCadaLineaConLaClaveYDevuelveUnaSolaLinea()
    {
        using var torre = new TorreDexPrueba();
        // Requests with an id get a reply broken over lines with \r\n and \n; notifications get
        // 202 with no body.
        using var revit = new EndpointPrueba(c => c.Contains("\"id\"")
            ? (200, "{\"jsonrpc\":\"2.0\",\r\n\"id\":7,\n\"result\":{}}")
            : (202, ""));
        torre.EscribirMcp(revit.Puerto, "secreta");

        // The blank line between the two messages is skipped, so only two requests reach the
        // endpoint.
        var (salida, lineas, _) = torre.Correr(
            "{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}\n\n" +
            "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n");

        Assert.Equal(0, salida);
        // The multi-line reply comes out as one line, and the notification adds none.
        Assert.Equal(new[] { "{\"jsonrpc\":\"2.0\",\"id\":7,\"result\":{}}" }, lineas);
        Assert.Equal(2, revit.Recibido.Count);
        Assert.All(revit.Recibido, r => Assert.Equal("Bearer secreta", r.Autorizacion));
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"ping\"}", revit.Recibido[0].Cuerpo);
    }

    [Fact]
    public void SusErroresLlevanElIdDeLaPeticion()
    {
        using var torre = new TorreDexPrueba();
        // Como la escribe Claude Code: el id de la petición al final, después de los de sus argumentos.
        const string peticion = "{\"method\":\"tools/call\",\"params\":{\"name\":\"get_element\",\"arguments\":{\"id\":5}},\"jsonrpc\":\"2.0\",\"id\":\"a-1\"}\n";
        const string notificacion = "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}\n";

        // Sin mcp.json: Revit no está abierto; a una notificación no se le contesta.
        var (_, sinConfig, _) = torre.Correr(peticion + notificacion);
        var error = Assert.Single(sinConfig);
        // The error reuses the request's string id "a-1", even though an earlier "id" appears
        // inside the arguments.
        Assert.StartsWith("{\"jsonrpc\":\"2.0\",\"id\":\"a-1\",\"error\":{\"code\":-32000,", error);
        Assert.Contains("Revit no está abierto", error);

        // 401: la clave cambió.
        using (var revit = new EndpointPrueba(_ => (401, "")))
        {
            // The endpoint answers 401 to everything, as when the key in mcp.json is stale.
            torre.EscribirMcp(revit.Puerto, "vieja");
            var (_, lineas, _) = torre.Correr(peticion + notificacion);
            Assert.Contains("La clave de ECOS-IA cambió", Assert.Single(lineas));
        }

        // Nadie escucha en el puerto.
        torre.EscribirMcp(TorreDexPrueba.PuertoLibre(), "clave");
        var (_, sinRevit, _) = torre.Correr(peticion);
        Assert.Contains("No hay conexión con Revit", Assert.Single(sinRevit));
    }

    [Fact]
    public void ProbarCuentaLasHerramientasOInformaDelFallo()
    {
        using var torre = new TorreDexPrueba();
        // The space in "\"name\" : \"b\"" checks that both tools are still counted with other JSON
        // spacing.
        string respuesta = "{\"jsonrpc\":\"2.0\",\"id\":1,\"result\":{\"tools\":[{\"name\":\"a\"},{\"name\" : \"b\"}]}}";
        int codigo = 200;
        // The lambda reads codigo and respuesta when it is called, so changing them later changes
        // the replies.
        using var revit = new EndpointPrueba(_ => (codigo, respuesta));
        torre.EscribirMcp(revit.Puerto, "clave");

        var (salida, lineas, _) = torre.Correr("", "--probar");
        Assert.Equal(0, salida);
        Assert.Equal("OK · 2 herramientas de Revit disponibles.", Assert.Single(lineas));
        Assert.Contains("\"method\":\"tools/list\"", revit.Recibido[0].Cuerpo);

        respuesta = "{\"jsonrpc\":\"2.0\",\"id\":1,\"error\":{\"code\":-32601,\"message\":\"no\"}}";
        (salida, lineas, _) = torre.Correr("", "--probar");
        // An error reply gives exit code 1 and is printed unchanged.
        Assert.Equal(1, salida);
        Assert.Equal(respuesta, Assert.Single(lineas));

        codigo = 202;
        (salida, lineas, var error) = torre.Correr("", "--probar");
        // A 202 with no body gives exit code 2, nothing on stdout and a message on stderr.
        Assert.Equal(2, salida);
        Assert.Empty(lineas);
        Assert.Contains("Sin respuesta.", error);
    }
}
