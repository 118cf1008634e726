using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PriroNix.Ia;

/// <summary>
/// Los motores detrás de ECOS-IA: Claude Code, Codex y Gemini CLI. Todo se instala solo para el
/// usuario, dentro de IaHost.Carpeta, y un motor solo se lanza si su ejecutable trae la firma de
/// su empresa:
///   claude\.local\bin\claude.exe   Claude Code, del instalador oficial de Anthropic (install.ps1)
///   node\node.exe                  Node.js oficial (nodejs.org), que corre las CLI de npm
///   codex\node_modules\@openai\codex, gemini\node_modules\@google\gemini-cli
/// Cada motor guarda su sesión en su carpeta (claude\.claude, codex\.codex, gemini\.gemini), no en
/// la del usuario.
/// </summary>
internal static class Motores
{
    internal const int DiasDeEspera = 7;   // de npm, solo versiones publicadas hace 7 días o más
    private const string DistNode = "https://nodejs.org/dist/latest-v22.x/";
    private const string InstaladorClaude = "https://claude.ai/install.ps1";

    private static readonly Motor[] Catalogo =
    {
        new Motor { Id = "claude", Nombre = "Claude Code", Clase = ClaseMotor.Claude },
        new Motor { Id = "codex",  Nombre = "Codex",       Clase = ClaseMotor.Codex,  Paquete = "@openai/codex" },
        new Motor { Id = "gemini", Nombre = "Gemini CLI",  Clase = ClaseMotor.Gemini, Paquete = "@google/gemini-cli" },
    };

    // Las direcciones de inicio de sesión de los motores (https y nada más).
    private static readonly string[] HostsDeInicio =
    {
        "claude.ai", "console.anthropic.com", "platform.claude.com",   // Claude Code
        "auth.openai.com",                                             // Codex
        "accounts.google.com",                                         // Gemini CLI
    };

    private static readonly HttpClient Http = CrearHttp();

    private static string CarpetaNode => Path.Combine(IaHost.Carpeta, "node");
    private static string CarpetaDe(Motor m) => Path.Combine(IaHost.Carpeta, m.Id);
    private static string ExeClaude => Path.Combine(IaHost.Carpeta, "claude", ".local", "bin", "claude.exe");
    private static string ConfigClaude => Path.Combine(IaHost.Carpeta, "claude", ".claude");
    // El codex.exe nativo que arranca el bin/codex.js de @openai/codex, del paquete de su plataforma (x64 o Arm).
    private static readonly string[] ExesCodex =
    {
        Path.Combine("codex-win32-x64", "vendor", "x86_64-pc-windows-msvc", "bin", "codex.exe"),
        Path.Combine("codex-win32-arm64", "vendor", "aarch64-pc-windows-msvc", "bin", "codex.exe"),
    };
    private static string CodexHome => Path.Combine(IaHost.Carpeta, "codex", ".codex");
    private static string GeminiHome => Path.Combine(IaHost.Carpeta, "gemini");   // Gemini CLI guarda en gemini\.gemini
    private static string ArchivoClaveGemini => Path.Combine(IaHost.Carpeta, "gemini-clave.txt");

    // ------------------------------------------------------------------ catálogo y búsqueda

    /// <summary>El motor de ese id ("claude", "codex", "gemini"), o null.</summary>
    public static Motor Por(string id)
        => Catalogo.FirstOrDefault(m => string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase));

    // Lo ya buscado (firmas incluidas) hasta la próxima instalación.
    private static readonly object Candado = new();
    /// <summary>
    /// A cached null is a real result (missing or unsigned). It is not checked again until
    /// OlvidarCache.
    /// </summary>
    private static readonly Dictionary<string, Lanzador> Lanzadores = new();
    private static string _node;
    /// <summary>
    /// This separate flag is needed because a null _node also means "searched, not usable".
    /// </summary>
    private static bool _nodeBuscado;

    /// <summary>El node.exe de ECOS-IA si lo firma la OpenJS Foundation; si no, null.</summary>
    public static string Node()
    {
        lock (Candado)
        {
            if (!_nodeBuscado)
            {
                var exe = Path.Combine(CarpetaNode, "node.exe");
                _node = Firma.De(exe, Firma.OpenJs) ? exe : null;
                _nodeBuscado = true;
            }
            return _node;
        }
    }

    /// <summary>
    /// Cómo lanzar el motor: claude.exe firmado por Anthropic, o Node.js con el script de la CLI
    /// de npm delante de los argumentos. null si falta o no trae la firma.
    /// </summary>
    public static Lanzador Buscar(Motor m)
    {
        lock (Candado)
        {
            if (!Lanzadores.TryGetValue(m.Id, out var l))
                Lanzadores[m.Id] = l = Localizar(m);
            return l;
        }
    }

    /// <summary>
    /// Call this after anything installs or replaces files, so signatures and paths are checked
    /// again.
    /// </summary>
    public static void OlvidarCache()
    {
        lock (Candado)
        {
            Lanzadores.Clear();
            _node = null;
            _nodeBuscado = false;
        }
    }

    private static Lanzador Localizar(Motor m)
    {
        if (m.Clase == ClaseMotor.Claude)
            return Firma.De(ExeClaude, Firma.Anthropic) ? new Lanzador { Exe = ExeClaude } : null;
        // Codex still runs through Node.js, but only if the native codex.exe of one platform
        // package carries OpenAI's signature.
        if (m.Clase == ClaseMotor.Codex && !ExesCodex.Any(exe => Firma.De(Path.Combine(CarpetaDe(m), "node_modules", "@openai", exe), Firma.OpenAI)))
            return null;
        // Node() takes Candado again while Buscar already holds it. This works because lock is
        // re-entrant on the same thread.
        var node = Node();
        var script = node == null ? null : Script(m);
        return script == null ? null : new Lanzador { Exe = node, Previos = Q(script) };
    }

    // El script de la CLI: el "bin" del package.json del paquete instalado.
    private static string Script(Motor m)
    {
        // Any read or parse failure counts as not installed.
        try
        {
            var dir = Path.Combine(CarpetaDe(m), "node_modules", m.Paquete);
            var paquete = Path.Combine(dir, "package.json");
            if (!File.Exists(paquete)) return null;
            var bin = JObject.Parse(File.ReadAllText(paquete))["bin"];
            // "bin" may be an object, where its first entry is used, or a single string. Any other
            // shape gives null.
            string relativo = bin is JObject varios ? (string)varios.Properties().FirstOrDefault()?.Value
                            : bin?.Type == JTokenType.String ? (string)bin : null;
            if (string.IsNullOrEmpty(relativo)) return null;
            // GetFullPath resolves ".." segments in the relative path before the existence check.
            var ruta = Path.GetFullPath(Path.Combine(dir, relativo));
            return File.Exists(ruta) ? ruta : null;
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------ estado para el panel

    /// <summary>El mensaje "ia-estado" completo: el servidor MCP, los interruptores, Node.js y cada motor.</summary>
    public static string EstadoJson()
    {
        var motores = new JArray();
        foreach (var m in Catalogo)
            motores.Add(new JObject
            {
                ["id"] = m.Id, ["nombre"] = m.Nombre,
                ["instalado"] = Buscar(m) != null, ["sesion"] = ArchivosDeSesion(m).Any(File.Exists),
            });
        return new JObject
        {
            ["tipo"] = "ia-estado",
            ["disponible"] = IaHost.Disponible, ["herramientas"] = IaHost.Herramientas, ["url"] = IaHost.Url,
            ["escritura"] = IaHost.Escritura, ["confirmar"] = IaHost.Confirmar,
            ["node"] = Node() != null,
            ["motores"] = motores,
        }.ToString(Formatting.None);
    }

    // ------------------------------------------------------------------ sesión

    /// <summary>
    /// Abre el inicio de sesión propio de la CLI como proceso hijo. La dirección que escribe se
    /// avisa con <paramref name="alUrl"/> y se abre en el navegador. null si el motor no está instalado.
    /// </summary>
    public static Process AbrirInicioSesion(Motor m, Action<string> alUrl)
    {
        var l = Buscar(m);
        if (l == null) return null;
        string args = m.Clase switch
        {
            ClaseMotor.Claude => Unir(l.Previos, "auth login"),
            ClaseMotor.Codex => Unir(l.Previos, "login"),
            // Gemini CLI no tiene orden de inicio de sesión: entra con Google al primer pedido.
            _ => Unir(l.Previos, "-p", Q("Responde solo: listo.")),
        };
        var psi = new ProcessStartInfo(l.Exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8,
            WorkingDirectory = IaHost.Carpeta,
        };
        Entorno(psi);
        // This sets the Google account login explicitly, even when Entorno found no stored
        // credentials.
        if (m.Clase == ClaseMotor.Gemini) psi.Environment["GOOGLE_GENAI_USE_GCA"] = "true";

        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Both stream handlers can run at the same time. Exchange lets only the first matching
        // login URL be reported and opened.
        int avisado = 0;
        DataReceivedEventHandler linea = (s, e) =>
        {
            if (e.Data == null) return;
            // The match stops at whitespace, quotes and angle brackets, so surrounding punctuation
            // in the CLI output is left out.
            foreach (Match u in Regex.Matches(e.Data, @"https://[^\s""'<>]+"))
            {
                if (!EsUrlDeInicio(u.Value) || Interlocked.Exchange(ref avisado, 1) == 1) continue;
                alUrl?.Invoke(u.Value);
                Rutas.Abrir(u.Value);
            }
        };
        p.OutputDataReceived += linea;
        p.ErrorDataReceived += linea;
        // The handlers are attached before Start. The async reads can only begin after Start.
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // The caller owns the returned process. Standard input stays redirected for it.
        return p;
    }

    /// <summary>Solo https y solo en los sitios de inicio de sesión de los motores.</summary>
    public static bool EsUrlDeInicio(string url)
        => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
           && HostsDeInicio.Contains(u.Host.ToLowerInvariant());

    /// <summary>Borra las credenciales que el motor guardó en su carpeta (en Gemini, también la clave).</summary>
    public static void CerrarSesion(Motor m)
    {
        foreach (var archivo in ArchivosDeSesion(m))
        {
            // File.Delete does not throw for a missing file, only for a missing folder. Both cases
            // count as already signed out.
            try { File.Delete(archivo); }
            catch (DirectoryNotFoundException) { }
            catch (Exception ex) { Log.Escribir("[ECOS-IA] Cerrar sesión de " + m.Nombre + ": " + ex.Message); }
        }
    }

    private static string[] ArchivosDeSesion(Motor m) => m.Clase switch
    {
        ClaseMotor.Claude => new[] { Path.Combine(ConfigClaude, ".credentials.json") },
        ClaseMotor.Codex => new[] { Path.Combine(CodexHome, "auth.json") },
        _ => new[] { ArchivoClaveGemini, Path.Combine(GeminiHome, ".gemini", "oauth_creds.json") },
    };

    /// <summary>Guarda la clave de Google AI Studio para Gemini, aparte. null, o el error.</summary>
    public static string GuardarClaveGemini(string clave)
    {
        clave = (clave ?? "").Trim();
        if (clave == "") return "Escribe la clave de Google AI Studio.";
        try
        {
            // It is written without a byte order mark, so the file holds exactly the key text.
            File.WriteAllText(ArchivoClaveGemini, clave, new UTF8Encoding(false));
            return null;
        }
        catch (Exception ex) { return "No se pudo guardar la clave: " + ex.Message; }
    }

    private static string ClaveGemini()
    {
        try
        {
            // An empty or whitespace-only file counts as no key.
            var clave = File.Exists(ArchivoClaveGemini) ? File.ReadAllText(ArchivoClaveGemini).Trim() : "";
            return clave == "" ? null : clave;
        }
        catch { return null; }
    }

    // ------------------------------------------------------------------ procesos

    /// <summary>
    /// El entorno de un motor: su carpeta de sesión dentro de ECOS-IA, Node.js primero en el PATH
    /// y, para Gemini, la clave guardada (o la cuenta de Google con la que ya entró).
    /// </summary>
    public static void Entorno(ProcessStartInfo psi)
    {
        var env = psi.Environment;
        // The session folders of every engine are created and set, whichever engine is being
        // started.
        env["CLAUDE_CONFIG_DIR"] = Asegurar(ConfigClaude);
        env["CODEX_HOME"] = Asegurar(CodexHome);
        env["GEMINI_CLI_HOME"] = Asegurar(GeminiHome);
        var node = Node();
        if (node != null)
            env["PATH"] = Path.GetDirectoryName(node) + Path.PathSeparator + (env.TryGetValue("PATH", out var path) ? path : "");
        var clave = ClaveGemini();
        // A stored key takes precedence. The Google account flag is only set when there is no key
        // and an OAuth credentials file exists.
        if (clave != null) env["GEMINI_API_KEY"] = clave;
        else if (File.Exists(Path.Combine(GeminiHome, ".gemini", "oauth_creds.json"))) env["GOOGLE_GENAI_USE_GCA"] = "true";
    }

    /// <summary>Termina el proceso y todo lo que abrió; sin nada que hacer con null o si ya terminó.</summary>
    public static void Matar(Process p)
    {
        if (p == null) return;
        // Kill on the whole tree also ends the node or CLI children. The catch covers the process
        // exiting between the check and the kill.
        try { if (!p.HasExited) p.Kill(entireProcessTree: true); }
        catch { /* ya terminó */ }
    }

    /// <summary>Prioridad por debajo de la normal, para que Revit no se trabe mientras el motor piensa.</summary>
    public static void Suave(Process p)
    {
        try { p.PriorityClass = ProcessPriorityClass.BelowNormal; }
        catch { /* ya terminó */ }
    }

    /// <summary>Une las partes de una línea de órdenes con espacios; se salta las null y vacías.</summary>
    public static string Unir(params string[] partes)
        => string.Join(" ", partes.Where(p => !string.IsNullOrEmpty(p)));

    /// <summary>Un argumento entre comillas, como lo separa Windows (CommandLineToArgvW).</summary>
    public static string Q(string s)
    {
        // Backslashes are counted and only written once the next character is known.
        var sb = new StringBuilder("\"");
        int barras = 0;
        foreach (char c in s ?? "")
        {
            if (c == '\\') { barras++; continue; }
            // Backslashes before a quote are doubled, plus one to escape the quote; before any
            // other character they stay as they are. For example, a\"b becomes a\\\"b.
            sb.Append('\\', c == '"' ? barras * 2 + 1 : barras);
            barras = 0;
            sb.Append(c);
        }
        // Trailing backslashes are doubled because the closing quote follows. For example, C:\dir\
        // becomes "C:\dir\\". null gives "".
        return sb.Append('\\', barras * 2).Append('"').ToString();
    }

    // ------------------------------------------------------------------ instalar

    /// <summary>
    /// Instala o actualiza el motor. El progreso llega como (texto, porcentaje), -1 si la línea
    /// no trae porcentaje. Devuelve null, o el error.
    /// </summary>
    public static async Task<string> Instalar(Motor m, Action<string, int> progreso)
    {
        try
        {
            string error = m.Clase == ClaseMotor.Claude
                ? await InstalarClaude(progreso).ConfigureAwait(false)
                : await InstalarNpm(m, progreso).ConfigureAwait(false);
            if (error != null) return error;
            // The install may have changed files, so the cache is cleared and Buscar re-checks the
            // signature before success is reported.
            OlvidarCache();
            if (Buscar(m) == null)
                return m.Clase == ClaseMotor.Claude
                    ? "Claude Code no quedó instalado, o su claude.exe no trae la firma de Anthropic."
                    : "npm terminó, pero " + m.Paquete + " no quedó en " + CarpetaDe(m) + ".";
            // 100 is reported only after the installed engine passed the signature check.
            progreso(m.Nombre + " listo.", 100);
            return null;
        }
        catch (Exception ex) { return "No se pudo instalar " + m.Nombre + ": " + ex.Message; }
    }

    // El instalador oficial de Anthropic, con PowerShell. Deja claude.exe en %USERPROFILE%\.local\bin,
    // así que aquí USERPROFILE es la carpeta de Claude dentro de ECOS-IA.
    private static async Task<string> InstalarClaude(Action<string, int> progreso)
    {
        string casa = Asegurar(Path.Combine(IaHost.Carpeta, "claude"));
        progreso("Descargando el instalador oficial de Anthropic (claude.ai/install.ps1)…", 5);
        var psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"[Console]::OutputEncoding = [Text.Encoding]::UTF8; irm "
            + InstaladorClaude + " | iex\"");
        // The installer places claude.exe under USERPROFILE, so redirecting it makes the result
        // land where ExeClaude looks. Entorno, run later by Correr, does not touch this variable.
        psi.Environment["USERPROFILE"] = casa;
        var (codigo, ultima) = await Correr(psi, progreso).ConfigureAwait(false);
        return codigo == 0 ? null : "El instalador de Claude Code terminó con el código " + codigo + (ultima != null ? ": " + ultima : ".");
    }

    // El paquete de npm en su carpeta, con el npm que trae Node.js y solo con versiones
    // publicadas hace DiasDeEspera días o más (--before).
    private static async Task<string> InstalarNpm(Motor m, Action<string, int> progreso)
    {
        // Node.js is installed on demand, then checked again for its signature before npm is used.
        if (Node() == null)
        {
            string error = await InstalarNode(progreso).ConfigureAwait(false);
            if (error != null) return error;
            OlvidarCache();
            if (Node() == null) return "Node.js quedó descargado, pero su node.exe no trae la firma de la OpenJS Foundation.";
        }
        string npm = Path.Combine(CarpetaNode, "node_modules", "npm", "bin", "npm-cli.js");
        // This is an ISO 8601 UTC time to the second. The first 10 characters are its date part.
        string antes = DateTime.UtcNow.AddDays(-DiasDeEspera).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        progreso("Instalando " + m.Paquete + " desde npm (versiones publicadas hasta el " + antes.Substring(0, 10) + ")…", 60);
        // npm runs as npm-cli.js under this node.exe. --prefix puts node_modules inside the engine
        // folder, where Script and Localizar look.
        var psi = new ProcessStartInfo(Node(), Unir(Q(npm), "install", Q(m.Paquete),
            "--prefix", Q(Asegurar(CarpetaDe(m))), "--before", Q(antes),
            "--registry https://registry.npmjs.org/", "--cache", Q(Path.Combine(IaHost.Carpeta, "npm-cache")),
            "--no-audit --no-fund --no-update-notifier"));
        var (codigo, ultima) = await Correr(psi, progreso).ConfigureAwait(false);
        return codigo == 0 ? null : "npm no pudo instalar " + m.Paquete + " (código " + codigo + ")" + (ultima != null ? ": " + ultima : ".");
    }

    // Node.js para Windows x64 de nodejs.org, comprobado con su SHASUMS256.txt antes de abrirlo.
    private static async Task<string> InstalarNode(Action<string, int> progreso)
    {
        progreso("Buscando Node.js en nodejs.org…", 2);
        string sumas = await Http.GetStringAsync(DistNode + "SHASUMS256.txt").ConfigureAwait(false);
        // Multiline makes ^ and $ match per line. Group 1 is the 64-digit hash and group 2 the
        // win-x64 zip name.
        var linea = Regex.Match(sumas, @"^([0-9a-fA-F]{64})\s+(node-v[0-9.]+-win-x64\.zip)\s*$", RegexOptions.Multiline);
        if (!linea.Success) return "nodejs.org no publica Node.js para Windows x64 en su SHASUMS256.txt.";
        string nombre = linea.Groups[2].Value;
        string zip = Path.Combine(IaHost.Carpeta, nombre);
        string temporal = Path.Combine(IaHost.Carpeta, "node-nuevo");
        try
        {
            // Download percent is mapped onto 2 to 52: 50 % becomes 27, 100 % becomes 52.
            await Descargar(DistNode + nombre, zip, pct => progreso("Descargando " + nombre + "… " + pct + " %", 2 + pct / 2)).ConfigureAwait(false);

            string hash;
            // ToHexString gives uppercase, so the comparison with the listed hash ignores case.
            using (var archivo = File.OpenRead(zip)) hash = Convert.ToHexString(SHA256.HashData(archivo));
            if (!hash.Equals(linea.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                return "El Node.js descargado no coincide con su SHA-256 de nodejs.org: no se instaló.";

            progreso("Descomprimiendo Node.js…", 55);
            // Extraction goes to a temporary folder first. The old node folder is only deleted
            // once extraction has succeeded.
            if (Directory.Exists(temporal)) Directory.Delete(temporal, true);
            ZipFile.ExtractToDirectory(zip, temporal);
            if (Directory.Exists(CarpetaNode)) Directory.Delete(CarpetaNode, true);
            // The zip holds one top-level folder named like the zip without its extension.
            // Directory.Move needs the destination absent, hence the delete above.
            Directory.Move(Path.Combine(temporal, Path.GetFileNameWithoutExtension(nombre)), CarpetaNode);
            return null;
        }
        finally
        {
            // This runs on success, hash mismatch or exception, so no zip or temporary folder is
            // left behind.
            try { File.Delete(zip); } catch { }
            try { if (Directory.Exists(temporal)) Directory.Delete(temporal, true); } catch { }
        }
    }

    private static async Task Descargar(string url, string destino, Action<int> alAvanzar)
    {
        using var respuesta = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        respuesta.EnsureSuccessStatusCode();
        // If the server sends no length, total stays 0 and progress stays at 0 %.
        long total = respuesta.Content.Headers.ContentLength ?? 0;
        using var origen = await respuesta.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var salida = File.Create(destino);
        var bloque = new byte[81920];
        long leidos = 0;
        int n, ultimo = -1;
        while ((n = await origen.ReadAsync(bloque).ConfigureAwait(false)) > 0)
        {
            await salida.WriteAsync(bloque.AsMemory(0, n)).ConfigureAwait(false);
            leidos += n;
            // The long multiplication avoids overflow on large files. For example, 40 MB read of
            // 80 MB gives 50.
            int pct = total > 0 ? (int)(leidos * 100 / total) : 0;
            // The callback fires only when the whole percent changes, so at most 101 times.
            if (pct != ultimo) alAvanzar(ultimo = pct);
        }
    }

    // Corre un instalador; cada línea de su salida pasa como progreso sin porcentaje.
    // Devuelve su código de salida y su última línea.
    private static async Task<(int codigo, string ultima)> Correr(ProcessStartInfo psi, Action<string, int> progreso)
    {
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // Both streams are read line by line, so the installer never blocks on a full pipe.
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = psi.StandardErrorEncoding = Encoding.UTF8;
        psi.WorkingDirectory = IaHost.Carpeta;
        // Entorno adds the Node.js folder to PATH, so npm's own child processes find node.exe.
        Entorno(psi);

        string ultima = null;
        using var p = new Process { StartInfo = psi };
        DataReceivedEventHandler linea = (s, e) =>
        {
            // Blank lines are skipped, so ultima keeps the last non-empty line from either stream.
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            ultima = e.Data.Trim();
            progreso(ultima, -1);
        };
        p.OutputDataReceived += linea;
        p.ErrorDataReceived += linea;
        p.Start();
        // The priority can only be set once the process is running.
        Suave(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        await p.WaitForExitAsync().ConfigureAwait(false);
        return (p.ExitCode, ultima);
    }

    private static HttpClient CrearHttp()
    {
        // One client, with a 10-minute limit, is shared by every download in this class.
        var h = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("PRIRONIX/" + Producto.Version);
        return h;
    }

    private static string Asegurar(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
