/*
 * Hosts a local MCP server inside the Revit process and verifies Authenticode signatures of
 * executables. IaHost.Registrar wires a RevitRequestBridge to a Revit ExternalEvent, starts
 * McpServer on the first free port from 8770 to 8789, and writes the URL, a fresh random key and
 * the process id to mcp.json. Two flag files, escritura.txt and confirmar.txt, persist the write
 * and confirmation settings, and the server reads them through WriteEnabled and the
 * AprobarEscritura callback. Apagar stops the server and deletes mcp.json only when this process
 * wrote it. Firma checks a file with WinVerifyTrust and caches the verdict per path, modification
 * time and expected signer.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PriroNix.Ia.Mcp;
using Autodesk.Revit.UI;

namespace PriroNix.Ia;

internal sealed class Motor { public string Id, Nombre, Paquete; public ClaseMotor Clase; }
internal sealed class Lanzador { public string Exe; public string Previos = ""; }

internal static class IaHost
{
    /// <summary>
    /// Every read of this property calls Directory.CreateDirectory, so callers can write into the
    /// folder without checking that it exists.
    /// </summary>
    public static string  Carpeta      => Asegurar(Path.Combine(Rutas.Base, "ia"));
    public static string  ArchivoMcp   => Path.Combine(Carpeta, "mcp.json");
    public static string  Puente       => Path.Combine(Rutas.Plugin, "TorreDex.exe");
    /// <summary>
    /// With no server yet, or one that failed to start, these report false, 0 and an empty string.
    /// </summary>
    public static bool    Disponible   => _servidor != null && _servidor.IsRunning;
    public static int     Herramientas => _servidor != null ? _servidor.CantidadHerramientas : 0;
    public static string  Url          => _servidor?.Url ?? "";

    private static string ArchivoEscritura => Path.Combine(Carpeta, "escritura.txt");
    public static bool Escritura
    {
        // Writing is on by default: only a file whose trimmed text is exactly "no" turns it off,
        // and a read error counts as on.
        get { try { return !File.Exists(ArchivoEscritura) || File.ReadAllText(ArchivoEscritura).Trim() != "no"; }
              catch { return true; } }
        set { try { File.WriteAllText(ArchivoEscritura, value ? "si" : "no"); } catch { }
              // The setter saves the flag and also applies it to a running server, so the change
              // takes effect without a restart.
              if (_servidor != null) _servidor.WriteEnabled = value; }
    }
    private static string ArchivoConfirmar => Path.Combine(Carpeta, "confirmar.txt");
    public static bool Confirmar
    {
        // Confirmation is off by default and turns on only for the exact text "si"; a read error
        // counts as off.
        get { try { return File.Exists(ArchivoConfirmar) && File.ReadAllText(ArchivoConfirmar).Trim() == "si"; }
              catch { return false; } }
        set { try { File.WriteAllText(ArchivoConfirmar, value ? "si" : "no"); } catch { } }
    }
    /// <summary>
    /// A case-insensitive substring test, so "Remove_Wall" and "deleteElements" both count as
    /// destructive, while null does not.
    /// </summary>
    public static bool EsDestructiva(string herramienta)
        => herramienta != null && (herramienta.IndexOf("delete", StringComparison.OrdinalIgnoreCase) >= 0
                                || herramienta.IndexOf("remove", StringComparison.OrdinalIgnoreCase) >= 0);

    private static PriroNix.Ia.Mcp.RevitRequestBridge _puenteRevit;
    private static Autodesk.Revit.UI.ExternalEvent _evento;
    private static PriroNix.Ia.Mcp.McpServer _servidor;

    public static void Registrar()
    {
        try
        {
            _puenteRevit = new PriroNix.Ia.Mcp.RevitRequestBridge();
            // The bridge has to exist before the ExternalEvent is created from it, and then gets
            // the event back, presumably so it can raise it and have Revit run requests on its API
            // thread.
            _evento = Autodesk.Revit.UI.ExternalEvent.Create(_puenteRevit);
            _puenteRevit.SetEvent(_evento);
            _servidor = new PriroNix.Ia.Mcp.McpServer(_puenteRevit, 8770);
            _servidor.Clave = ClaveNueva();
            _servidor.WriteEnabled = Escritura;
            // A write goes through without a prompt only when confirmation is off and the tool is
            // not destructive; otherwise ControlIa.PedirAprobacion decides, so destructive tools
            // are always asked about.
            _servidor.AprobarEscritura = (h, a) => (!Confirmar && !EsDestructiva(h)) || ControlIa.PedirAprobacion(h, a.ToString(Formatting.None));
            _servidor.Log += m => Log.Escribir("[ECOS-IA] " + m);

            // Tries ports 8770 to 8789 and stops at the first one where Start succeeds. A
            // SocketException moves on to the next port, while any other exception ends
            // registration through the outer catch.
            for (int p = 8770; p < 8790 && !_servidor.IsRunning; p++)
            {
                try { _servidor.Start(p); }
                catch (System.Net.Sockets.SocketException) { }
            }
            if (!_servidor.IsRunning) { Log.Escribir("[ECOS-IA] Sin puerto libre entre 8770 y 8789."); return; }

            // The key and URL are written to this file for clients to read; UTF8Encoding(false)
            // leaves out the byte-order mark.
            File.WriteAllText(ArchivoMcp, Json.Objeto(
                ("url", _servidor.Url),
                ("clave", _servidor.Clave),
                ("pid", Process.GetCurrentProcess().Id),
                ("revit", App.VersionRevit)), new UTF8Encoding(false));
            Log.Escribir($"[ECOS-IA] Servidor MCP listo en {_servidor.Url} · {_servidor.CantidadHerramientas} herramientas");
        }
        catch (Exception ex) { Log.Escribir("[ECOS-IA] No se pudo iniciar el servidor MCP: " + ex); }
    }

    public static void Apagar()
    {
        try { _servidor?.Stop(); } catch { }
        try
        {
            // Deletes the file only if it holds this process's id followed by a comma, so another
            // Revit instance's mcp.json stays in place.
            if (File.Exists(ArchivoMcp) && File.ReadAllText(ArchivoMcp).Contains("\"pid\":" + Process.GetCurrentProcess().Id + ","))
                File.Delete(ArchivoMcp);
        }
        catch { }
    }

    private static string ClaveNueva()
    {
        // 32 random bytes become 64 lowercase hex characters, because each byte gives two digits
        // with "x2".
        var b = new byte[32];
        using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
        var s = new StringBuilder(64);
        foreach (byte x in b) s.Append(x.ToString("x2"));
        return s.ToString();
    }
    private static string Asegurar(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}

internal static class Firma
{
    /// <summary>
    /// Expected certificate signer names, passed to De as the company argument.
    /// </summary>
    public const string OpenJs = "OpenJS Foundation";
    public const string OpenAI = "OpenAI";
    public const string Anthropic = "Anthropic, PBC";

    /// <summary>
    /// Keys ignore case, so differently cased spellings of one path share a cached verdict.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Guid AccionVerificar = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>True solo si el ejecutable esta firmado y el firmante (el CN del certificado) es la empresa.</summary>
    public static bool De(string ruta, string empresa)
    {
        try
        {
            if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return false;
            // The key includes the last-write time in ticks, so a replaced or rewritten file is
            // checked again instead of reusing an old verdict.
            string clave = ruta + "|" + File.GetLastWriteTimeUtc(ruta).Ticks + "|" + empresa;
            return Cache.GetOrAdd(clave, _ => Revisar(ruta, empresa));
        }
        catch { return false; }
    }

    private static bool Revisar(string ruta, string empresa)
    {
        // WinVerifyTrust returns 0 only on success, and any other code, including the -1 from
        // Verificar, counts as untrusted.
        bool confiable = Verificar(ruta) == 0;
        string firmante = "", nombre = "";
        try
        {
            var certificado = new X509Certificate2(X509Certificate.CreateFromSignedFile(ruta));
            firmante = certificado.Subject;
            // Compares only the certificate's simple name, ignoring case. If the certificate can't
            // be read, the name stays empty and the check fails.
            nombre = certificado.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch { }
        bool ok = confiable && string.Equals(nombre, empresa, StringComparison.OrdinalIgnoreCase);
        // The log line tells apart a bad or missing signature from a valid signature by a
        // different signer.
        if (!ok) Log.Escribir($"[ECOS-IA] Firma NO aceptada ({(confiable ? "firmante inesperado" : "firma inválida o ausente")}): {ruta} · {firmante}");
        return ok;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

    private static int Verificar(string ruta)
    {
        // cbStruct must hold the struct's marshaled size so the native API can check the layout.
        var info = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = ruta };
        IntPtr punteroInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
        try
        {
            Marshal.StructureToPtr(info, punteroInfo, false);
            var datos = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                dwUIChoice = 2, // WTD_UI_NONE: silencioso
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE: sin red de por medio
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = punteroInfo,
                dwStateAction = 0, // Verify, y nada queda abierto
                dwProvFlags = 0x1000, // solo cache, sin descargas por URL
            };
            return WinVerifyTrust(IntPtr.Zero, AccionVerificar, ref datos);
        }
        catch { return -1; }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string made by StructureToPtr,
            // and then FreeHGlobal releases the block itself.
            Marshal.DestroyStructure(punteroInfo, typeof(WinTrustFileInfo));
            Marshal.FreeHGlobal(punteroInfo);
        }
    }
}
