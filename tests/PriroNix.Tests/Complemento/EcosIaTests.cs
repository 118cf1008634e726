/*
 * Drives a single ControlIa session through the panel's «ia-*» messages and checks both the
 * replies that the ComplementoPrueba harness collects and what the running MCP server does. The
 * steps share static state: IaHost is registered once and shut down in the finally block, and
 * ControlIa.Captura is swapped between handlers. The order of the steps matters, since each one
 * leaves switches, files or queued capture ids for the next. Tools are called over HTTP as
 * JSON-RPC tools/call requests, using the url and key from the file that IaHost writes.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Text;
using Autodesk.Revit.UI;
using PriroNix.Ia;

namespace PriroNix.Tests.Complemento;

/// <summary>ControlIa.Atender con un publicador: los mensajes «ia-*» del panel de ECOS-IA.</summary>
[Collection("Revit")]
public class EcosIaTests
{
    [Fact]
    public async Task EstadoInterruptoresAprobacionEnvioFotoYClave()
    {
        using var s = new ComplementoPrueba();
        // Each panel message is parsed from JSON text and handed to ControlIa with s.Publicar as
        // the publisher, so every reply lands where s.Esperar looks for it.
        void Atender(string json) => ControlIa.Atender(ComplementoPrueba.Mensaje(json), s.Publicar);

        // Sin el servidor MCP (Revit anterior a 2025) no se envía nada al motor.
        Atender("{\"tipo\":\"ia-enviar\",\"motor\":\"claude\",\"texto\":\"Hola\"}");
        // This must stay before IaHost.Registrar, because it is the only check of the path where
        // no MCP server is running.
        Assert.Equal("revit", s.Esperar("ia-fin")["codigo"]);

        // Registrar writes the MCP file read below; try/finally makes Apagar run even if an
        // assertion fails.
        IaHost.Registrar();
        try
        {
            var mcp = ComplementoPrueba.Mensaje(File.ReadAllText(IaHost.ArchivoMcp));
            using var http = new HttpClient();
            string Herramienta(string nombre, string argumentos)
            {
                // The arguments are pasted into the body as raw JSON text, so callers must pass a
                // valid JSON object.
                var pedido = new HttpRequestMessage(HttpMethod.Post, (string)mcp["url"])
                {
                    Content = new StringContent("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"" + nombre + "\",\"arguments\":" + argumentos + "}}", Encoding.UTF8, "application/json"),
                };
                pedido.Headers.Authorization = new AuthenticationHeaderValue("Bearer", (string)mcp["clave"]);
                // Send is synchronous and Result blocks, so a call that is waiting for approval
                // holds its thread; that is why the confirm case runs it inside Task.Run.
                return http.Send(pedido).Content.ReadAsStringAsync().Result;
            }
            string Archivo(string nombre) => File.ReadAllText(Path.Combine(IaHost.Carpeta, nombre));

            // Los interruptores quedan en sus archivos y el servidor los aplica.
            Atender("{\"tipo\":\"ia-escritura\",\"activo\":false}");
            var estado = s.Esperar("ia-estado");
            // The switch is saved as the word «no» in escritura.txt, and the server then refuses
            // write tools such as create_level.
            Assert.Equal((true, false, "no"), ((bool)estado["disponible"], (bool)estado["escritura"], Archivo("escritura.txt")));
            Assert.Contains("DESHABILITADA", Herramienta("create_level", "{\"name\":\"Azotea\",\"elevation\":9}"));

            Atender("{\"tipo\":\"ia-escritura\",\"activo\":true}");
            Assert.True((bool)s.Esperar("ia-estado")["escritura"]);
            Atender("{\"tipo\":\"ia-confirmar-cambios\",\"activo\":true}");
            Assert.Equal((true, "si"), ((bool)s.Esperar("ia-estado")["confirmar"], Archivo("confirmar.txt")));

            // Con «confirmar», la herramienta espera a que el usuario apruebe en el panel.
            var llamada = Task.Run(() => Herramienta("create_level", "{\"name\":\"Azotea\",\"elevation\":9}"));
            // The tool call stays blocked until the panel answers ia-aprobar with this same id,
            // which is why it must not have completed yet.
            var pedido = s.Esperar("ia-confirmar");
            Assert.Equal("create_level", pedido["herramienta"]);
            Assert.False(llamada.IsCompleted);
            Atender("{\"tipo\":\"ia-aprobar\",\"id\":\"" + pedido["id"] + "\",\"ok\":true}");
            Assert.Contains("Azotea", await llamada);
            Assert.Contains(s.De<Autodesk.Revit.DB.Level>(), l => l.Name == "Azotea");
            // Confirmation is turned off again so that later tool use is not left waiting, and the
            // ia-estado reply is awaited before the next step.
            Atender("{\"tipo\":\"ia-confirmar-cambios\",\"activo\":false}");
            s.Esperar("ia-estado");

            // Con el servidor, pero sin ningún motor instalado: el panel ofrece instalarlo.
            Atender("{\"tipo\":\"ia-enviar\",\"motor\":\"gemini\",\"texto\":\"Hola\"}");
            var fin = s.Esperar("ia-fin");
            Assert.Equal(("instalar", "Gemini CLI no está instalado en esta PC."), (fin["codigo"], fin["mensaje"]));
            Atender("{\"tipo\":\"ia-enviar\",\"motor\":\"codex\",\"texto\":\"Hola\"}");   // cada pedido tiene su respuesta
            Assert.Equal("Codex no está instalado en esta PC.", s.Esperar("ia-fin", 5)["mensaje"]);

            // La foto de la vista: la planta activa y una vista 3D.
            ControlIa.Captura = null;
            Atender("{\"tipo\":\"ia-captura-vista\",\"id\":\"c0\"}");
            Assert.False((bool)s.Esperar("ia-captura")["ok"]);
            var captura = new CapturaVista(s.Publicar);
            captura.Evento = ExternalEvent.Create(captura);
            ControlIa.Captura = captura;
            Atender("{\"tipo\":\"ia-captura-vista\",\"id\":\"c1\"}");
            var foto = s.Esperar("ia-captura");
            Assert.Equal(("c1", true), (foto["id"], (bool)foto["ok"]));
            var imagenes = ((List<object>)foto["imagenes"]).Cast<Dictionary<string, object>>().ToList();
            Assert.Equal(new[] { "Nivel 1 2d", "Vista 3D 1 3d" }, imagenes.Select(i => i["vista"] + " " + i["tipo"]));
            var png = Convert.FromBase64String((string)imagenes[1]["png"]);
            // In the PNG format, byte 0 of the signature is 0x89 and the big-endian int at offset
            // 16 is the IHDR width, so the 3D image is 1200 pixels wide.
            Assert.Equal((0x89, 1200), (png[0], BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16))));

            // Dos fotos con el evento aún pendiente: un solo Execute contesta las dos.
            ControlIa.Captura = captura = new CapturaVista(s.Publicar) { Evento = EventoPendiente.Crear() };
            Atender("{\"tipo\":\"ia-captura-vista\",\"id\":\"c2\"}");
            Atender("{\"tipo\":\"ia-captura-vista\",\"id\":\"c3\"}");
            // Execute is called by hand with the harness application, and that one call has to
            // answer both queued ids, c2 and then c3.
            captura.Execute(s.UiApp);
            Assert.Equal(("c2", "c3"), (s.Esperar("ia-captura", 1)["id"], s.Esperar("ia-captura", 1)["id"]));
            // Revit rechaza la orden: se contesta que no y el id no queda para la foto siguiente.
            ControlIa.Captura = captura = new CapturaVista(s.Publicar);
            captura.Evento = ExternalEvent.Create(captura);
            // Once disposed, the stub's Raise returns Denied; the capture must answer c4 with ok
            // false and drop it, which the reply to c5 below confirms.
            captura.Evento.Dispose();
            Atender("{\"tipo\":\"ia-captura-vista\",\"id\":\"c4\"}");
            var rechazo = s.Esperar("ia-captura");
            Assert.Equal(("c4", false), (rechazo["id"], (bool)rechazo["ok"]));
            captura.Evento = ExternalEvent.Create(captura);
            Atender("{\"tipo\":\"ia-captura-vista\",\"id\":\"c5\"}");
            foto = s.Esperar("ia-captura");
            Assert.Equal(("c5", true), (foto["id"], (bool)foto["ok"]));

            // La clave de Gemini se guarda aparte; vacía, se pide.
            Atender("{\"tipo\":\"ia-gemini-clave\",\"clave\":\"  AIza-prueba  \"}");
            Assert.True((bool)s.Esperar("ia-gemini-clave")["ok"]);
            Assert.Equal("AIza-prueba", Archivo("gemini-clave.txt"));
            Atender("{\"tipo\":\"ia-gemini-clave\",\"clave\":\"\"}");
            Assert.Equal("Escribe la clave de Google AI Studio.", s.Esperar("ia-gemini-clave")["mensaje"]);
        }
        finally
        {
            IaHost.Apagar();
        }
        // Apagar deletes the MCP file, so its absence shows that shutdown ran.
        Assert.False(File.Exists(IaHost.ArchivoMcp));
    }
}
