/*
 * Turns a "crear-topografia" message into Revit elements and checks what appears: a toposolid,
 * model lines split by line style, a mass shape, text notes and shared coordinates. Crear chains
 * the steps the creator needs: LectorTopografia parses the JSON, Encolar queues it, Execute runs
 * it directly on the UI application, and the test waits for the reply. The theory checks the exact
 * message of each FormatException the reader throws on malformed input.
 */
using Autodesk.Revit.DB;

namespace PriroNix.Tests.Complemento;

/// <summary>Un «crear-topografia» de EcosMapper: LectorTopografia lo lee y CreadorTopografia lo construye en Revit.</summary>
[Collection("Revit")]
public class TopografiaTests
{
    /// <summary>
    /// Meters per foot: Revit values in feet times Pie give meters.
    /// </summary>
    const double Pie = 0.3048;

    /// <summary>
    /// Nine points on a 3 × 3 grid spaced 10 m apart, rising 0.5 m per step. The named toposolid
    /// type does not exist, so the reply shows the default "Genérico - 1000 mm". The mass is a
    /// closed tetrahedron with four faces; the green areas form a single open triangle.
    /// </summary>
    const string Lote = """
        {"tipo":"crear-topografia","id":"topo-1","nombre":"Lote Miraflores","tipoToposolid":"No existe",
         "puntos":[0,0,0, 10,0,0.5, 20,0,1, 0,10,0.5, 10,10,1, 20,10,1.5, 0,20,1, 10,20,1.5, 20,20,2],
         "borde":[0,0, 20,0, 20,20, 0,20], "limite":[0,0, 20,0, 20,20, 0,20],
         "curvas":[{"p":[2,2, 18,2, 18,18, 2,18],"z":1,"cerrada":true,"mayor":true},{"p":[0,5, 20,5],"z":0.5}],
         "vias":[[0,10, 10,10, 20,12]], "flechas":[[5,10, 8,10]],
         "rotulos":[{"x":10,"y":10,"texto":"Av. Arequipa","angulo":0.5}],
         "masas":[{"nombre":"Torre","v":[0,0,0, 4,0,0, 0,4,0, 0,0,12],"f":[0,2,1, 0,1,3, 1,2,3, 0,3,2]}],
         "verdes":{"v":[0,0,0, 5,0,0, 0,5,0],"f":[0,1,2]},
         "compartidas":true,"este":500000,"norte":8650000,"cotaBase":120,"zona":"18L"}
        """;

    static Dictionary<string, object> Crear(ComplementoPrueba s, string json, string respuesta = "topo-creada")
    {
        // Publicar is assigned before Encolar, so the reply of this run goes to the test session.
        var creador = new CreadorTopografia { Publicar = s.Publicar };
        creador.Encolar(LectorTopografia.Leer(ComplementoPrueba.Mensaje(json)));
        creador.Execute(s.UiApp);
        return s.Esperar(respuesta, 1);
    }

    [Fact]
    public void ConstruyeTerrenoLineasFormasTextosYCoordenadas()
    {
        using var s = new ComplementoPrueba();
        var r = Crear(s, Lote);
        Assert.Equal("topo-1", r["id"]);
        Assert.Equal("Sólido topográfico «Genérico - 1000 mm» creado con 9 puntos · 9 líneas de modelo · terreno con pasto y tierra · " +
                     "1 edificios como masas · 1 textos en «Nivel 1» · coordenadas compartidas UTM 18L: E 500000.00 · N 8650000.00 · cota 120.00.", r["mensaje"]);

        // El terreno, en el nivel más cercano a cota cero, con su tipo de pasto sobre tierra.
        var terreno = s.De<Toposolid>().Single();
        // Ids come back as JSON numbers, read as double.
        Assert.Equal((double)terreno.Id.Value, r["elemento"]);
        // Nivel 1 sits at elevation 0, so it is the level nearest to zero.
        Assert.Equal(s.Nivel("Nivel 1").Id, terreno.LevelId);
        Assert.Equal("EcosMapper · Lote Miraflores", terreno.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).AsString());
        var tipo = (ToposolidType)s.Doc.GetElement(terreno.GetTypeId());
        Assert.Equal("Genérico - 1000 mm · EcosFlip", tipo.Name);
        // The duplicated type stacks grass over earth: the first layer is EF-Pasto and the second
        // EF-Tierra.
        Assert.Equal(new[] { "EF-Pasto", "EF-Tierra" }, tipo.GetCompoundStructure().GetLayers().Select(c => s.Doc.GetElement(c.MaterialId).Name));

        // Curvas, límite, vías y flechas como líneas de modelo, cada grupo en su subcategoría de Líneas.
        var lineas = s.De<ModelCurve>().GroupBy(c => c.LineStyle.Name).ToDictionary(g => g.Key, g => g.Count());
        // Worked count: the closed major curve gives 1 line and the open minor curve 1. The
        // four-corner boundary gives 4 sides, the three-point road 2 segments and the arrow 1. The
        // total is 9, matching the reply.
        Assert.Equal(new Dictionary<string, int> { ["EF-Curva mayor"] = 1, ["EF-Curva menor"] = 1, ["EF-Límite del terreno"] = 4, ["EF-Vías"] = 2, ["EF-Vías sentido"] = 1 }, lineas);

        // La masa cerrada es una forma directa; las áreas verdes (un triángulo suelto) no cierran un sólido y no se crean.
        var forma = s.De<DirectShape>().Single();
        // The tuple checks the name, the Mass category and the ApplicationId together.
        Assert.Equal(("Torre", BuiltInCategory.OST_Mass, "EcosMapper"), (forma.Name, forma.Category.BuiltInCategory, forma.ApplicationId));

        // El rótulo, en la planta activa; las coordenadas compartidas, en pies.
        var texto = s.De<TextNote>().Single();
        Assert.Equal(("Av. Arequipa", s.Doc.ActiveView.Id), (texto.Text, texto.OwnerViewId));
        var compartidas = (Dictionary<string, object>)ComplementoPrueba.Mensaje(InfoTopografia.Leer(s.Doc))["compartidas"];
        // Shared coordinates are read back in meters and equal the values sent.
        Assert.Equal((500000.0, 8650000.0, 120.0), ((double)compartidas["este"], (double)compartidas["norte"], (double)compartidas["cotaBase"]));

        // Otro bloque, en el Nivel 2 y con la vista 3D activa: no toca las coordenadas que ya había ni escribe textos.
        var v3 = s.Modelar(d => View3D.CreateIsometric(d, s.De<ViewFamilyType>().First(t => t.ViewFamily == ViewFamily.ThreeDimensional).Id));
        s.UiApp.ActiveUIDocument.ActiveView = v3;
        // "nivel" arrives as the level id written as text; the second block sends 400000/8600000,
        // which must not replace the coordinates set by the first.
        r = Crear(s, "{\"id\":\"topo-2\",\"nivel\":\"" + s.Nivel("Nivel 2").Id.Value + "\",\"puntos\":[0,0,0, 5,0,0, 0,5,1]," +
                     "\"rotulos\":[{\"x\":1,\"y\":1,\"texto\":\"Parque\"}],\"compartidas\":true,\"este\":400000,\"norte\":8600000}");
        Assert.EndsWith("los nombres de calles y equipamientos van como texto solo si la vista activa es una planta · " +
                        "el proyecto ya tenía otras coordenadas compartidas: no se cambiaron.", (string)r["mensaje"]);
        Assert.Equal(s.Nivel("Nivel 2").Id, s.De<Toposolid>().Last().LevelId);
        // The only note is still the first block's, because the active view is now 3D.
        Assert.Single(s.De<TextNote>());
        // The east coordinate stays 500000 m, converted from feet and compared to 6 decimals.
        Assert.Equal(500000, s.Doc.ActiveProjectLocation.GetProjectPosition(XYZ.Zero).EastWest * Pie, 6);

        // Con menos de tres puntos no hay terreno: la página recibe el error.
        var error = Crear(s, "{\"id\":\"topo-3\",\"puntos\":[0,0,0, 5,0,0]}", "error");
        Assert.Equal(("topo-3", "Llegaron menos de 3 puntos de terreno."), (error["id"], error["mensaje"]));
        // Two toposolids means the failed request added nothing.
        Assert.Equal(2, s.De<Toposolid>().Count);
    }

    /// <summary>
    /// The reader accepts an empty "puntos" list; the cases after the first three use it to reach
    /// the other fields, and the three-point minimum is only enforced by the creator. Each message
    /// names the field path with its index, e.g. «curvas[0].z». In the masas case, «v» holds three
    /// numbers, so one vertex, and face index 5 is out of range.
    /// </summary>
    [Theory]
    [InlineData("{}", "faltan los puntos del terreno («puntos»).")]
    [InlineData("{\"puntos\":[0,0,0,1]}", "«puntos» tiene 4 números: van de 3 en 3 (x, y, z).")]
    [InlineData("{\"puntos\":[0,0,\"cero\"]}", "«puntos» debe ser una lista de números (x, y, z…).")]
    [InlineData("{\"puntos\":[],\"curvas\":{}}", "«curvas» debe ser una lista.")]
    [InlineData("{\"puntos\":[],\"curvas\":[{\"p\":[0,0],\"z\":\"alto\"}]}", "«curvas[0].z» debe ser un número.")]
    [InlineData("{\"puntos\":[],\"vias\":[null]}", "«vias[0]» no puede ser null.")]
    [InlineData("{\"puntos\":[],\"masas\":[{\"v\":[0,0,0],\"f\":[0,0,5]}]}", "«masas[0].f» señala el vértice 5 y «masas[0].v» tiene 1 (se cuentan desde 0).")]
    [InlineData("{\"puntos\":[],\"verdes\":[1,2]}", "«verdes» debe ser un objeto con «v» y «f».")]
    [InlineData("{\"puntos\":[],\"nivel\":\"planta baja\"}", "«nivel» debe ser el id de un nivel.")]
    [InlineData("{\"puntos\":[],\"compartidas\":\"si\"}", "«compartidas» debe ser true o false.")]
    public void ElLectorRechazaLosDatosMalFormados(string json, string mensaje)
    {
        // The reader reports bad data by throwing, so the test catches the exception instead of
        // reading a reply.
        var e = Assert.Throws<FormatException>(() => LectorTopografia.Leer(ComplementoPrueba.Mensaje(json)));
        Assert.Equal(mensaje, e.Message);
    }
}
