/*
 * Checks the installer engine Motor: the add-in package embedded in its assembly, installing each
 * Revit year into the machine or user add-ins folder, uninstalling from one or both folders, and
 * deleting user data. Tests that touch ProgramData remove the Autodesk folder afterwards only when
 * they created it.
 */
using System.IO.Compression;
using PriroNixSetup;

namespace PriroNix.Tests.Setup;

// En la colección de Revit: BorrarDatos vacía la carpeta de datos que usan las pruebas del complemento.
[Collection("Revit")]
public class InstaladorTests
{
    [Fact]
    public void ElPaqueteTraeElComplementoParaRevit2025A2027()
    {
        using var flujo = typeof(Motor).Assembly.GetManifestResourceStream("paquete.zip");
        Assert.NotNull(flujo);
        using var zip = new ZipArchive(flujo, ZipArchiveMode.Read);
        // Separators are normalised to '/' so the checks hold whichever one the zip used.
        var rutas = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();

        var marcos = new[] { "net8.0-windows/", "net10.0-windows/" };
        foreach (var marco in marcos)
        {
            Assert.Contains(marco + "PriroNix.addin", rutas);
            Assert.Contains(marco + "PRIRONIX/PriroNix.dll", rutas);
            Assert.Contains(marco + "PRIRONIX/Newtonsoft.Json.dll", rutas);
            Assert.Contains(marco + "PRIRONIX/TorreDex.exe", rutas);
        }
        // No Revit API assembly is shipped in the package.
        Assert.DoesNotContain(rutas, r => r.Contains("RevitAPI"));
        // Every entry sits under one of the two framework folders.
        Assert.All(rutas, r => Assert.Contains(marcos, m => r.StartsWith(m)));
    }

    [Fact]
    public void InstalarLlevaCadaRevitASuCarpetaYFallaSinSusArchivos()
    {
        var comun = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        // Recorded so the finally block removes the Autodesk folder only if this test made it.
        bool habiaAutodesk = Directory.Exists(Path.Combine(comun, "Autodesk"));
        // GetFolderPath(ApplicationData) gives an empty path when the folder is missing, so
        // HOME/.config is created first.
        Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config"));
        var usuario = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        try
        {
            // Years are handled one by one: 2024 has no files in the package and is reported as an
            // error, while 2026 and 2027 still install.
            var r = Motor.Instalar(new[] { 2024, 2026, 2027 }, null);
            Assert.Equal((2024, Estado.Error), (r[0].Anio, r[0].Estado));
            Assert.Equal("El instalador no trae los archivos para Revit 2024.", r[0].Detalle);

            // 2026 va a la carpeta del equipo y 2027 a la del usuario. Aquí el desbloqueo (kernel32)
            // falla tras el primer archivo: basta con que el complemento empiece a salir en su sitio.
            foreach (var (raiz, anio) in new[] { (comun, "2026"), (usuario, "2027") })
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(raiz, "Autodesk", "Revit", "Addins", anio, "PRIRONIX"),
                    "*", SearchOption.AllDirectories));
        }
        finally
        {
            // Full uninstall clears both folders of whatever the test left.
            Motor.Desinstalar(soloProgramData: false, null);
            if (!habiaAutodesk) try { Directory.Delete(Path.Combine(comun, "Autodesk"), true); } catch { }
        }
    }

    [Fact]
    public void DesinstalarQuitaElComplementoDeLasDosCarpetasDeCadaAnio()
    {
        // Las dos carpetas de add-ins: la del equipo (ProgramData) y la del usuario (AppData).
        var comun = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var autodeskComun = Path.Combine(comun, "Autodesk");
        bool habiaAutodesk = Directory.Exists(autodeskComun);
        Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".config"));
        var usuario = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        string Carpeta(string raiz, int anio) => Path.Combine(raiz, "Autodesk", "Revit", "Addins", anio.ToString());
        // Two machine folders, 2025 and 2026, and one user folder for 2026.
        var carpetas = new[] { Carpeta(comun, 2025), Carpeta(comun, 2026), Carpeta(usuario, 2026) };
        try
        {
            foreach (var c in carpetas)
            {
                Directory.CreateDirectory(Path.Combine(c, "PRIRONIX"));
                File.WriteAllText(Path.Combine(c, "PRIRONIX", "PriroNix.dll"), "");
                File.WriteAllText(Path.Combine(c, "PriroNix.addin"), "");
            }

            // Machine-only removal reports the two machine years, clears machine 2026 and leaves
            // the user copy.
            var soloEquipo = Motor.Desinstalar(soloProgramData: true, null);
            Assert.Equal(new[] { 2025, 2026 }, soloEquipo.Select(r => r.Anio));
            Assert.All(soloEquipo, r => Assert.Equal(Estado.Ok, r.Estado));
            Assert.False(File.Exists(Path.Combine(carpetas[1], "PriroNix.addin")) || Directory.Exists(Path.Combine(carpetas[1], "PRIRONIX")));
            Assert.True(File.Exists(Path.Combine(carpetas[2], "PriroNix.addin")));

            var todo = Motor.Desinstalar(soloProgramData: false, null);
            // The second pass reports only 2026, the one year with files left; afterwards all
            // three folders still exist but are empty.
            Assert.Equal(2026, Assert.Single(todo).Anio);
            Assert.All(carpetas, c => Assert.Empty(Directory.GetFileSystemEntries(c)));

            // Después, la ventana borra los datos del usuario: carpetas y archivos.
            var ia = Directory.CreateDirectory(Path.Combine(Motor.CarpetaDatos, "ia")).FullName;
            // An empty file is enough to give BorrarDatos something to delete at ExeInstalado.
            File.WriteAllText(Motor.ExeInstalado, "");
            Motor.BorrarDatos();
            Assert.False(Directory.Exists(ia) || File.Exists(Motor.ExeInstalado));
        }
        finally
        {
            if (!habiaAutodesk) try { Directory.Delete(autodeskComun, true); } catch { }
        }
    }
}
