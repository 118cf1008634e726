/*
 * Checks a texture loader end to end against a local web server: it downloads a zip package, picks
 * out the map images by their file names, builds a named material and, when something is selected,
 * paints it. Web serves four packages for the whole class. Aplicar sends one request through the
 * loader and waits for the reply that carries the same id. Mapa reads back which file, or which
 * integer, is wired into a given property of the material's appearance.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;

namespace PriroNix.Tests.Complemento;

/// <summary>CargadorTextura: descarga un paquete de mapas de un servidor en loopback, los reconoce y arma el material.</summary>
[Collection("Revit")]
public class TexturasTests
{
    /// <summary>
    /// Each package covers one case: full physical maps plus a text file, generic maps under other
    /// suffixes, one photo with no map suffix, and a package with no image at all.
    /// </summary>
    static readonly Puente.EndpointPrueba Web = Archivos.Servir(new Dictionary<string, byte[]>
    {
        ["piedra.zip"] = Archivos.Zip("Piedra/piedra_col.jpg", "Piedra/piedra_rough.jpg", "Piedra/piedra_nor_gl.png", "Piedra/leeme.txt"),
        ["ladrillo.zip"] = Archivos.Zip("Ladrillo_Diff.PNG", "ladrillo_disp.png", "ladrillo_bump.jpg", "ladrillo_ao.jpg", "notas.txt"),
        ["foto.zip"] = Archivos.Zip("foto.jpg"),
        ["vacia.zip"] = Archivos.Zip("leeme.txt"),
    });

    /// <summary>
    /// The reply type defaults to success; error cases pass "error" and still expect the same "t-"
    /// id back.
    /// </summary>
    static async Task<Dictionary<string, object>> Aplicar(ComplementoPrueba s, string nombre, string url, string respuesta = "textura-aplicada")
    {
        var texturas = new CargadorTextura(s.Publicar);
        // The event is bound to this same loader before Preparar, so the prepared work runs in the
        // loader's own Execute.
        texturas.Evento = ExternalEvent.Create(texturas);
        await texturas.Preparar(new Dictionary<string, object> { ["tipo"] = "cargar-textura", ["id"] = "t-" + nombre, ["nombre"] = nombre, ["url"] = url, ["resolucion"] = "2K" });
        var r = s.Esperar(respuesta);
        Assert.Equal("t-" + nombre, r["id"]);
        return r;
    }

    // El mapa conectado a una propiedad de la apariencia del material: la ruta del archivo o un entero.
    static object Mapa(ComplementoPrueba s, string material, string propiedad, string clave)
    {
        // The material name is a fixed prefix plus the requested name; Single needs each test to
        // use a name only once per session.
        var mat = s.De<Material>().Single(m => m.Name == "EcosFlip · " + material);
        var apariencia = ((AppearanceAssetElement)s.Doc.GetElement(mat.AppearanceAssetId)).GetRenderingAsset();
        // Only the file name is compared, because the full path depends on where the download
        // lands.
        return apariencia.FindByName(propiedad).GetSingleConnectedAsset().FindByName(clave) switch
        {
            AssetPropertyString t => Path.GetFileName(t.Value),
            AssetPropertyInteger n => n.Value,
            var x => x,
        };
    }

    [Fact]
    public async Task DescargaReconoceArmaElMaterialFisicoYPintaLaSeleccion()
    {
        using var s = new ComplementoPrueba();
        var muro = s.Modelar(d => Wall.Create(d, Line.CreateBound(XYZ.Zero, new XYZ(10, 0, 0)),
            s.De<WallType>()[0].Id, s.Nivel("Nivel 1").Id, 10, 0, false, false));
        // The wall is selected beforehand, so the reply reports it as painted: one element with
        // six faces.
        s.UiApp.ActiveUIDocument.Selection.SetElementIds(new List<ElementId> { muro.Id });

        var r = await Aplicar(s, "Piedra gris", Web.Url + "piedra.zip");
        Assert.Equal("Material «EcosFlip · Piedra gris» aplicado a 1 elemento(s) (6 caras).", r["mensaje"]);
        // Rough and normal maps present give the physical properties (opaque_albedo,
        // surface_roughness, surface_normal); the text file is left out.
        Assert.True(s.De<Material>().Single(m => m.Name == "EcosFlip · Piedra gris").UseRenderAppearanceForShading);
        Assert.Equal("piedra_col.jpg", Mapa(s, "Piedra gris", "opaque_albedo", "unifiedbitmap_Bitmap"));
        Assert.Equal("piedra_rough.jpg", Mapa(s, "Piedra gris", "surface_roughness", "unifiedbitmap_Bitmap"));
        Assert.Equal("piedra_nor_gl.png", Mapa(s, "Piedra gris", "surface_normal", "bumpmap_Bitmap"));
        Assert.Equal(1, Mapa(s, "Piedra gris", "surface_normal", "bumpmap_Type"));

        // An ftp link is refused, an image-less package is reported as such, and a missing file
        // passes on the server's 404.
        var error = await Aplicar(s, "Lejana", "ftp://127.0.0.1/piedra.zip", "error");
        Assert.Equal("El enlace de la textura no es válido. Vuelve a pulsar Aplicar.", error["mensaje"]);
        error = await Aplicar(s, "Vacía", Web.Url + "vacia.zip", "error");
        Assert.Equal("El paquete de la textura no trae imágenes.", error["mensaje"]);
        error = await Aplicar(s, "Perdida", Web.Url + "no-esta.zip", "error");
        Assert.Equal("El servidor no entregó la textura (código 404).", error["mensaje"]);
    }

    [Fact]
    public async Task ReconoceLosMapasPorSuNombre()
    {
        using var s = new ComplementoPrueba();

        // Sin rugosidad ni normal: apariencia Genérica; el color es _diff_ y el relieve, _disp_ (altura antes que bump).
        var r = await Aplicar(s, "Ladrillo", Web.Url + "ladrillo.zip");
        Assert.StartsWith("Material «EcosFlip · Ladrillo» listo: selecciona elementos", (string)r["mensaje"]);
        // The package has "Ladrillo_Diff.PNG", but the stored file ends in ".png".
        Assert.Equal("Ladrillo_Diff.png", Mapa(s, "Ladrillo", "generic_diffuse", "unifiedbitmap_Bitmap"));
        Assert.Equal("ladrillo_disp.png", Mapa(s, "Ladrillo", "generic_bump_map", "unifiedbitmap_Bitmap"));

        // Una sola imagen sin nombre de mapa hace de color.
        await Aplicar(s, "Foto", Web.Url + "foto.zip");
        Assert.Equal("foto.jpg", Mapa(s, "Foto", "generic_diffuse", "unifiedbitmap_Bitmap"));

        // Dos texturas con el evento aún pendiente: un solo Execute aplica las dos.
        var texturas = new CargadorTextura(s.Publicar) { Evento = EventoPendiente.Crear() };
        foreach (var nombre in new[] { "Foto 2", "Piedra 2" })
            await texturas.Preparar(new Dictionary<string, object> { ["tipo"] = "cargar-textura", ["id"] = "t-" + nombre, ["nombre"] = nombre, ["url"] = Web.Url + "foto.zip", ["resolucion"] = "2K" });
        texturas.Execute(s.UiApp);
        Assert.Equal(("t-Foto 2", "t-Piedra 2"), (s.Esperar("textura-aplicada", 1)["id"], s.Esperar("textura-aplicada", 1)["id"]));
    }
}
