using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TorreDex
{
    /// <summary>
    /// Puente stdio ↔ HTTP entre Codex (IA aislada) y el MCP de Revit.
    ///
    /// El Codex solo habla por STDIO: mete líneas JSON y
    /// espera líneas JSON de vuelta. Revit, en cambio, expone su superficie como un
    /// endpoint HTTP con clave — nada que Codex pueda enchufar tal cual.
    ///
    /// Este puente saca (en cada mensaje) la dirección del endpoint y la clave que
    /// quedaron en %LocalAppData%\PRIRONIX\ia\mcp.json, y reenvía línea a línea:
    /// lo que Codex escribe por stdout se postea al MCP de Revit, y la respuesta sale por
    /// stdout.
    ///
    /// Con --probar se salta stdio y postea un tools/list, para comprobar el enlace sin Codex.
    /// </summary>
    internal static class Programa
    {
        /// <summary>
        /// Without a BOM, so the first line written to Codex does not start with a byte-order mark.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private static int Main(string[] args)
        {
            System.Net.ServicePointManager.Expect100Continue = false;   // proxies intermedios

            if (args.Length > 0 && args[0] == "--probar")
            {
                Console.OutputEncoding = Utf8;
                return Probar();
            }

            var stdin = new StreamReader(Console.OpenStandardInput(), Utf8);
            var stdout = new StreamWriter(Console.OpenStandardOutput(), Utf8)
            { AutoFlush = true, NewLine = "\n" };

            string linea;
            // The loop ends when Codex closes stdin.
            while ((linea = stdin.ReadLine()) != null)
            {
                if (string.IsNullOrWhiteSpace(linea)) continue;

                string respuesta = Reenviar(linea);
                // Null means there is nothing to answer: a notification, or a message without an
                // id.
                if (respuesta != null) stdout.WriteLine(respuesta);
            }
            return 0;
        }

        /// <summary>Postea una línea JSON-RPC al MCP de Revit y devuelve su cuerpo una sola línea.</summary>
        private static string Reenviar(string mensaje)
        {
            var id = IdDe(mensaje);   // se conserva tal cual llegó, por correlacionar el error

            string url, clave;

            try
            {
                // The config is read again for every message, so a new url or key after Revit
                // reopens is picked up without restarting the bridge.
                if (!LeerConfig(out url, out clave))
                {
                    // Messages without an id get no reply, even on failure.
                    return id == null ? null : Error(id,
                        "Revit no está abierto con MELVIVIO-BIM (o es anterior a Revit 2025). " +
                        "Abre Revit y vuelve a intentar.");
                }

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.Accept = "application/json, text/event-stream";
                req.Headers[HttpRequestHeader.Authorization] = "Bearer " + clave;
                req.Timeout = 180000;     // un comando largo de Revit no debe cortarse a los 100 s
                req.ReadWriteTimeout = 180000;
                req.Proxy = null;         // loopback nunca debe ir por el proxy del sistema

                byte[] cuerpo = Utf8.GetBytes(mensaje);
                // The length counts bytes, not chars: "ñ" is 2 bytes in UTF-8.
                req.ContentLength = cuerpo.Length;
                using (Stream s = req.GetRequestStream()) s.Write(cuerpo, 0, cuerpo.Length);

                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var lector = new StreamReader(resp.GetResponseStream(), Utf8))
                {
                    string texto = lector.ReadToEnd();
                    bool notificacion = resp.StatusCode == HttpStatusCode.Accepted;   // 202: sin respuesta
                    // JSON cannot hold raw line breaks inside strings, so removing CR and LF keeps
                    // the reply on one stdout line without changing its content.
                    return notificacion || string.IsNullOrWhiteSpace(texto)
                        ? null
                        : texto.Replace("\r", "").Replace("\n", "");
                }
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse http)
            {
                int codigo = (int)http.StatusCode;
                Aviso("Revit respondió " + codigo + ".");

                // Notificaciones no llevan id: nadie las espera, no hay nada que contestar.
                if (id == null) return null;

                return Error(id, codigo == 401
                    ? "La clave de ECOS-IA cambió (¿se reabrió Revit?). Vuelve a enviar el mensaje."
                    : "Revit respondió con el código " + codigo + ".");
            }
            catch (Exception ex)
            {
                Aviso("Sin conexión con Revit: " + ex.Message);
                return id == null ? null : Error(id,
                    "No hay conexión con Revit (MELVIVIO-BIM). ¿Está Revit abierto?");
            }
        }

        /// <summary>Smoke test: un tools/list directo, sin pasar por Codex.</summary>
        private static int Probar()
        {
            const string lista = "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\",\"params\":{}}";
            string respuesta = Reenviar(lista);
            if (respuesta == null)
            {
                Console.Error.WriteLine("Sin respuesta.");
                return 2;
            }
            int herramientas = Regex.Matches(respuesta, "\"name\"\\s*:\\s*\"").Count;   // el nombre de cada herramienta, no las propiedades "name" de sus esquemas
            Console.WriteLine(respuesta.Contains("\"error\"")
                ? respuesta
                : "OK · " + herramientas + " herramientas de Revit disponibles.");
            // Exit codes: 0 for tools listed, 1 for an error reply, 2 for no reply.
            return respuesta.Contains("\"error\"") ? 1 : 0;
        }

        private static bool LeerConfig(out string url, out string clave)
        {
            url = clave = null;
            string mcp = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PRIRONIX", "ia", "mcp.json");
            if (!File.Exists(mcp)) return false;

            string texto = File.ReadAllText(mcp, Utf8);
            url = Campo(texto, "url");
            clave = Campo(texto, "clave");
            return !string.IsNullOrEmpty(clave) && url != null &&
                url.StartsWith("http://127.0.0.1:", StringComparison.Ordinal);
        }

        private static string Campo(string json, string nombre)
        {
            // Only string values match; a number or null in the file gives null.
            var m = Regex.Match(json, "\"" + nombre + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>id del mensaje entrante, como token JSON listo para reutilizar en la respuesta.</summary>
        private static string IdDe(string json)
        {
            try
            {
                // El id de la petición misma, no el primer "id" que aparezca (los argumentos también los llevan).
                using var doc = System.Text.Json.JsonDocument.Parse(json);
                // GetRawText keeps the id's JSON type: 7 stays 7, "7" keeps its quotes. Error
                // inserts it as it is. Unparseable input gives null, so there is no reply.
                return doc.RootElement.TryGetProperty("id", out var id) ? id.GetRawText() : null;
            }
            catch { return null; }
        }

        private static string Error(string id, string mensaje)
        {
            // -32000 lies in the JSON-RPC range reserved for server errors.
            var sb = new StringBuilder("{\"jsonrpc\":\"2.0\",\"id\":").Append(id)
                .Append(",\"error\":{\"code\":-32000,\"message\":\"");
            foreach (char c in mensaje)
            {
                // Quotes and backslashes are escaped so the message stays a JSON string.
                if (c == '"' || c == '\\') sb.Append('\\');
                sb.Append(c);
            }
            return sb.Append("\"}}").ToString();
        }

        private static void Aviso(string m)
        {
            // A failed write to stderr is ignored, so logging never stops the relay.
            try { Console.Error.WriteLine("[ECOS-IA puente] " + m); } catch { }
        }
    }
}
