/*
 * Builds two 3 x 4 m bays from walls, then drives detect_enclosed_rooms and
 * create_rooms_and_floors through the test server and checks the rooms, floors and tags left in
 * its document. One server and document live through the whole test, so order matters: probe, add
 * types, create, probe again, then repeat on Nivel 2. That second run relies on defaults drawn
 * from what the first run placed, such as the most used floor type.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using PriroNix.Tests.Mcp;

namespace PriroNix.Tests.Geometria;

/// <summary>detect_enclosed_rooms y create_rooms_and_floors sobre muros hechos con la API del sustituto.</summary>
[Collection("Revit")]
public class HabitacionesMcpTests
{
    /// <summary>
    /// Metres per foot, used to convert the document's feet to and from metres.
    /// </summary>
    const double Pie = 0.3048;

    /// <summary>Un rectángulo de 6 x 4 m (a ejes) dibujado en sentido horario y partido por un tabique en x = 3.</summary>
    static void DosRecintos(ServidorMcpPrueba s, string nivel) => s.Modelar(d =>
    {
        var n = s.Nivel(nivel);
        // The four outer walls run clockwise, (0,0) to (0,4) to (6,4) to (6,0) and back.
        s.Muro(n, 0, 0, 0, 4); s.Muro(n, 0, 4, 6, 4); s.Muro(n, 6, 4, 6, 0); s.Muro(n, 6, 0, 0, 0);
        return s.Muro(n, 3, 0, 3, 4);
    });

    static List<T> Todos<T>(Document d) => new FilteredElementCollector(d).OfClass(typeof(T)).Cast<T>().ToList();

    [Fact]
    public void SondearYCrearHabitacionesSuelosYEtiquetas()
    {
        using var s = new ServidorMcpPrueba();
        s.Servidor.WriteEnabled = true;
        DosRecintos(s, "Nivel 1");

        // El sondeo cuenta los recintos por la cara de los muros (o por su eje) y no deja habitaciones.
        var sondeo = s.Llamar("detect_enclosed_rooms");
        Assert.Equal("Nivel 1", (string)sondeo["levelName"]);
        Assert.Equal(2, (int)sondeo["enclosed"]);
        // 10.64 and 13.2 fit a 3 x 4 bay shrunk 0.1 m from each axis: 2.8 x 3.8 m and 2 x (2.8 +
        // 3.8) m; at the axes the perimeter is 2 x (3 + 4) = 14.
        Assert.All(sondeo["regions"], r => Assert.Equal("10.64 13.2", r["areaM2"] + " " + r["perimetroM"]));
        Assert.Equal(new[] { 14.0, 14.0 }, s.Llamar("detect_enclosed_rooms", "{\"boundary\":\"center\"}")["regions"].Select(r => (double)r["perimetroM"]));
        Assert.Empty(Todos<SpatialElement>(s.Doc));
        Assert.Equal("Genérico - 300 mm", (string)sondeo["floorTypes"][0]["name"]);
        Assert.Equal("Etiqueta de habitación: Etiqueta de habitación", (string)sondeo["roomTagTypes"][0]["name"]);

        s.Modelar(d =>
        {
            var contrapiso = (FloorType)Todos<FloorType>(d)[0].Duplicate("Contrapiso 50 mm");
            var capas = contrapiso.GetCompoundStructure();
            // Layer 0 becomes 0.05 m, given in feet as 0.05 / 0.3048.
            capas.SetLayerWidth(0, 0.05 / Pie);
            contrapiso.SetCompoundStructure(capas);
            // This second tag type is picked by name on Nivel 2.
            return Todos<FamilySymbol>(d).Single(t => t.Category.BuiltInCategory == BuiltInCategory.OST_RoomTags).Duplicate("Etiqueta grande");
        });
        // The lowercase "contrapiso" still resolves to "Contrapiso 50 mm", and the -0.05 offset
        // shows up as the floors' -50 height.
        var hecho = s.Llamar("create_rooms_and_floors", "{\"offset\":-0.05,\"roomHeight\":2.7,\"floorTypeName\":\"contrapiso\"}");
        Assert.Equal("Contrapiso 50 mm", (string)hecho["floorType"]);
        Assert.Equal("2 2 2 Nivel 1", $"{hecho["roomsCreated"]} {hecho["floorsCreated"]} {hecho["tagsCreated"]} {hecho["tagView"]}");
        Assert.Equal("No me dijiste etiqueta: usé «Etiqueta de habitación: Etiqueta de habitación», la más usada de este modelo.", (string)hecho["aviso"]);
        Assert.All(Todos<Room>(s.Doc), r => Assert.Equal((2.7, "Nivel 1"), (Math.Round(r.LimitOffset * Pie, 9), r.UpperLimit.Name)));
        Assert.All(Todos<Floor>(s.Doc), f => Assert.Equal(("10.64 m²", "-50"),
            (f.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsValueString(), f.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsValueString())));
        var planta = s.Doc.ActiveView.Id;
        Assert.All(Todos<RoomTag>(s.Doc), t => Assert.Equal(planta, t.OwnerViewId));

        var otraVez = s.Llamar("detect_enclosed_rooms");
        // Both bays now hold rooms, so nothing is left to enclose.
        Assert.Equal("0 2", otraVez["enclosed"] + " " + otraVez["existingRooms"]);
        Assert.StartsWith("No queda ningún recinto sin habitación", (string)otraVez["aviso"]);

        // En otro nivel, sin decir el suelo: el más usado; la etiqueta, por su nombre.
        DosRecintos(s, "Nivel 2");
        // Contrapiso is the only floor type placed so far, which makes it the most used.
        var arriba = s.Llamar("create_rooms_and_floors", "{\"levelName\":\"Nivel 2\",\"roomTagTypeName\":\"Etiqueta grande\"}");
        Assert.Equal("No me dijiste tipo de suelo: usé «Contrapiso 50 mm», que es el más usado de este modelo.", (string)arriba["aviso"]);
        Assert.Equal("Nivel 2 Etiqueta de habitación: Etiqueta grande", arriba["tagView"] + " " + arriba["tagType"]);
        Assert.Equal(new[] { "Etiqueta de habitación", "Etiqueta de habitación", "Etiqueta grande", "Etiqueta grande" },
            Todos<RoomTag>(s.Doc).Select(t => t.Name));
    }
}
