using Autodesk.Revit.DB;

namespace PriroNix.Tests.Complemento;

/// <summary>InfoTopografia: lo que la página sabe del proyecto abierto («info» del mensaje «revit»).</summary>
[Collection("Revit")]
public class ProyectoTests
{
    [Fact]
    public void NivelesTiposYCoordenadasDelProyecto()
    {
        using var s = new ComplementoPrueba();
        var azotea = s.Modelar(d =>
        {
            // Revit stores lengths in feet internally: 7.5 m / 0.3048 ≈ 24.61 ft. The info message
            // must report 7.5 again.
            var l = Level.Create(d, 7.5 / 0.3048);
            l.Name = "Azotea";
            return l;
        });

        var info = ComplementoPrueba.Mensaje(InfoTopografia.Leer(s.Doc));
        var niveles = ((List<object>)info["niveles"]).Cast<Dictionary<string, object>>().ToList();
        Assert.Equal(new[] { "Nivel 1", "Nivel 2", "Azotea" }, niveles.Select(n => (string)n["nombre"]));
        // Levels are listed in metres, in elevation order.
        Assert.Equal(new[] { 0, 4, 7.5 }, niveles.Select(n => (double)n["elevacion"]));
        // Ids come back as JSON numbers, so they are compared as doubles.
        Assert.Equal((double)azotea.Id.Value, niveles[2]["id"]);
        Assert.Equal(new object[] { "Genérico - 1000 mm" }, (List<object>)info["tiposToposolid"]);
        Assert.Equal(new Dictionary<string, object> { ["este"] = 0.0, ["norte"] = 0.0, ["cotaBase"] = 0.0, ["angulo"] = 0.0 }, info["compartidas"]);

        // Sin proyecto (nada abierto, o una familia) la página recibe un objeto vacío.
        Assert.Equal("{}", InfoTopografia.Leer(null));
        // A family document counts as "no project" too and gets "{}".
        Assert.Equal("{}", InfoTopografia.Leer(s.App.NewFamilyDocument("")));
    }
}
