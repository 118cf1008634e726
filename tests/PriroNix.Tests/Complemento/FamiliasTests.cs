using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix.Tests.Complemento;

/// <summary>CargadorFamilia en el hilo de Revit: cargar y colocar, crear proyecto o familia, descartar y fallar.</summary>
[Collection("Revit")]
public class FamiliasTests
{
    [Fact]
    public void CargaYColocaCreaProyectoYFamiliaDescartaYFalla()
    {
        using var s = new ComplementoPrueba();
        var cargador = new CargadorFamilia(new global::PriroNix.Puente("2026") { Publicar = s.Publicar });
        cargador.Evento = ExternalEvent.Create(cargador);
        void Pedir(string id, AccionPedido accion, string nombre, string ruta, bool colocar = true)
        {
            cargador.Encolar(new PedidoFamilia { Id = id, Accion = accion, Nombre = nombre, Ruta = ruta, Colocar = colocar, Clase = "modelo" });
            // Each request must be accepted by Revit; otherwise the later waits would time out
            // instead of failing here.
            Assert.Equal(ExternalEventRequest.Accepted, cargador.Evento.Raise());
        }
        string Archivo(string nombre)
        {
            var ruta = Path.Combine(CasaDePrueba.Home, nombre);
            // Only the file's existence and name matter here. The family name below comes from the
            // file name, not from Nombre.
            File.WriteAllBytes(ruta, new byte[1024]);
            return ruta;
        }

        string rfa = Archivo("Silla de oficina.rfa");
        Pedir("f1", AccionPedido.CargarFamilia, "Silla", rfa);
        Assert.Equal("f1", s.Esperar("cargada")["id"]);
        var tipo = s.De<FamilySymbol>().Single(t => t.FamilyName == "Silla de oficina");
        Assert.True(tipo.IsActive);
        // Colocar = true asks Revit to start placing the loaded type, and the type is activated
        // first.
        Assert.Equal(tipo.Id, s.Doc.ColocacionPedida);

        // Otra vez la misma: ya está en el proyecto y se usa esa.
        s.Doc.ColocacionPedida = null;
        // ColocacionPedida was cleared just before, so a null here proves colocar: false skipped
        // placement.
        Pedir("f2", AccionPedido.CargarFamilia, "Silla", rfa, colocar: false);
        Assert.Equal("f2", s.Esperar("cargada")["id"]);
        // Loading the same file again reuses the family already in the project and does not
        // duplicate it.
        Assert.Single(s.De<Family>(), f => f.Name == "Silla de oficina");
        Assert.Null(s.Doc.ColocacionPedida);

        // Un pedido descartado no llega a Revit; el siguiente, con un archivo que no existe, da error.
        cargador.Encolar(new PedidoFamilia { Id = "f3", Accion = AccionPedido.CargarFamilia, Ruta = rfa });
        // A request discarded before Raise never reaches Revit, so the next error belongs to f4.
        cargador.Descartar("f3");
        Pedir("f4", AccionPedido.CargarFamilia, "Mesa", Path.Combine(CasaDePrueba.Home, "no existe.rfa"));
        var error = s.Esperar("error");
        Assert.Equal("f4", error["id"]);
        Assert.StartsWith("Revit no pudo cargar la familia: ", (string)error["mensaje"]);

        // Un proyecto con la plantilla: se guarda en Documentos/PRIRONIX/Proyectos con nombre libre y queda abierto.
        string rte = Archivo("Plantilla.rte");
        // The second project with the same name must not overwrite the first; it gets " (2)".
        foreach (var (id, archivo) in new[] { ("p1", "Casa Lima.rvt"), ("p2", "Casa Lima (2).rvt") })
        {
            Pedir(id, AccionPedido.NuevoProyecto, "Casa Lima", rte);
            var r = s.Esperar("cargada");
            Assert.Equal(id, r["id"]);
            Assert.Contains("«" + archivo + "»", (string)r["mensaje"]);
            Assert.True(File.Exists(Path.Combine(CasaDePrueba.Documentos, "PRIRONIX", "Proyectos", archivo)));
            // The new project stays open as the active document.
            Assert.Equal(Path.GetFileNameWithoutExtension(archivo), s.UiApp.ActiveUIDocument.Document.Title);
        }

        // Una familia con la plantilla de familia, en Documentos/PRIRONIX/Familias.
        Pedir("n1", AccionPedido.NuevaFamilia, "Mesa redonda", Archivo("Modelo genérico métrico.rft"));
        Assert.Equal("n1", s.Esperar("cargada")["id"]);
        var familia = s.UiApp.ActiveUIDocument.Document;
        Assert.True(familia.IsFamilyDocument);
        Assert.Equal(Path.Combine(CasaDePrueba.Documentos, "PRIRONIX", "Familias", "Mesa redonda.rfa"), familia.PathName);

        // Sin proyecto activo (la familia está delante) no se carga nada.
        Pedir("f5", AccionPedido.CargarFamilia, "Silla", rfa);
        // The family created in the previous step is in front, so loading a family must refuse and
        // ask for a project.
        Assert.Contains("Abre un proyecto", (string)s.Esperar("error")["mensaje"]);
    }
}
