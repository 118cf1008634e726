/*
 * Checks the read-only MCP tools end to end: each test builds a model through ServidorMcpPrueba
 * inside a transaction, calls tools over HTTP JSON-RPC and asserts on the parsed JSON result. Bad
 * input is checked through Error, which expects a tool result with isError set rather than a
 * JSON-RPC error.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace PriroNix.Tests.Mcp;

/// <summary>Las herramientas de lectura de RevitMcpTools sobre un modelo hecho con la API del sustituto.</summary>
[Collection("Revit")]
public class LecturaMcpTests
{
    [Fact]
    public void DocumentosAbiertosEInformacionDeProyecto()
    {
        using var s = new ServidorMcpPrueba();
        // The lambda returns the assigned name so Modelar has a value to return; the second
        // NewProjectDocument then becomes the active document, Proyecto2.
        s.Modelar(d => d.ProjectInformation.Name = "Torre Lima");
        s.App.NewProjectDocument("");

        var docs = s.Llamar("list_open_documents");
        Assert.Equal(2, (int)docs["count"]);
        Assert.Equal("Proyecto2", (string)docs["activeTitle"]);
        Assert.Equal(new[] { false, true }, docs["documents"].Select(d => (bool)d["isActive"]));
        Assert.Equal("Proyecto (sin guardar)", (string)docs["documents"][0]["kind"]);

        // The lowercase "proyecto1" still finds Proyecto1, so the title match ignores case.
        var info = s.Llamar("get_project_info", "{\"documentTitle\":\"proyecto1\"}");
        Assert.Equal("Proyecto1", (string)info["title"]);
        Assert.Equal("Torre Lima", (string)info["projectInformation"]["name"]);
        Assert.Equal("Nivel 1", (string)info["activeView"]);
        Assert.Equal(UnitTypeId.Millimeters.TypeId, (string)info["units"]["length"]);
        Assert.Equal(2, (int)info["counts"]["levels"]);
        // Without documentTitle the tool still answers; the client value is the template's own,
        // never set by the test.
        Assert.Equal("Propietario", (string)s.Llamar("get_project_info")["projectInformation"]["client"]);
    }

    [Fact]
    public void NivelesFasesConjuntosDeTrabajoYCategorias()
    {
        using var s = new ServidorMcpPrueba();
        s.Modelar(d =>
        {
            // 3 m is turned into the API's feet here; list_levels converts back, giving 3.0 in
            // elevationMeters.
            Level.Create(d, 3 / 0.3048).Name = "Azotea";
            s.Muro(s.Nivel("Nivel 1"), 0, 0, 5, 0);
            return s.Muro(s.Nivel("Nivel 1"), 5, 0, 5, 4);
        });

        var niveles = s.Llamar("list_levels");
        // Azotea, created last, is listed between the template's two levels, so the list does not
        // follow creation order.
        Assert.Equal(new[] { "Nivel 1", "Azotea", "Nivel 2" }, niveles["levels"].Select(l => (string)l["name"]));
        Assert.Equal(3.0, (double)niveles["levels"][1]["elevationMeters"]);
        Assert.Equal(new[] { "Existente", "Construcción nueva" }, s.Llamar("list_phases")["phases"].Select(p => (string)p["name"]));

        Assert.False((bool)s.Llamar("list_worksets")["isWorkshared"]);
        s.Doc.EnableWorksharing("Niveles y rejillas compartidos", "Conjunto de trabajo1");
        var conjuntos = s.Llamar("list_worksets");
        Assert.Equal(new[] { "Niveles y rejillas compartidos", "Conjunto de trabajo1" }, conjuntos["worksets"].Select(w => (string)w["name"]));

        var categorias = s.Llamar("list_categories")["categories"];
        Assert.Equal("Niveles", (string)categorias[0]["category"]);
        // Three levels: the template's two plus Azotea.
        Assert.Equal(3, (int)categorias[0]["count"]);
        Assert.Equal(2, (int)categorias.Single(c => (string)c["category"] == "Muros")["count"]);
    }

    [Fact]
    public void ListarElementosPorCategoriaYPaginasYUnElementoConSusErrores()
    {
        using var s = new ServidorMcpPrueba();
        var muros = s.Modelar(d => new[] { s.Muro(s.Nivel("Nivel 1"), 0, 0, 5, 0), s.Muro(s.Nivel("Nivel 1"), 5, 0, 5, 4), s.Muro(s.Nivel("Nivel 2"), 0, 0, 0, 4) });

        // "MURO" still selects the walls, so the category filter accepts another case and part of
        // the name; offset 1 with limit 2 over three walls returns the second and third while
        // total stays 3.
        var pagina = s.Llamar("list_elements", "{\"category\":\"MURO\",\"limit\":2,\"offset\":1}");
        Assert.Equal(3, (int)pagina["total"]);
        Assert.Equal(2, (int)pagina["returned"]);
        Assert.Equal(muros.Skip(1).Select(m => m.Id.Value), pagina["elements"].Select(e => (long)e["id"]));
        Assert.All(pagina["elements"], e => Assert.Equal("Genérico - 200 mm", (string)e["type"]));
        // With no category every listed element counts: 8, five more than the walls.
        Assert.Equal(8, (int)s.Llamar("list_elements")["total"]);

        var muro = s.Llamar("get_element", "{\"id\":" + muros[0].Id.Value + "}");
        Assert.Equal("Muros", (string)muro["category"]);
        var parametros = muro["parameters"].ToDictionary(p => (string)p["name"]);
        // Values come as text in the project's millimetres: a 5 m wall gives "5000", and 5 m by 3
        // m gives "15.00 m²".
        Assert.Equal("5000", (string)parametros["Longitud"]["value"]);
        Assert.True((bool)parametros["Longitud"]["readOnly"]);
        Assert.Equal("Nivel 1", (string)parametros["Restricción de base"]["value"]);
        Assert.Equal("3000", (string)parametros["Altura desconectada"]["value"]);
        Assert.Equal("15.00 m²", (string)parametros["Área"]["value"]);

        Assert.Contains("No hay un documento abierto que coincida con 'Otro'", s.Error("get_element", "{\"id\":1,\"documentTitle\":\"Otro\"}"));
        Assert.Contains("Falta el argumento 'id'", s.Error("get_element"));
        Assert.Contains("No existe ningún elemento con Id 999999999", s.Error("get_element", "{\"id\":999999999}"));
    }

    [Fact]
    public void SeleccionVistasYSaludDelModelo()
    {
        using var s = new ServidorMcpPrueba();
        var muros = s.Modelar(d =>
        {
            // The view template is made so the check below shows list_views leaves it out: only
            // the two plans are listed.
            d.ActiveView.CreateViewTemplate();
            return new[] { s.Muro(s.Nivel("Nivel 1"), 0, 0, 5, 0), s.Muro(s.Nivel("Nivel 1"), 3, 0, 8, 0), s.Muro(s.Nivel("Nivel 1"), 0, 0, 0, 4) };
        });
        new UIDocument(s.Doc).Selection.SetElementIds(new[] { muros[0].Id, muros[2].Id });

        var seleccion = s.Llamar("get_selection");
        Assert.Equal(new[] { muros[0].Id.Value, muros[2].Id.Value }, seleccion["elements"].Select(e => (long)e["id"]));
        Assert.All(seleccion["elements"], e => Assert.Equal("Muros", (string)e["category"]));

        var vistas = s.Llamar("list_views");
        Assert.Equal(new[] { "Nivel 1", "Nivel 2" }, vistas["views"].Select(v => (string)v["name"]));
        Assert.All(vistas["views"], v => Assert.Equal(("FloorPlan", 100), ((string)v["viewType"], (int)v["scale"])));

        var salud = s.Llamar("model_health");
        // Only the first two walls share a stretch, x from 3 to 5 m on y = 0, so there is one
        // overlap warning; the third wall meets the first only at the origin.
        Assert.Equal(1, (int)salud["warnings"]["count"]);
        Assert.Contains("se superponen", (string)salud["warnings"]["groups"][0]["warning"]);
        Assert.Equal(4, (int)salud["counts"]["families"]);
        Assert.Equal(2, (int)salud["counts"]["views"]);
        Assert.Equal(0, (int)salud["counts"]["sheets"]);
    }
}
