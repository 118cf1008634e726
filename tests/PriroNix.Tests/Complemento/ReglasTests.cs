namespace PriroNix.Tests.Complemento;

/// <summary>Las reglas en que se apoyan los trabajos del panel: el JSON de sus mensajes y los nombres libres.</summary>
public class ReglasTests
{
    [Fact]
    public void JsonDeLosMensajesDelPanelIdaYVuelta()
    {
        string json = Json.Objeto(("tipo", "revit"), ("proyecto", "Casa «Ñandú» / 2"), ("info", new JsonCrudo("{\"niveles\":[{\"id\":311}]}")),
            ("id", 7.5), ("ok", true), ("nada", null), ("pid", 4321), ("url", "http://127.0.0.1:8770/mcp"));
        Assert.Equal("{\"tipo\":\"revit\",\"proyecto\":\"Casa «Ñandú» / 2\",\"info\":{\"niveles\":[{\"id\":311}]},\"id\":7.5,\"ok\":true," +
                     "\"nada\":null,\"pid\":4321,\"url\":\"http://127.0.0.1:8770/mcp\"}", json);
        Assert.Equal("{\"info\":null}", Json.Objeto(("info", new JsonCrudo(""))));

        var m = (Dictionary<string, object>)Json.Leer(json);
        Assert.Equal(311.0, ((Dictionary<string, object>)((List<object>)((Dictionary<string, object>)m["info"])["niveles"])[0])["id"]);
        Assert.Equal(("revit", "7.5", "4321", "", ""), (Json.Txt(m, "tipo"), Json.Txt(m, "id"), Json.Txt(m, "pid"), Json.Txt(m, "nada"), Json.Txt(m, "falta")));
        Assert.Equal((true, true, false), (Json.Bool(m, "ok"), Json.Bool(m, "falta", true), Json.Bool(m, "tipo")));
        Assert.Equal(m, Json.Leer(Json.Objeto(m.Select(kv => (kv.Key, kv.Value)).ToArray())));

        Assert.Equal(new List<object> { 1.0, "a", false, null }, Json.Leer("[1,\"a\",false,null]"));
        Assert.Equal("2024-05-01", Json.Leer("\"2024-05-01\""));
    }

    [Fact]
    public void RutasLibreNoPisaNingunArchivo()
    {
        var dir = Directory.CreateTempSubdirectory("prironix-libre-").FullName;
        try
        {
            string R(string nombre) => Path.Combine(dir, nombre);
            Assert.Equal(R("Casa.rvt"), Rutas.Libre(dir, "  Casa ", ".rvt"));
            File.WriteAllText(R("Casa.rvt"), "");
            Assert.Equal(R("Casa (2).rvt"), Rutas.Libre(dir, "Casa", ".rvt"));
            File.WriteAllText(R("Casa (2).rvt"), "");
            Assert.Equal(R("Casa (3).rvt"), Rutas.Libre(dir, "Casa", ".rvt"));
            Assert.Equal(R("Casa.rfa"), Rutas.Libre(dir, "Casa", ".rfa"));
            Assert.Equal(R("Planta_Baja.rvt"), Rutas.Libre(dir, "Planta/Baja", ".rvt"));
            Assert.Equal(R("Nuevo.rvt"), Rutas.Libre(dir, " ", ".rvt"));
        }
        finally { Directory.Delete(dir, true); }
    }
}
