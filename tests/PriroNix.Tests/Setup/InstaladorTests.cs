using System.IO.Compression;
using PriroNixSetup;

namespace PriroNix.Tests.Setup;

public class InstaladorTests
{
    [Fact]
    public void ElPaqueteTraeElComplementoParaRevit2025Y2026()
    {
        using var flujo = typeof(Motor).Assembly.GetManifestResourceStream("paquete.zip");
        Assert.NotNull(flujo);
        using var zip = new ZipArchive(flujo, ZipArchiveMode.Read);
        var rutas = zip.Entries.Select(e => e.FullName.Replace('\\', '/')).ToList();

        Assert.Contains("net8.0-windows/PriroNix.addin", rutas);
        Assert.Contains("net8.0-windows/PRIRONIX/PriroNix.dll", rutas);
        Assert.Contains("net8.0-windows/PRIRONIX/Newtonsoft.Json.dll", rutas);
        Assert.Contains("net8.0-windows/PRIRONIX/TorreDex.exe", rutas);
        Assert.DoesNotContain(rutas, r => r.Contains("RevitAPI"));
        Assert.All(rutas, r => Assert.StartsWith("net8.0-windows/", r));
    }

    [Fact]
    public void SinLosArchivosDeEseRevitLaInstalacionFalla()
    {
        var r = Assert.Single(Motor.Instalar(new[] { 2024 }, null));
        Assert.Equal((2024, Estado.Error), (r.Anio, r.Estado));
        Assert.Equal("El instalador no trae los archivos para Revit 2024.", r.Detalle);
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
        var carpetas = new[] { Carpeta(comun, 2025), Carpeta(comun, 2026), Carpeta(usuario, 2026) };
        try
        {
            foreach (var c in carpetas)
            {
                Directory.CreateDirectory(Path.Combine(c, "PRIRONIX"));
                File.WriteAllText(Path.Combine(c, "PRIRONIX", "PriroNix.dll"), "");
                File.WriteAllText(Path.Combine(c, "PriroNix.addin"), "");
            }

            var soloEquipo = Motor.Desinstalar(soloProgramData: true, null);
            Assert.Equal(new[] { 2025, 2026 }, soloEquipo.Select(r => r.Anio));
            Assert.All(soloEquipo, r => Assert.Equal(Estado.Ok, r.Estado));
            Assert.False(File.Exists(Path.Combine(carpetas[1], "PriroNix.addin")) || Directory.Exists(Path.Combine(carpetas[1], "PRIRONIX")));
            Assert.True(File.Exists(Path.Combine(carpetas[2], "PriroNix.addin")));

            var todo = Motor.Desinstalar(soloProgramData: false, null);
            Assert.Equal(2026, Assert.Single(todo).Anio);
            Assert.All(carpetas, c => Assert.Empty(Directory.GetFileSystemEntries(c)));
        }
        finally
        {
            if (!habiaAutodesk) try { Directory.Delete(autodeskComun, true); } catch { }
        }
    }
}
