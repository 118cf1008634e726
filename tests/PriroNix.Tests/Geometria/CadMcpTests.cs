using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Newtonsoft.Json.Linq;
using PriroNix.Tests.Mcp;
using static PriroNix.Tests.Geometria.Dibujo;

namespace PriroNix.Tests.Geometria;

/// <summary>cad_subir, cad_analizar y cad_modelar sobre planos DXF hechos por la prueba.</summary>
[Collection("Revit")]
public class CadMcpTests
{
    /// <summary>
    /// Feet to metres.
    /// </summary>
    const double Pie = 0.3048;

    /// <summary>
    /// Dos habitaciones de muros de 15 cm a doble línea (la derecha partida por una divisoria), una
    /// puerta de 90 cm con su hoja y su barrido en el tabique, una ventana de 1.20 m en el muro de
    /// abajo, un pilar de 30 x 60 cm con el lado largo a lo largo de Y y unas cotas.
    /// </summary>
    static Dibujo DosHabitaciones() => new Dibujo()
        .Linea("MUROS", 0, 0, 4000, 0).Linea("MUROS", 4000, 0, 8000, 0).Linea("MUROS", 8000, 0, 8000, 5000)
        .Linea("MUROS", 8000, 5000, 4000, 5000).Linea("MUROS", 4000, 5000, 0, 5000).Linea("MUROS", 0, 5000, 0, 0)
        .Rectangulo("MUROS", 150, 150, 3925, 4850).Rectangulo("MUROS", 4075, 150, 7850, 4850)
        .Linea("MURO DE HABITACIÓN", 4075, 2500, 7850, 2500)
        .Linea("PUERTAS", 4000, 1000, 4000, 1900).Arco("PUERTAS", 4000, 1000, 900, 0, 90)
        .Rectangulo("VENTANAS", 1500, 40, 2700, 110)
        .Polilinea("PILARES", 7500, 4200, 7800, 4800)
        .Linea("COTAS", 0, -500, 8000, -500);

    [Fact]
    public void SubirAnalizarYModelarUnPlano()
    {
        using var s = new ServidorMcpPrueba();
        // cad_modelar writes to the model, so writing is enabled first.
        s.Servidor.WriteEnabled = true;
        string plano = DosHabitaciones().Guardar();

        Assert.Contains("Falta 'path'", s.Error("cad_subir"));
        Assert.Contains("No encuentro el archivo", s.Error("cad_subir", Args(new { path = plano + ".no" })));
        // The same drawing saved as .dxf is refused by its extension.
        Assert.Contains("Solo .dwg", s.Error("cad_subir", Args(new { path = DosHabitaciones().Guardar(".dxf") })));

        var subido = s.Llamar("cad_subir", Args(new { path = plano, colocar = "origen", vincular = false }));
        Assert.Equal("importado · en el origen · vista 'Nivel 1'", (string)subido["entrada"]);
        // Roles come from layer names. COTAS gets none and is left off the list.
        Assert.Equal(new[] { "MURO DE HABITACIÓN:division", "MUROS:muro", "PILARES:pilar", "PUERTAS:puerta", "VENTANAS:ventana" },
            subido["capas"].Select(c => c["capa"] + ":" + c["rol"]).OrderBy(x => x));
        long cad = (long)subido["cadId"];
        Assert.False(((ImportInstance)s.Doc.GetElement(new ElementId(cad))).IsLinked);

        var plan = s.Llamar("cad_analizar");
        Assert.Equal(7, (int)plan["muros"]["total"]);
        // Every wall is drawn 15 cm with a stretcher bond, and no wall type has that width yet.
        Assert.All(plan["muros"]["lista"], m => Assert.Equal("15 soga (hay que duplicarlo)", m["dibujo_cm"] + " " + m["aparejo"] + " " + m["tipoEnModelo"]));
        // Widths and centres come in metres from the drawing. The door at 1000–1900 on x = 4000
        // gives 0.9 at (4, 1.45). The window at 1500–2700 × 40–110 gives 1.2 at (2.1, 0.075). The
        // column at 7500–7800 × 4200–4800 gives its long side, 0.6, at (7.65, 4.5).
        Assert.Equal(new[] { "puerta 0.9 4 1.45 Puerta sencilla · 0915 x 2134 mm", "ventana 1.2 2.1 0.075 Ventana fija · 0915 x 1220 mm",
                             "pilar 0.6 7.65 4.5 Pilar rectangular · 457 x 457 mm" },
            plan["bloques"].Select(b => $"{b["rol"]} {b["ancho_m"]} {b["centro"]["x"]} {b["centro"]["y"]} {b["familiaSugerida"]}"));
        Assert.Equal(1, (int)plan["divisiones"]["lineas_divisorias"]);

        var hecho = s.Llamar("cad_modelar", Args(new { id = cad, floorTypeName = "Genérico", duplicarTiposMuro = true }));
        Assert.Equal(7, (int)hecho["muros"]);
        // The divider splits the right room, so three rooms come out of two outlines.
        Assert.Equal(3, (int)hecho["habitaciones"]["creadas"]);
        Assert.Equal(3, (int)hecho["suelos"]);
        Assert.Equal(JTokenType.Null, hecho["avisos"].Type);
        Assert.Equal(new[] { "puerta 90 cm (CAD) duplicado de '0915 x 2134 mm' a 90 cm", "ventana 120 cm (CAD) duplicado de '0915 x 1220 mm' a 120 cm",
                             "pilar 60 cm (CAD) duplicado de '457 x 457 mm' a 60 cm" },
            hecho["familias"].Select(f => $"{f["rol"]} {f["tipo"]} {f["como"]}"));

        // Los muros caen con su cara sobre las líneas: tipo de 15 cm y ejes entre las dos caras.
        var muros = new FilteredElementCollector(s.Doc).OfClass(typeof(Wall)).Cast<Wall>().ToList();
        Assert.All(muros, w => Assert.Equal("Albañilería 15 cm (soga)", w.Name));
        var areas = new FilteredElementCollector(s.Doc).OfClass(typeof(SpatialElement)).Cast<Room>().Select(r => Math.Round(r.Area * Pie * Pie, 2)).OrderBy(a => a);
        // The inner faces 150–3925 × 150–4850 give 3.775 × 4.7 = 17.74 m², and each half of the
        // right room is 3.775 × 2.35 = 8.87 m².
        Assert.Equal(new[] { 8.87, 8.87, 17.74 }, areas);

        // La puerta va en el tabique (el muro nuevo más cercano) y abre hacia donde barre su hoja.
        var puerta = (FamilyInstance)s.Doc.GetElement(new ElementId((long)hecho["familias"][0]["elementId"]));
        // The host starts at x = 4 m, the axis of the partition between the faces at 3925 and
        // 4075.
        Assert.Equal(4.0, ((LocationCurve)puerta.Host.Location).Curve.GetEndPoint(0).X * Pie, 9);
        // The swing arc from 0° to 90° lies on x ≥ 4000, so the door faces +X.
        Assert.True(puerta.FacingOrientation.IsAlmostEqualTo(XYZ.BasisX));
        Assert.Equal(0.9, puerta.Symbol.LookupParameter("Anchura").AsDouble() * Pie, 9);

        // El pilar gira en su sitio: su anchura (el lado largo) va a lo largo de Y, como en el plano.
        var pilar = (FamilyInstance)s.Doc.GetElement(new ElementId((long)hecho["familias"][2]["elementId"]));
        // In the drawn 300 × 600 outline the long side lies on Y.
        Assert.True(pilar.HandOrientation.IsAlmostEqualTo(XYZ.BasisY) && ((LocationPoint)pilar.Location).Point.IsAlmostEqualTo(new XYZ(7.65 / Pie, 4.5 / Pie, 0)));

        // Vinculado y centrado: el centro del dibujo (cotas incluidas) cae en el origen.
        var vinculo = s.Llamar("cad_subir", Args(new { path = plano }));
        Assert.StartsWith("vinculado · centrado", (string)vinculo["entrada"]);
        var centrado = (ImportInstance)s.Doc.GetElement(new ElementId((long)vinculo["cadId"]));
        // The drawing's extent, dimensions included, is x 0–8000 and y −500–5000, centred on (4,
        // 2.25) m, so the import is shifted by the negative of that centre.
        Assert.True(centrado.IsLinked && centrado.GetTransform().Origin.IsAlmostEqualTo(new XYZ(-4 / Pie, -2.25 / Pie, 0)));
        Assert.Equal(0, (int)s.Llamar("model_health")["counts"]["linkedModels"]);   // un CAD vinculado no es un modelo de Revit
        // Two CAD instances now exist, so analysis without an id asks which one to use.
        Assert.Equal("Hay varios CAD en el modelo: dime cuál con 'id'.", (string)s.Llamar("cad_analizar")["mensaje"]);

        // With no plan view left there is nowhere to place the import.
        s.Modelar(d => d.Delete(new FilteredElementCollector(d).OfClass(typeof(ViewPlan)).ToElementIds()));
        Assert.Contains("No hay ninguna vista de planta", s.Error("cad_subir", Args(new { path = plano })));
    }

    [Fact]
    public void LosMurosQueSoloSeTocanEnLasEsquinasCierranSusHabitaciones()
    {
        // 6 x 4 m con muros de 25 cm, un tabique de 10 cm y una línea de separación: cada muro acaba
        // en la cara del que encuentra, así que solo se tocan en las esquinas interiores.
        var dibujo = new Dibujo().Rectangulo("MUROS", 0, 0, 6000, 4000).Rectangulo("MUROS", 250, 250, 5750, 3750)
            .Linea("MUROS", 2950, 250, 2950, 3750).Linea("MUROS", 3050, 250, 3050, 3750)
            .Linea("DIVISION", 3050, 2000, 5750, 2000);
        using var s = new ServidorMcpPrueba();
        s.Servidor.WriteEnabled = true;
        long cad = (long)s.Llamar("cad_subir", Args(new { path = dibujo.Guardar(), colocar = "origen" }))["cadId"];

        // Con la planta de Nivel 2 abierta: la separación va a la planta del nivel de los muros (Nivel 1).
        s.UiApp.ActiveUIDocument.ActiveView = new FilteredElementCollector(s.Doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>().Single(v => v.GenLevel.Name == "Nivel 2");
        var hecho = s.Llamar("cad_modelar", Args(new { id = cad, floorTypeName = "Genérico", duplicarTiposMuro = true }));
        // The four outer walls and the partition make 5. The left room is 2.7 × 3.5 = 9.45 m²; the
        // right one, split at y = 2000, gives two rooms of 2.7 × 1.75 = 4.725, shown as 4.72.
        Assert.Equal((5, 3, 3), ((int)hecho["muros"], (int)hecho["habitaciones"]["creadas"], (int)hecho["suelos"]));
        var areas = new FilteredElementCollector(s.Doc).OfClass(typeof(SpatialElement)).Cast<Room>().Select(r => Math.Round(r.Area * Pie * Pie, 2)).Order();
        Assert.Equal(new[] { 4.72, 4.72, 9.45 }, areas);

        // En Nivel 2 con un tipo de suelo que no existe: habitaciones sí, suelos no, y se avisa.
        var otro = s.Llamar("cad_modelar", Args(new { id = cad, levelName = "Nivel 2", floorTypeName = "No existe", duplicarTiposMuro = true }));
        // Rooms are placed on «Nivel 2», and the floors are skipped with a warning instead of
        // failing the call.
        Assert.Equal((3, 0), ((int)otro["habitaciones"]["creadas"], (int)otro["suelos"]));
        Assert.Contains("suelos SIN crear: no existe el tipo de suelo 'No existe'", otro["avisos"].Select(a => (string)a));
    }

    [Fact]
    public void LasLineasParalelasSeEmparejanEnEjesDeMuro()
    {
        // Shifting both ends by 150/√2 mm sets the diagonal pair 150 mm apart, measured square to
        // the lines.
        double d = 150 / Math.Sqrt(2);
        var dibujo = new Dibujo()
            .Linea("MUROS", 0, 0, 3000, 0).Linea("MUROS", 0, 250, 3000, 250)                                   // 25 cm
            .Linea("MUROS", 0, 2000, 2000, 2000).Linea("MUROS", 2000, 2000, 4000, 2000)                         // 10 cm, partido en dos
            .Linea("MUROS", 0, 2100, 2000, 2100).Linea("MUROS", 2000, 2100, 4000, 2100)
            .Linea("MUROS", 0, 4000, 3000, 4000).Linea("MUROS", 0, 4150, 3000, 4150).Linea("MUROS", 0, 4500, 3000, 4500) // la más cercana
            .Linea("MUROS", 0, 6000, 1000, 6000).Linea("MUROS", 2000, 6150, 3000, 6150)                         // no se solapan
            .Linea("MUROS", 0, 8000, 3000, 8000).Linea("MUROS", 0, 8800, 3000, 8800)                            // 80 cm
            .Linea("MUROS", 0, 10000, 3000, 13000).Linea("MUROS", -d, 10000 + d, 3000 - d, 13000 + d)         // en diagonal
            .Linea("MUROS EJE", 0, -2000, 5000, -2000);                                                          // una sola línea
        using var s = new ServidorMcpPrueba();
        s.Servidor.WriteEnabled = true;
        long cad = (long)s.Llamar("cad_subir", Args(new { path = dibujo.Guardar(), colocar = "origen" }))["cadId"];

        string[] Ejes(object args) => s.Llamar("cad_analizar", Args(args))["muros"]["lista"]
            .Select(m => $"{m["largo_m"]} {m["dibujo_cm"]} {m["real_cm"]} {m["aparejo"]}").OrderBy(x => x).ToArray();
        // In the default run the 4000 line pairs with 4150, the nearer one. The 80 cm pair and the
        // non-overlapping pair give no axis, and the two halves of the 10 cm pair join into one 4
        // m axis. The diagonal is 3√2 ≈ 4.243 m, and the single MUROS EJE line becomes a 5 m axis.
        Assert.Equal(new[] { "3 15 15 soga", "3 25 25 cabeza", "4 10 10 canto", "4.243 15 15 soga", "5 15 15 soga" }, Ejes(new { id = cad }));
        // A 1 m limit admits the 80 cm pair, and traducirEspesor maps drawn widths to real ones
        // (15 → 13, 25 → 23, 10 → 9).
        Assert.Equal(new[] { "3 15 13 soga", "3 25 23 cabeza", "3 80 80 (sin aparejo típico)", "4 10 9 canto", "4.243 15 13 soga", "5 15 13 soga" },
            Ejes(new { id = cad, maxEspesor = 1.0, traducirEspesor = true }));
        // In axis mode every one of the 16 lines is taken as an axis on its own.
        Assert.Equal(16, Ejes(new { id = cad, modo = "eje" }).Length);
    }
}
