using Autodesk.Revit.UI;

namespace PriroNix.Tests.Complemento;

/// <summary>ConversorDwg: el DXF de EcosMapper pasa por un documento aparte de Revit y sale como DWG en Documentos.</summary>
[Collection("Revit")]
public class DwgTests
{
    // Metros, como los dibuja EcosMapper: una curva de nivel recta y el arco de una vía.
    const string Dxf = "0\nSECTION\n2\nENTITIES\n" +
                       "0\nLINE\n8\nCURVAS\n10\n0\n20\n0\n11\n10\n21\n0\n" +
                       "0\nARC\n8\nVIAS\n10\n5\n20\n5\n40\n2\n50\n0\n51\n90\n" +
                       "0\nENDSEC\n0\nEOF\n";

    /// <summary>
    /// Two runs with the same name prove that a second DWG never overwrites the first. A damaged
    /// DXF must be rejected. Queued requests must be delivered after one Execute. A rejected Raise
    /// must not leave its request queued.
    /// </summary>
    [Fact]
    public void ConvierteElDxfEnDwgConNombreLibreYRechazaElIncompleto()
    {
        using var s = new ComplementoPrueba();
        var conversor = new ConversorDwg(s.Publicar);
        conversor.Evento = ExternalEvent.Create(conversor);
        void Pedir(string id, string dxf) => conversor.Pedir(new Dictionary<string, object> { ["tipo"] = "convertir-dwg", ["id"] = id, ["nombre"] = "Lote 5", ["dxf"] = dxf });

        string carpeta = Path.Combine(CasaDePrueba.Documentos, "PRIRONIX", "EcosMapper");
        // The second request uses the same "Lote 5" name while the first DWG still exists, so it
        // gets the " (2)" suffix.
        foreach (var (id, archivo) in new[] { ("d1", "Lote 5.dwg"), ("d2", "Lote 5 (2).dwg") })
        {
            Pedir(id, Dxf);
            Assert.Equal(id, s.Esperar("dwg-creando")["id"]);
            var listo = s.Esperar("dwg-listo");
            Assert.Equal((id, Path.Combine(carpeta, archivo)), (listo["id"], listo["ruta"]));
            Assert.EndsWith("EcosMapper › " + archivo, (string)listo["mensaje"]);
        }

        // AutoCAD 2013, en milímetros, con las capas del DXF.
        var dwg = File.ReadAllText(Path.Combine(carpeta, "Lote 5.dwg"));
        Assert.Contains("$ACADVER\n1\nAC1027\n9\n$INSUNITS\n70\n4\n", dwg);
        // The metres in the DXF become millimetres, scaled by 1000: the line end at x = 10 is
        // written as 10000.
        Assert.Contains("0\nLINE\n8\nCURVAS\n10\n0\n20\n0\n11\n10000\n21\n0\n", dwg);
        // Centre 5 becomes 5000 and radius 2 becomes 2000. The start and end angles, 0 and 90, are
        // not lengths and stay as they are.
        Assert.Contains("0\nARC\n8\nVIAS\n10\n5000\n20\n5000\n40\n2000\n50\n0\n51\n90\n", dwg);
        Assert.EndsWith("0\nEOF\n", dwg);
        // Only the test project is still open, so the separate conversion document was not left
        // behind.
        Assert.Single(s.App.Documents);   // el documento aparte ya se cerró

        // Cutting the EOF marker short must count as an incomplete drawing, not produce a partial
        // DWG.
        Pedir("d3", Dxf.Replace("EOF", "EO"));
        var error = s.Esperar("error");
        Assert.Equal(("d3", "El dibujo llegó incompleto. Vuelve a pulsar DWG."), (error["id"], error["mensaje"]));

        // Dos pedidos con el evento aún pendiente: Revit corre un solo Execute y salen los dos.
        conversor = new ConversorDwg(s.Publicar) { Evento = EventoPendiente.Crear() };
        Pedir("d4", Dxf);
        Pedir("d5", Dxf);
        // With the event left pending, Raise never runs the handler, so this single manual Execute
        // must drain both queued requests in order.
        conversor.Execute(s.UiApp);
        Assert.Equal(("d4", "d5"), (s.Esperar("dwg-listo", 1)["id"], s.Esperar("dwg-listo", 1)["id"]));

        // Revit rechaza la orden: se avisa y no queda en cola para el pedido siguiente.
        conversor = new ConversorDwg(s.Publicar);
        conversor.Evento = ExternalEvent.Create(conversor);
        // A disposed event makes Raise fail. That must report an error for d6, and d7 must then
        // come out alone.
        conversor.Evento.Dispose();
        Pedir("d6", Dxf);
        Assert.Equal("d6", s.Esperar("error")["id"]);
        conversor.Evento = ExternalEvent.Create(conversor);
        Pedir("d7", Dxf);
        Assert.Equal("d7", s.Esperar("dwg-listo")["id"]);
    }
}
