namespace PriroNix.Tests.Complemento;

/// <summary>Las reglas en que se apoyan los trabajos del panel: los nombres libres.</summary>
public class ReglasTests
{
    [Fact]
    public void RutasLibreNoPisaNingunArchivo()
    {
        var dir = Directory.CreateTempSubdirectory("prironix-libre-").FullName;
        try
        {
            string R(string nombre) => Path.Combine(dir, nombre);
            // The path separator in the name becomes "_", so the file stays in dir.
            Assert.Equal(R("Planta_Baja.rvt"), Rutas.Libre(dir, "Planta/Baja", ".rvt"));
            // A blank name falls back to "Nuevo".
            Assert.Equal(R("Nuevo.rvt"), Rutas.Libre(dir, " ", ".rvt"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
