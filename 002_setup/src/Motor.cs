using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using PriroNix;
using Microsoft.Win32;

namespace PriroNixSetup;

/// <summary>
/// El instalador. Desempaqueta los archivos del plugin al add-ins de Revit y desmonta la
/// instalación anterior antes de meter los nuevos.
///
/// Es importante que el desmontaje venga antes: si el .addin anterior se queda junto al
/// nuevo, Revit los carga los dos y los comandos salen duplicados en la cinta.
/// </summary>
internal static class Motor
{
    /// <summary>
    /// Registrar writes this key and QuitarRegistro removes it, always under the current user's
    /// hive.
    /// </summary>
    public const string ClaveDesinstalar =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\PRIRONIX";

    /// <summary>
    /// Desinstalar walks every year in this list. Instalar only touches the years it is given.
    /// </summary>
    public static readonly int[] Anios = { 2021, 2022, 2023, 2024, 2025, 2026, 2027 };

    public static readonly string CarpetaDatos = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIRONIX");

    public static string ExeInstalado => Path.Combine(CarpetaDatos, "PRIRONIX-Setup.exe");

    /// <summary>
    /// Comparing this path with ExeInstalado tells whether the installed copy of the setup is the
    /// one running.
    /// </summary>
    public static string ExeActual =>
        System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;

    // ── Destinos ──────────────────────────────────────────────────────────

    /// <summary>A qué build del plugin le toca a cada año de Revit.</summary>
    public static string Target(int anio) => anio switch
    {
        <= 2024 => "net48",
        <= 2026 => "net8.0-windows",
        _       => "net10.0-windows",
    };

    /// <summary>La carpeta de add-ins de ese año. Desde 2027 son de usuario.</summary>
    public static string Destino(int anio)
    {
        // Years from 2027 use the roaming AppData folder. Earlier years use ProgramData, which is
        // shared by all users.
        if (EsPorUsuario(anio))
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Autodesk", "Revit", "Addins", anio.ToString());

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "Revit", "Addins", anio.ToString());
    }

    /// <summary>Los dos sitios donde puede haber quedado una instalación nuestra.</summary>
    private static IEnumerable<string> TodosLosDestinos(int anio)
    {
        // Both folders are returned for every year, whatever Destino picks, so cleanup also
        // reaches an install left in the other location.
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Autodesk", "Revit", "Addins", anio.ToString());
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Autodesk", "Revit", "Addins", anio.ToString());
    }

    /// <summary>Si la carpeta de add-ins de ese año es de usuario.</summary>
    public static bool EsPorUsuario(int anio) => anio >= 2027;

    // ── Estado del equipo ─────────────────────────────────────────────────

    public static bool RevitInstalado(int anio)
    {
        // The default install path is checked first. Otherwise the 64-bit uninstall entries are
        // searched, and any registry error counts as not installed.
        if (File.Exists($@"C:\Program Files\Autodesk\Revit {anio}\Revit.exe")) return true;

        try
        {
            using var maquina = RegistryKey.OpenBaseKey(
                    RegistryHive.LocalMachine, RegistryView.Registry64);
            using var uninstall = maquina
                .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
            if (uninstall is null) return false;

            foreach (var nombre in uninstall.GetSubKeyNames())
            {
                using var clave = uninstall.OpenSubKey(nombre);
                var producto = clave?.GetValue("DisplayName") as string ?? "";
                var lugar = clave?.GetValue("InstallLocation") as string ?? "";
                // DisplayName must be exactly "Revit N" or "Autodesk Revit N", and Revit.exe must
                // exist at InstallLocation.
                if ((producto == "Revit " + anio || producto == "Autodesk Revit " + anio)
                    && lugar != "" && File.Exists(Path.Combine(lugar, "Revit.exe")))
                    return true;
            }
        }
        catch { }

        return false;
    }

    /// <summary>Si ya hay una instalación de este plugin. La fuente de verdad es el .addin,
    /// no el registro: si el usuario lo borró a mano, que el registro siga diciendo que está
    /// instalado solo confundiría.</summary>
    public static bool YaInstalado(int anio) =>
        TodosLosDestinos(anio).Any(d => File.Exists(Path.Combine(d, "PriroNix.addin")));

    /// <summary>Las versiones cuyos Revit están abiertos.</summary>
    public static List<int> RevitAbiertos(IEnumerable<int> anios)
    {
        var rutas = new List<string>();
        foreach (var p in System.Diagnostics.Process.GetProcessesByName("Revit"))
        {
            // When a Revit process's path can't be read, an empty path is recorded in its place.
            try { rutas.Add(p.MainModule!.FileName); }
            catch { rutas.Add(""); }
        }

        // An empty path matches every year, so an unreadable Revit process marks all requested
        // years as open.
        return anios.Where(a => rutas.Any(r => r == "" || r.IndexOf("Revit " + a,
            StringComparison.OrdinalIgnoreCase) >= 0)).ToList();
    }

    // ── Instalar ──────────────────────────────────────────────────────────

    public static List<Resultado> Instalar(IList<int> anios, Action<double, string>? progreso)
    {
        var resultados = new List<Resultado>();
        // All years share one open archive, which is disposed only after the last year is done.
        using var zip = AbrirPaquete();

        for (int i = 0; i < anios.Count; i++)
        {
            var anio = anios[i];
            // Progress is the fraction of years already finished. With three years it reports 0,
            // 0.33 and 0.67, then 1 at the end.
            progreso?.Invoke((double)i / anios.Count, "Instalando en Revit " + anio + "…");
            resultados.Add(InstalarEn(zip, anio));
        }

        progreso?.Invoke(1, "");
        return resultados;
    }

    /// <summary>
    /// Failures are caught and returned per year, so one failing year never stops the rest.
    /// </summary>
    private static Resultado InstalarEn(ZipArchive zip, int anio)
    {
        var r = new Resultado { Anio = anio };
        var carpetaBuild = Target(anio) + "/";   // "net48", "net8.0-windows"…
        var destino = Destino(anio);

        try
        {
            // Backslashes are normalised so the build folder matches with either separator.
            // Zero-length entries, such as folder entries, are skipped.
            var entradas = zip.Entries
                .Select(e => new { e, ruta = e.FullName.Replace('\\', '/') })
                .Where(x => x.ruta.StartsWith(carpetaBuild, StringComparison.OrdinalIgnoreCase)
                            && x.e.Length > 0)
                .ToList();

            // This check runs before anything is deleted, so a missing build leaves the previous
            // install in place.
            if (entradas.Count == 0)
                throw new InvalidDataException(
                    "El instalador no trae los archivos para Revit " + anio + ".");

            foreach (var anterior in TodosLosDestinos(anio))
            {
                var addin = Path.Combine(anterior, "PriroNix.addin");
                var carpeta = Path.Combine(anterior, "PRIRONIX");
                // Old installs are removed from both locations, not only from the current
                // destination.
                if (File.Exists(addin)) File.Delete(addin);
                if (Directory.Exists(carpeta)) Directory.Delete(carpeta, recursive: true);
            }

            Directory.CreateDirectory(Path.Combine(destino, "PRIRONIX"));

            // El .addin al final: si falla a mitad, Revit no encuentra el complemento y no
            // intenta cargar un plugin a medio escribir.
            foreach (var x in entradas.OrderBy(x => x.ruta.EndsWith(".addin", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
            {
                var relativa = x.ruta.Substring(carpetaBuild.Length).Replace('/', Path.DirectorySeparatorChar);
                var salida = Path.Combine(destino, relativa);
                Directory.CreateDirectory(Path.GetDirectoryName(salida)!);
                // Each file is unblocked right after extraction, including the .addin that is
                // written last.
                x.e.ExtractToFile(salida, overwrite: true);

                Desbloquear(salida);
            }

            r.Estado = Estado.Ok;
        }
        catch (UnauthorizedAccessException ex)
        {
            // UnauthorizedAccessException is not an IOException, so it must be caught here before
            // the locked-file filter and the general catch.
            r.Estado = Estado.SinPermiso;
            r.Detalle = ex.Message;
        }
        catch (IOException ex) when (EstaEnUso(ex))
        {
            r.Estado = Estado.Bloqueado;
            r.Detalle = ex.Message;
        }
        catch (Exception ex)
        {
            r.Estado = Estado.Error;
            r.Detalle = ex.Message;
        }

        return r;
    }

    // ── Desinstalar ───────────────────────────────────────────────────────

    public static List<Resultado> Desinstalar(bool soloProgramData, Action<double, string>? progreso)
    {
        var resultados = new List<Resultado>();
        for (int i = 0; i < Anios.Length; i++)
        {
            var anio = Anios[i];
            progreso?.Invoke((double)i / Anios.Length, "Quitando de Revit " + anio + "…");

            foreach (var destino in TodosLosDestinos(anio))
            {
                // A destination belongs to ProgramData if its path starts with that folder,
                // compared without regard to case.
                var enProgramData = destino.StartsWith(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    StringComparison.OrdinalIgnoreCase);
                // The elevated pass sets this, so it only handles the shared folders and leaves
                // the user folders alone.
                if (soloProgramData && !enProgramData) continue;

                var addin = Path.Combine(destino, "PriroNix.addin");
                var carpeta = Path.Combine(destino, "PRIRONIX");
                // A result is added only where something was found. If nothing is installed, the
                // list is empty.
                if (!File.Exists(addin) && !Directory.Exists(carpeta)) continue;

                var r = new Resultado { Anio = anio };
                try
                {
                    if (File.Exists(addin)) File.Delete(addin);
                    if (Directory.Exists(carpeta)) Directory.Delete(carpeta, recursive: true);
                    r.Estado = Estado.Ok;
                }
                catch (UnauthorizedAccessException ex)
                { r.Estado = Estado.SinPermiso; r.Detalle = ex.Message; }
                catch (IOException ex) when (EstaEnUso(ex))
                { r.Estado = Estado.Bloqueado; r.Detalle = ex.Message; }
                catch (Exception ex)
                { r.Estado = Estado.Error; r.Detalle = ex.Message; }

                resultados.Add(r);
            }
        }

        progreso?.Invoke(1, "");
        return resultados;
    }

    /// <summary>Borra los datos de usuario del plugin, salvo el setup que está corriendo.</summary>
    public static void BorrarDatos()
    {
        if (!Directory.Exists(CarpetaDatos)) return;

        // Items that fail to delete are skipped silently. The folder itself is not removed here.
        foreach (var carpeta in Directory.GetDirectories(CarpetaDatos))
            try { Directory.Delete(carpeta, true); } catch { }

        foreach (var archivo in Directory.GetFiles(CarpetaDatos))
        {
            // El setup sigue corriendo desde aquí: lo quita "BorrarseAlSalir", no él mismo.
            if (string.Equals(archivo, ExeActual, StringComparison.OrdinalIgnoreCase)) continue;
            try { File.Delete(archivo); } catch { }
        }
    }

    // ── UAC ───────────────────────────────────────────────────────────────

    /// <summary>Reabre el setup pidiéndole permisos y espera a que termine. Devuelve su código de salida.</summary>
    public static int Elevar(string argumentos)
    {
        try
        {
            var info = new System.Diagnostics.ProcessStartInfo(ExeActual, argumentos)
            {
                Verb = "runas",
                UseShellExecute = true,
            };
            // Any failure to start, including a cancelled UAC prompt, ends up as -1.
            using var p = System.Diagnostics.Process.Start(info)!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Canceló el aviso de UAC.
            return -1;
        }
    }

    // ── Programa instalado ────────────────────────────────────────────────

    /// <summary>
    /// Deja el setup en el equipo y lo da de alta en Instalar y quitar programas, como
    /// cualquier otro software de Windows.
    /// </summary>
    public static void Registrar(IEnumerable<int> anios)
    {
        Directory.CreateDirectory(CarpetaDatos);

        // A copy is made only when running from elsewhere, because copying the file onto itself
        // would fail.
        if (!string.Equals(ExeActual, ExeInstalado, StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(ExeActual, ExeInstalado, overwrite: true);
            Desbloquear(ExeInstalado);
        }

        // Por usuario siempre.
        using var clave = Registry.CurrentUser.CreateSubKey(ClaveDesinstalar);

        clave.SetValue("DisplayName", "PRIRONIX " + Producto.Edicion);
        clave.SetValue("DisplayVersion", Producto.Version);
        clave.SetValue("Publisher", "Compañía Ejemplo · Fabricante Ejemplo");
        clave.SetValue("DisplayIcon", ExeInstalado + ",0");
        clave.SetValue("UninstallString", '"' + ExeInstalado + "\" /uninstall");
        clave.SetValue("QuietUninstallString", '"' + ExeInstalado + "\" /uninstall /quiet");
        clave.SetValue("InstallLocation", CarpetaDatos);
        clave.SetValue("URLInfoAbout", "https://fabricante.example/prironix");
        clave.SetValue("Comments", "Biblioteca de familias de Fabricante Ejemplo para Revit "
            + string.Join(", ", anios));
        // Uses local time in the yyyyMMdd form.
        clave.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
        clave.SetValue("NoModify", 1, RegistryValueKind.DWord);
        clave.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        // Tamaño aproximado en KB: el del .exe por tres.
        clave.SetValue("EstimatedSize",
            (int)(new FileInfo(ExeInstalado).Length / 1024 * 3), RegistryValueKind.DWord);
    }

    public static void QuitarRegistro()
    {
        try { Registry.CurrentUser.DeleteSubKeyTree(ClaveDesinstalar, throwOnMissingSubKey: false); }
        catch { }
    }

    /// <summary>El setup no puede borrarse a sí mismo mientras corre: lanzamos una orden que
    /// espera unos segundos fuera de su proceso, y él se va antes de que lo toque.</summary>
    public static void BorrarseAlSalir()
    {
        // No hay nada que borrar: el setup no llegó a copiarse al equipo.
        if (!string.Equals(ExeActual, ExeInstalado, StringComparison.OrdinalIgnoreCase)) return;

        try
        {
            // The four pings take about three seconds, which gives the process time to exit. rmdir
            // only removes the folder if it is empty, and its error is hidden.
            var orden = "/c ping 127.0.0.1 -n 4 > nul & "
                      + "del /f /q \"" + ExeInstalado + "\" & "
                      + "rmdir \"" + CarpetaDatos + "\" 2> nul";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", orden)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            });
        }
        catch { }
    }

    // ── Privado ───────────────────────────────────────────────────────────

    /// <summary>
    /// ¿Está instalado el runtime de WebView2, a nivel de máquina o de usuario?
    /// </summary>
    public static bool HayWebView2()
    {
        // La GUID de WebView2 Runtime. Puede vivir a nivel de máquina o de usuario, y dentro
        // de él, en el campo pv de la versión instalada.
        const string guid = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        // Each key is tried on its own, so an error reading one does not stop the others.
        foreach (var (raiz, ruta) in new[]
        {
            (Registry.LocalMachine, $@"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{guid}"),
            (Registry.LocalMachine, $@"SOFTWARE\Microsoft\EdgeUpdate\Clients\{guid}"),
            (Registry.CurrentUser,  $@"Software\Microsoft\EdgeUpdate\Clients\{guid}"),
        })
        {
            try
            {
                using var clave = raiz.OpenSubKey(ruta);
                var version = clave?.GetValue("pv") as string;
                if (!string.IsNullOrEmpty(version) && version != "0.0.0.0") return true;
            }
            catch { }
        }

        return false;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool DeleteFile(string ruta);

    /// <summary>Quita el etiquetado de "de internet". Si se queda, Revit no carga el .dll de
    /// un add-in del que desconfía: el instalador pasa, Revit no pone la cinta, y no hay
    /// ningún aviso de por qué.</summary>
    private static void Desbloquear(string archivo)
        => DeleteFile(archivo + ":Zone.Identifier");

    private static ZipArchive AbrirPaquete()
    {
        // The resource name must be exactly "paquete.zip". The caller owns and disposes the
        // returned archive.
        var flujo = typeof(Motor).Assembly.GetManifestResourceStream("paquete.zip")
            ?? throw new InvalidDataException("Este instalador está incompleto (no trae el paquete del plugin).");
        return new ZipArchive(flujo, ZipArchiveMode.Read);
    }

    /// <summary>
    /// Only the low 16 bits of the HRESULT are compared, because that is where the Win32 error code
    /// sits.
    /// </summary>
    private static bool EstaEnUso(IOException ex)
    {
        // 32 = ERROR_SHARING_VIOLATION, 33 = ERROR_LOCK_VIOLATION.
        var hr = Marshal.GetHRForException(ex) & 0xFFFF;
        return hr == 32 || hr == 33;
    }
}
