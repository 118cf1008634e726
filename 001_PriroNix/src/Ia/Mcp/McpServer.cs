/*
 * Runs a local JSON-RPC 2.0 endpoint over hand-rolled HTTP/1.1 on the loopback interface and
 * passes tool calls into Revit through a RevitRequestBridge. Start opens a TcpListener and an
 * accept thread, which hands each connection, at most eight at once, to the thread pool.
 * HandleClient reads one request, checks Origin, Host and the bearer key, then sends the body to
 * DispatchBody and HandleRpc. Write tools must pass the WriteEnabled switch and then the optional
 * AprobarEscritura callback. Every response closes the connection, so each request needs its own
 * TCP connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia.Mcp
{
    /// <summary>
    /// Servidor MCP (Model Context Protocol) embebido en PRIRONIX.
    /// Habla JSON-RPC 2.0 sobre HTTP (transporte "Streamable HTTP"): una URL fija,
    /// cualquier cliente MCP (Claude Code, Codex, etc.) se conecta sin instalar nada.
    /// </summary>
    public sealed class McpServer
    {
        /// <summary>
        /// Reported to clients in serverInfo during initialize.
        /// </summary>
        public const string ServerName = "ECOS-IA · Revit (PRIRONIX)";
        public const string ServerVersion = "1.0.0";
        /// <summary>
        /// Echoed back in initialize only when the client sends no protocolVersion of its own.
        /// </summary>
        const string DefaultProtocol = "2025-06-18";

        readonly RevitRequestBridge _bridge;
        /// <summary>
        /// Built once in the constructor. The same list serves tools/list and the name lookup in
        /// tools/call.
        /// </summary>
        readonly List<McpTool> _tools;

        // ---- estado ----
        TcpListener _listener;
        Thread _acceptThread;
        volatile bool _running;
        /// <summary>
        /// A fresh value is made on every Start. WriteResponse sends it as Mcp-Session-Id on every
        /// reply, but requests never check it.
        /// </summary>
        string _sessionId;

        /// <summary>Guard de arranque y parada del servidor.</summary>
        readonly object _lifecycleLock = new object();
        /// <summary>Limita conexiones simultáneas (un modelo puede disparar varias en paralelo).</summary>
        readonly SemaphoreSlim _cupos = new SemaphoreSlim(8, 8);

        /// <summary>
        /// Reads Port on each call, so after Start(port) the URL shows the port that was actually
        /// bound.
        /// </summary>
        public string Url => "http://127.0.0.1:" + Port + "/mcp";
        public int Port { get; private set; }
        public bool IsRunning => _running;
        public int CantidadHerramientas => _tools.Count;

        /// <summary>Si es false, las herramientas que modifican el modelo se rechazan.</summary>
        bool _writeEnabled;
        public bool WriteEnabled
        {
            get => _writeEnabled;
            // Raises StateChanged only when the value really changes, so setting the same value
            // twice does not notify listeners.
            set
            {
                if (_writeEnabled == value) return;
                _writeEnabled = value;
                StateChanged?.Invoke();
            }
        }

        /// <summary>Pregunta al usuario si aprueba una escritura concreta (herramienta + argumentos).
        /// null = no se pregunta.</summary>
        public Func<string, JObject, bool> AprobarEscritura { get; set; }

        /// <summary>Clave de acceso: todas las peticiones deben llevar <c>Authorization: Bearer ...</c>.</summary>
        public string Clave { get; set; }

        public event Action<string> Log;
        public event Action StateChanged;

        /// <summary>
        /// Errors thrown by Log handlers are swallowed, so a faulty UI subscriber cannot break
        /// request handling or the accept loop.
        /// </summary>
        void Emit(string msg) { try { Log?.Invoke("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg); } catch { } }

        public McpServer(RevitRequestBridge bridge, int port = 8770)
        {
            _bridge = bridge ?? throw new ArgumentNullException(nameof(bridge));
            Port = port;
            // The port given here is only the initial value. Start(port) replaces it before
            // binding.
            _tools = RevitMcpTools.BuildAll();
        }

        // ----------------------------------------------------------------- arranque
        public void Start(int port)
        {
            lock (_lifecycleLock)
            {
                // A second Start while running does nothing, even if it passes a different port.
                if (_running) return;
                Port = port;
                // Binds to the loopback address only, so other machines cannot reach the socket.
                _listener = new TcpListener(IPAddress.Loopback, Port);
                _listener.Start();
                // _running is set before the thread starts so that AcceptLoop's while condition
                // holds on its first check.
                _running = true;
                _sessionId = Guid.NewGuid().ToString("N");
                // A background thread, so it does not keep the Revit process alive when it exits.
                _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "ECOS-IA-MCP-Accept" };
                _acceptThread.Start();
            }
            Emit("▶ Servidor iniciado en " + Url + "  ·  " + _tools.Count + " herramientas listas");
            // Raised outside the lock so that handlers which read IsRunning or Url do not run
            // while holding _lifecycleLock.
            StateChanged?.Invoke();
        }

        public void Stop()
        {
            lock (_lifecycleLock)
            {
                if (!_running) return;
                // Cleared before stopping the listener. The AcceptTcpClient call blocked in
                // AcceptLoop then throws, sees _running false, and leaves the loop instead of
                // retrying.
                _running = false;
                try { _listener?.Stop(); } catch { }
                _listener = null;
            }
            Emit("■ Servidor detenido.");
            StateChanged?.Invoke();
        }

        // ---------------------------------------------------------------- recepción
        void AcceptLoop()
        {
            while (_running)
            {
                TcpClient client;
                // Blocks until a client connects. When the listener is stopped the call throws,
                // and the catch decides whether to exit or keep accepting.
                try { client = _listener.AcceptTcpClient(); }
                catch { if (!_running) break; continue; }
                // Backpressure: como mucho N conexiones atendiéndose a la vez.
                // Si no cabe una más, se cierra sin leer.
                if (!_cupos.Wait(0)) { try { client.Close(); } catch { } continue; }
                // The slot taken by Wait(0) is released in finally, so it comes back even if
                // HandleClient throws.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { HandleClient(client); } finally { _cupos.Release(); }
                });
            }
        }

        void HandleClient(TcpClient client)
        {
            try
            {
                using (client)
                {
                    // Both timeouts are 20000 ms, so a client that stalls while sending or
                    // receiving cannot hold one of the eight slots indefinitely.
                    client.ReceiveTimeout = 20000;
                    client.SendTimeout = 20000;
                    var stream = client.GetStream();

                    // A malformed, oversized or empty request closes the connection without any
                    // HTTP reply.
                    if (!ReadRequest(stream, out var method, out var path, out var body, out var cab))
                        return;

                    // --- Endurecimiento ---
                    // Un navegador manda la cabecera Origin; el cliente MCP de escritorio, no. La rechazamos.
                    if (cab.ContainsKey("origin"))
                    {
                        Emit("⛔ Rechazada: petición desde un navegador (Origin).");
                        WriteResponse(stream, 403, "Forbidden", null, null);
                        return;
                    }
                    // El Host debe ser loopback (anti DNS-rebinding: si no, la página de un atacante leería el modelo).
                    cab.TryGetValue("host", out var host);
                    string hostOnly = (host ?? "").Split(':')[0].Trim().ToLowerInvariant();
                    if (hostOnly != "127.0.0.1" && hostOnly != "localhost")
                    {
                        WriteResponse(stream, 403, "Forbidden", null, null);
                        return;
                    }
                    // Clave obligatoria: sin ella, cualquier proceso local usaría Revit.
                    cab.TryGetValue("authorization", out var auth);
                    // An empty Clave rejects every request. The header must match "Bearer " plus
                    // the key exactly, including case and spacing.
                    if (string.IsNullOrEmpty(Clave) || !IgualesSeguro(auth ?? "", "Bearer " + Clave))
                    {
                        Emit("⛔ Rechazada: clave incorrecta.");
                        WriteResponse(stream, 401, "Unauthorized", null, null);
                        return;
                    }

                    // DELETE = el cliente cierra la sesión (no tenemos estado, basta responder OK).
                    if (method == "DELETE") { WriteResponse(stream, 200, "OK", null, null); return; }
                    // GET (SSE de servidor a cliente) no lo soportamos: respondemos 405
                    // para que el cliente use el camino normal POST y no se atasque.
                    if (method == "GET")
                    {
                        WriteResponse(stream, 405, "Method Not Allowed", "application/json",
                            "{\"jsonrpc\":\"2.0\",\"error\":{\"code\":-32000,\"message\":\"Use POST\"},\"id\":null}");
                        return;
                    }
                    if (method != "POST") { WriteResponse(stream, 405, "Method Not Allowed", null, null); return; }

                    // A null result means there is nothing to send back (only notifications, or an
                    // empty body), so the reply is 202 with no body.
                    var responseBody = DispatchBody(body);
                    if (responseBody == null)
                        WriteResponse(stream, 202, "Accepted", null, null); // solo notificaciones
                    else
                        WriteResponse(stream, 200, "OK", "application/json", responseBody);
                }
            }
            catch (Exception ex) { Emit("⚠ Error atendiendo petición: " + ex.Message); }
        }

        // --------------------------------------------------------------- JSON-RPC
        string DispatchBody(string body)
        {
            // An empty or whitespace body counts as a request with nothing to answer.
            if (string.IsNullOrWhiteSpace(body)) return null;

            JToken token;
            try { token = JToken.Parse(body); }
            catch { return JsonError(null, -32700, "JSON inválido"); }

            if (token is JArray batch)
            {
                var outArr = new JArray();
                // Array items that are not objects are skipped silently instead of producing an
                // error entry.
                foreach (var item in batch.OfType<JObject>())
                {
                    var r = HandleRpc(item);
                    if (r != null) outArr.Add(r);
                }
                // A batch made only of notifications yields no array, so the caller replies 202.
                return outArr.Count == 0 ? null : outArr.ToString(Formatting.None);
            }
            if (token is JObject obj)
            {
                var r = HandleRpc(obj);
                return r?.ToString(Formatting.None);
            }
            return JsonError(null, -32600, "Petición inválida");
        }

        JObject HandleRpc(JObject req)
        {
            var method = (string)req["method"];
            var id = req["id"];
            // Only the default case and the outer catch check this flag. Known methods such as
            // ping still answer when no id is given, using a null id.
            bool isNotification = id == null;

            try
            {
                switch (method)
                {
                    case "initialize":
                    {
                        var p = req["params"];
                        // Echoes the client's version as-is, so there is no negotiation against a
                        // list of supported versions.
                        string proto = (string)p?["protocolVersion"] ?? DefaultProtocol;
                        Emit("🔌 Cliente conectado (initialize).");
                        return Ok(id, new JObject
                        {
                            ["protocolVersion"] = proto,
                            ["capabilities"] = new JObject { ["tools"] = new JObject() },
                            ["serverInfo"] = new JObject { ["name"] = ServerName, ["version"] = ServerVersion },
                            ["instructions"] =
                                "Herramientas de Revit de PRIRONIX (ECOS-IA). Lee el modelo abierto y, " +
                                "si el usuario lo permite en ECOS-IA, lo modifica. Unidades en METROS " +
                                "salvo que se diga otra cosa. Usa list_open_documents y list_levels antes de modelar."
                        });
                    }
                    case "notifications/initialized":
                    case "notifications/cancelled":
                        return null; // notificaciones: sin respuesta
                    case "ping":
                        return Ok(id, new JObject());
                    case "tools/list":
                    {
                        var arr = new JArray();
                        foreach (var t in _tools)
                            arr.Add(new JObject { ["name"] = t.Name, ["description"] = t.Description, ["inputSchema"] = t.InputSchema });
                        return Ok(id, new JObject { ["tools"] = arr });
                    }
                    case "tools/call":
                    {
                        var p = req["params"] as JObject ?? new JObject();
                        string toolName = (string)p["name"];
                        var args = p["arguments"] as JObject ?? new JObject();
                        // The lookup is exact and case-sensitive. The first tool with that name
                        // wins.
                        var tool = _tools.FirstOrDefault(t => t.Name == toolName);
                        if (tool == null)
                            return JsonErrorObj(id, -32602, "Herramienta desconocida: " + toolName);

                        // Bloqueo: lectura siempre; escritura solo con el interruptor activo.
                        if (tool.IsWrite && !WriteEnabled)
                        {
                            Emit("🔒 BLOQUEADA (escritura deshabilitada) · " + toolName);
                            return Ok(id, new JObject
                            {
                                ["content"] = new JArray
                                {
                                    new JObject { ["type"] = "text", ["text"] =
                                        "La escritura está DESHABILITADA. Para que esta herramienta modifique el modelo, " +
                                        "el usuario debe activar «Permitir cambios en el modelo» en ECOS-IA (panel de PRIRONIX en Revit)." }
                                },
                                ["isError"] = true
                            });
                        }

                        // Confirmación: si el modelo va a cambiar, se pide el OK del usuario antes de tocar nada.
                        if (tool.IsWrite && AprobarEscritura != null && !AprobarEscritura(toolName, args))
                        {
                            Emit("✋ Rechazada por el usuario · " + toolName);
                            return Ok(id, new JObject
                            {
                                ["content"] = new JArray
                                {
                                    new JObject { ["type"] = "text", ["text"] =
                                        "El usuario NO aprobó este cambio (o no respondió a tiempo). No se tocó el modelo. Pregúntale qué prefiere." }
                                },
                                ["isError"] = true
                            });
                        }

                        Emit((tool.IsWrite ? "✏" : "🛠") + " tools/call · " + toolName);
                        try
                        {
                            // The tool runs through the bridge with the UIApplication it supplies,
                            // and the second argument 90000 is passed on to the bridge as given.
                            // Whatever object the tool returns is serialised to indented JSON and
                            // placed in a single text content item.
                            var result = _bridge.Run(app => tool.Run(app, args), 90000);
                            string json = JsonConvert.SerializeObject(result, Formatting.Indented);
                            return Ok(id, new JObject
                            {
                                ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = json } },
                                ["isError"] = false
                            });
                        }
                        catch (Exception ex)
                        {
                            Emit("   ✗ " + toolName + ": " + ex.Message);
                            return Ok(id, new JObject
                            {
                                ["content"] = new JArray { new JObject { ["type"] = "text", ["text"] = "Error: " + ex.Message } },
                                ["isError"] = true
                            });
                        }
                    }
                    default:
                        if (isNotification) return null;
                        return JsonErrorObj(id, -32601, "Método no soportado: " + method);
                }
            }
            catch (Exception ex)
            {
                if (isNotification) return null;
                return JsonErrorObj(id, -32603, "Error interno: " + ex.Message);
            }
        }

        /// <summary>
        /// A missing id is written as JSON null, because JSON-RPC responses must always carry an id
        /// member.
        /// </summary>
        static JObject Ok(JToken id, JObject result) =>
            new JObject { ["jsonrpc"] = "2.0", ["id"] = id ?? JValue.CreateNull(), ["result"] = result };
        static JObject JsonErrorObj(JToken id, int code, string message) =>
            new JObject { ["jsonrpc"] = "2.0", ["id"] = id ?? JValue.CreateNull(), ["error"] = new JObject { ["code"] = code, ["message"] = message } };
        static string JsonError(JToken id, int code, string message) => JsonErrorObj(id, code, message).ToString(Formatting.None);

        // --------------------------------------------------------------- HTTP/1.1
        const int MaxCabecera = 64 * 1024;
        /// <summary>
        /// Limits of 64 KiB for the header and 32 MiB for the body. Exceeding either makes
        /// ReadRequest return false.
        /// </summary>
        const int MaxCuerpo = 32 * 1024 * 1024;

        static bool ReadRequest(NetworkStream stream, out string method, out string path, out string body,
            out Dictionary<string, string> cab)
        {
            cab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            method = path = body = null;

            // Acumulamos la cabecera (hasta CRLFCRLF) con tope de tamaño.
            var head = new List<byte>(1024);
            int b;
            // Reads one byte at a time so that no body bytes are consumed past the blank line that
            // ends the header. The loop stops at the first CRLFCRLF or at end of stream.
            while ((b = stream.ReadByte()) != -1)
            {
                if (head.Count >= MaxCabecera) return false;
                head.Add((byte)b);
                int n = head.Count;
                if (n >= 4 && head[n - 4] == 13 && head[n - 3] == 10 && head[n - 2] == 13 && head[n - 1] == 10) break;
            }
            // If the stream ends before CRLFCRLF but some bytes arrived, parsing still goes ahead
            // with what was read.
            if (head.Count == 0) return false;

            var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            // Needs at least a method and a path. The HTTP version token is not checked.
            if (first.Length < 2) return false;
            method = first[0].ToUpperInvariant();
            path = first[1];

            int contentLength = 0;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines with no colon, or a colon in the first position, are ignored. A repeated
                // header name keeps its last value.
                if (colon <= 0) continue;
                string key = lines[i].Substring(0, colon).Trim();
                string val = lines[i].Substring(colon + 1).Trim();
                cab[key.ToLowerInvariant()] = val;
                if (key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    int.TryParse(val, out contentLength);
            }

            if (contentLength < 0 || contentLength > MaxCuerpo) return false;

            if (contentLength > 0)
            {
                var buf = new byte[contentLength];
                int read = 0;
                while (read < contentLength)
                {
                    int r = stream.Read(buf, read, contentLength - read);
                    // If the peer closes early, the loop stops, and only the bytes read so far are
                    // decoded as the body.
                    if (r <= 0) break;
                    read += r;
                }
                body = Encoding.UTF8.GetString(buf, 0, read);
            }
            else body = "";
            return true;
        }

        void WriteResponse(NetworkStream stream, int status, string statusText, string contentType, string body)
        {
            // The body is encoded first so that Content-Length counts UTF-8 bytes, not characters.
            // For example, "ó" is one char but two bytes.
            byte[] data = body != null ? Encoding.UTF8.GetBytes(body) : null;
            var sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append(' ').Append(statusText).Append("\r\n");
            // Each response closes the connection, which matches HandleClient handling exactly one
            // request per socket.
            sb.Append("Connection: close\r\n");
            if (_sessionId != null) sb.Append("Mcp-Session-Id: ").Append(_sessionId).Append("\r\n");
            if (data != null)
            {
                // Content-Type is written only when there is a body. All bodies sent here are
                // JSON, and charset is always utf-8.
                sb.Append("Content-Type: ").Append(contentType).Append("; charset=utf-8\r\n");
                sb.Append("Content-Length: ").Append(data.Length).Append("\r\n");
            }
            else sb.Append("Content-Length: 0\r\n");
            sb.Append("\r\n");

            var head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            if (data != null) stream.Write(data, 0, data.Length);
            stream.Flush();
        }

        /// <summary>Compara dos cadenas en tiempo constante (respecto al contenido).</summary>
        static bool IgualesSeguro(string a, string b)
        {
            // Starting from the XOR of the lengths means strings of different lengths never
            // compare equal. For example, lengths 9 and 10 give 3, which is not zero.
            int diff = a.Length ^ b.Length;
            // Every position up to the shorter length is checked without stopping early, so the
            // running time depends on the lengths and not on where the first mismatch is.
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }

    /// <summary>Una herramienta del servidor: nombre + esquema + implementación.</summary>
    public sealed class McpTool
    {
        public string Name;
        public string Description;
        public JObject InputSchema;
        /// <summary>
        /// Receives the UIApplication from RevitRequestBridge.Run and the call's arguments object,
        /// or an empty object when none were sent. Its return value is serialised to JSON for the
        /// reply.
        /// </summary>
        public Func<UIApplication, JObject, object> Run;
        /// <summary>
        /// Marks tools that change the model. These are refused while WriteEnabled is false and
        /// otherwise go through AprobarEscritura when it is set.
        /// </summary>
        public bool IsWrite;
    }
}
