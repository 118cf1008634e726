using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using PriroNix.Tests.Mcp;
using Newtonsoft.Json.Linq;

namespace PriroNix.Tests.Geometria;

/// <summary>list_tarrajeo_targets, create_tarrajeo_walls y delete_tarrajeo_walls sobre muros hechos con la API del sustituto.</summary>
[Collection("Revit")]
public class TarrajeoMcpTests
{
    /// <summary>
    /// Feet per metre.
    /// </summary>
    const double Pie = 0.3048;
    static List<T> Todos<T>(Document d) => new FilteredElementCollector(d).OfClass(typeof(T)).Cast<T>().ToList();

    /// <summary>
    /// En Nivel 1, un rectángulo de 6 x 4 m a ejes (horario: la cara exterior mira fuera) partido por
    /// un tabique en x = 3, con una puerta en el muro de abajo (x = 1.5) y un muro curvo aparte; un
    /// muro más en Nivel 2; y el tipo «Tarrajeo 15 mm».
    /// </summary>
    static Wall Modelo(ServidorMcpPrueba s) => s.Modelar(d =>
    {
        var n1 = s.Nivel("Nivel 1");
        s.Muro(n1, 0, 0, 0, 4); s.Muro(n1, 0, 4, 6, 4); s.Muro(n1, 6, 4, 6, 0); s.Muro(n1, 3, 0, 3, 4);
        // Drawn 6 → 0 like the rest of the clockwise loop, so its exterior face also looks out. It
        // is returned to host the door.
        var abajo = s.Muro(n1, 6, 0, 0, 0);
        var tipo = Todos<WallType>(d)[0];
        // A half circle of radius 2 centred on (10, 0), 2π ≈ 6.28 m long. create_tarrajeo_walls
        // must leave it out as curved.
        Wall.Create(d, Arc.Create(new XYZ(8 / Pie, 0, 0), new XYZ(12 / Pie, 0, 0), new XYZ(10 / Pie, 2 / Pie, 0)), tipo.Id, n1.Id, 3 / Pie, 0, false, false);
        s.Muro(s.Nivel("Nivel 2"), 0, 0, 6, 0);
        var puerta = Todos<FamilySymbol>(d).Single(t => t.Category.BuiltInCategory == BuiltInCategory.OST_Doors);
        // A symbol has to be activated before an instance of it is placed.
        puerta.Activate();
        d.Create.NewFamilyInstance(new XYZ(1.5 / Pie, 0, 0), puerta, abajo, n1, StructuralType.NonStructural);
        TipoTarrajeo(d);
        return abajo;
    });

    /// <summary>«Tarrajeo 15 mm»: el muro de la plantilla con su capa a 15 mm.</summary>
    static WallType TipoTarrajeo(Document d)
    {
        var tarrajeo = (WallType)Todos<WallType>(d)[0].Duplicate("Tarrajeo 15 mm");
        var capas = tarrajeo.GetCompoundStructure();
        capas.SetLayerWidth(0, 0.015 / Pie);
        tarrajeo.SetCompoundStructure(capas);
        return tarrajeo;
    }

    /// <summary>Dónde quedó un tarrajeo en planta (m): su eje a lo largo y la cota de su centro a lo ancho.</summary>
    static string Traza(Wall w)
    {
        var c = ((LocationCurve)w.Location).Curve;
        var centro = ((Solid)w.get_Geometry(new Options()).First()).ComputeCentroid();
        // A wall is horizontal if its ends differ in X by more than 1e-6 ft, and vertical
        // otherwise. Only straight, axis-aligned walls read correctly.
        bool horizontal = Math.Abs(c.GetEndPoint(1).X - c.GetEndPoint(0).X) > 1e-6;
        // The span along the axis is sorted, so a wall drawn backwards traces the same.
        var tramo = new[] { c.GetEndPoint(0), c.GetEndPoint(1) }.Select(p => Math.Round((horizontal ? p.X : p.Y) * Pie, 4)).Order().ToArray();
        return horizontal ? $"y={Math.Round(centro.Y * Pie, 4)} x={tramo[0]}..{tramo[1]}" : $"x={Math.Round(centro.X * Pie, 4)} y={tramo[0]}..{tramo[1]}";
    }

    [Fact]
    public void ListarCrearYBorrarTarrajeos()
    {
        using var s = new ServidorMcpPrueba();
        s.Servidor.WriteEnabled = true;
        var abajo = Modelo(s);

        var objetivos = s.Llamar("list_tarrajeo_targets", "{\"hostWallType\":\"genérico\"}");
        // Level 1 has five straight "Genérico" walls plus the arc: 4+6+4+4+6 + 6.28 = 30.28 m. Its
        // one opening is the door.
        Assert.Equal("6 1 30.28 1", $"{objetivos["hostSummary"]["count"]} {objetivos["hostSummary"]["curvedCount"]} {objetivos["hostSummary"]["lengthM"]} {objetivos["hostSummary"]["vanos"]}");
        Assert.Equal("Genérico - 200 mm 6", objetivos["wallTypes"][0]["name"] + " " + objetivos["wallTypes"][0]["placedInLevel"]);

        // Y una ventana de 0.9 m de antepecho en el muro de arriba (x = 4.5).
        s.Modelar(d =>
        {
            // The top wall is the one with both ends at y = 4 m, rounded so foot conversion still
            // matches.
            var arriba = Todos<Wall>(d).Single(w => w.Location is LocationCurve { Curve: Line l } && Math.Round(l.GetEndPoint(0).Y * Pie, 6) == 4 && Math.Round(l.GetEndPoint(1).Y * Pie, 6) == 4);
            var tipo = Todos<FamilySymbol>(d).Single(t => t.Category.BuiltInCategory == BuiltInCategory.OST_Windows);
            tipo.Activate();
            var ventana = d.Create.NewFamilyInstance(new XYZ(4.5 / Pie, 4 / Pie, 0), tipo, arriba, s.Nivel("Nivel 1"), StructuralType.NonStructural);
            return ventana.get_Parameter(BuiltInParameter.INSTANCE_SILL_HEIGHT_PARAM).Set(0.9 / Pie);
        });

        var hecho = s.Llamar("create_tarrajeo_walls", "{\"hostWallType\":\"Genérico\",\"interiorTypeName\":\"Tarrajeo\",\"exteriorTypeName\":\"Tarrajeo\"}");
        Assert.True((bool)hecho["committed"]);
        // Each of the 2 openings is cut in two tarrajeos, 4 in all. The arc is reported in
        // problems, not skinned.
        Assert.Equal("12 7 5 4", $"{hecho["wallsCreated"]} {hecho["interiorWallsCreated"]} {hecho["exteriorWallsCreated"]} {hecho["openingsCut"]}");
        Assert.Equal(new[] { "muro " + Todos<Wall>(s.Doc).Single(w => w.Location is LocationCurve { Curve: Arc }).Id.Value + ": es curvo, lo dejo fuera." },
            hecho["problems"].Select(p => (string)p));

        // Pegados a la cara y creciendo hacia fuera; partidos por el tabique; en las esquinas pasan los
        // horizontales hasta la cara del otro tarrajeo y los verticales se quedan en la suya.
        var tarrajeos = Todos<Wall>(s.Doc).Where(w => w.Name == "Tarrajeo 15 mm").ToList();
        Assert.Equal(hecho["createdTramoIds"].Select(i => (long)i), tarrajeos.Select(w => w.Id.Value));
        // Face at 0.1 m plus half of 15 mm gives the centre at 0.1075. Exterior horizontals run
        // past the corners by 0.1 + 0.015 to 6.115. Interior verticals stop at 0.115, the far face
        // of the horizontal tarrajeo.
        Assert.Subset(tarrajeos.Select(Traza).ToHashSet(), new HashSet<string>
        {
            "y=0.1075 x=0.1..2.885", "y=0.1075 x=3.1..5.9", "y=-0.1075 x=-0.115..6.115",
            "x=0.1075 y=0.115..3.885", "x=-0.1075 y=-0.1..4.1",
        });

        // Cada vano se abre en los dos tarrajeos de su muro que pasan por él: la puerta (0.915 x 2.134 m) desde el suelo
        // en x = 1.5, la ventana (0.915 x 1.22 m) desde su antepecho en x = 4.5. Centro, ancho, cota baja y alta.
        var huecos = new FilteredElementCollector(s.Doc).OfClass(typeof(Opening)).Cast<Opening>().ToList();
        // The window's top is 0.9 + 1.22 = 2.12 m. The door starts at the floor and rises 2.134 m.
        Assert.Equal(new[] { "y=-0.1075 x=-0.115..6.115 | 1.5 0.915 0 2.134", "y=0.1075 x=0.1..2.885 | 1.5 0.915 0 2.134",
                             "y=3.8925 x=3.1..5.9 | 4.5 0.915 0.9 2.12", "y=4.1075 x=-0.115..6.115 | 4.5 0.915 0.9 2.12" },
            huecos.Select(h => Traza((Wall)h.Host) + " | " + string.Join(" ", new[] { (h.BoundaryRect[0].X + h.BoundaryRect[1].X) / 2,
                Math.Abs(h.BoundaryRect[1].X - h.BoundaryRect[0].X), h.BoundaryRect[0].Z, h.BoundaryRect[1].Z }.Select(v => Math.Round(v * Pie, 4)))).Order());

        // Borrar: por ids (solo muros: la puerta se queda) o por tipo en un nivel; nunca a ciegas.
        long puerta = abajo.FindInserts(false, false, false, false).Single().Value;
        // The door's id is mixed in; only walls count, so 2 are deleted.
        var ids = new JArray(tarrajeos[0].Id.Value, tarrajeos[1].Id.Value, puerta);
        Assert.Equal(2, (int)s.Llamar("delete_tarrajeo_walls", new JObject { ["ids"] = ids }.ToString())["deleted"]);
        // A level without typeNames is refused rather than deleting every wall on it.
        Assert.Contains("No borro muros a ciegas", s.Error("delete_tarrajeo_walls", "{\"levelName\":\"Nivel 1\"}"));
        // The remaining 10 of the 12 go; "tarrajeo" matches the type in another case.
        Assert.Equal(10, (int)s.Llamar("delete_tarrajeo_walls", "{\"levelName\":\"Nivel 1\",\"typeNames\":[\"tarrajeo\"]}")["deleted"]);
        // Nothing left to delete gives a note, not an error.
        Assert.Equal("No había nada que quitar.", (string)s.Llamar("delete_tarrajeo_walls", "{\"typeNames\":[\"Tarrajeo\"]}")["note"]);
        // Left are the five straight walls and the arc on level 1, and the wall on level 2.
        Assert.Equal(7, Todos<Wall>(s.Doc).Count);
        // The openings were hosted by the deleted tarrajeos and went with them.
        Assert.Empty(Todos<Opening>(s.Doc));
        Assert.NotNull(s.Doc.GetElement(new ElementId(puerta)));
    }

    [Fact]
    public void UnPilarSeRevisteEnSusCuatroCaras()
    {
        using var s = new ServidorMcpPrueba();
        s.Servidor.WriteEnabled = true;
        s.Modelar(TipoTarrajeo);
        long pilar = (long)s.Llamar("place_family_instance", "{\"symbolName\":\"457 x 457 mm\",\"location\":{\"x\":2,\"y\":1,\"z\":0},\"levelName\":\"Nivel 1\"}")["id"];

        // Sin anfitrión muro: 3 m de alto, pegados a cada cara del pilar de 45.7 cm centrado en (2, 1).
        var hecho = s.Llamar("create_tarrajeo_walls", "{\"category\":\"Pilares\",\"exteriorTypeName\":\"Tarrajeo\"}");
        Assert.True((bool)hecho["committed"]);
        Assert.Empty(hecho["problems"]);
        var tarrajeos = Todos<Wall>(s.Doc);
        // Heights are compared in metres to 9 places.
        Assert.All(tarrajeos, w => Assert.Equal(3, w.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM).AsDouble() * Pie, 9));
        // The column faces sit at 2 ± 0.2285 and 1 ± 0.2285, so centres are 0.2285 + 0.0075 =
        // 0.236 out. The horizontals run a full 15 mm past them to 2 ± 0.2435.
        Assert.Equal(new[] { "x=1.764 y=0.7715..1.2285", "x=2.236 y=0.7715..1.2285", "y=0.764 x=1.7565..2.2435", "y=1.236 x=1.7565..2.2435" },
            tarrajeos.Select(Traza).Order());

        Assert.Equal(4, (int)s.Llamar("list_tarrajeo_targets")["wallTypes"].Single(t => (string)t["name"] == "Tarrajeo 15 mm")["placedInLevel"]);
        // Deleting by createdTramoIds removes only the four walls; the column stays.
        Assert.Equal(4, (int)s.Llamar("delete_tarrajeo_walls", new JObject { ["ids"] = hecho["createdTramoIds"] }.ToString())["deleted"]);
        Assert.Empty(Todos<Wall>(s.Doc));
        Assert.NotNull(s.Doc.GetElement(new ElementId(pilar)));
    }
}
