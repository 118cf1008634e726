/*
 * Checks the rules the editing tools rely on. Levels whose names round to the same hundredth are
 * told apart by zero-width spaces. Dry runs and calls cut short leave the model exactly as it was,
 * which Foto snapshots prove. The total thickness goes into the structural layer, and bad layer
 * lists are refused. Takeoffs group and filter elements, and project parameters are written to a
 * shared parameter file. Each test opens its own writable server; the takeoff and parameter tests
 * delete their temporary shared-file folder in finally.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using static PriroNix.Tests.Edicion.Edicion;

namespace PriroNix.Tests.Edicion;

/// <summary>
/// Las reglas en las que se apoyan las herramientas de edición: nombres de nivel únicos, ensayos
/// que no tocan el modelo, el espesor de las capas, el metrado y los parámetros de proyecto.
/// </summary>
[Collection("Revit")]
public class ReglasEdicionTests
{
    /// <summary>
    /// A zero-width space, appended once, twice and so on, so names that look alike stay distinct.
    /// </summary>
    const string Invisible = "\u200B";

    [Fact]
    public void NivelesDeLaMismaCentesimaSeDistinguenYUnaCotaQueYaTieneNivelLoRenombra()
    {
        using var s = Abrir();
        var nivel2 = s.Nivel("Nivel 2");
        // 1.5, 1.503 and 1.497 all show as +1.50. In this call they get 0, 1 and 2 invisible
        // suffixes in input order. 4.0004 rounds to the elevation of Nivel 2 and 0 to that of
        // Nivel 1, so both are renamed, not created. The slice drops the "N.P.T. " prefix.
        var r = s.Llamar("create_levels", """{"elevations":[1.5, 1.503, 1.497, 4.0004, 0],"signStyle":"typographic"}""");
        Assert.Equal(new[] { "+1.50m", "+1.50m" + Invisible, "+1.50m" + Invisible + Invisible, "+4.00m", "±0.00m" },
            r["detalle"].Select(d => ((string)d["nombre"])["N.P.T. ".Length..]));
        Assert.Equal(new[] { "creado", "creado", "creado", "renombrado", "renombrado" }, Textos(r["detalle"], "accion"));
        var niveles = Todos<Level>(s.Doc);
        Assert.Equal(5, niveles.Select(l => l.Name).Distinct().Count());
        Assert.Equal("N.P.T. +4.00m", nivel2.Name);
        // Each of the three +1.50 levels got its own plan view.
        Assert.Equal(3, Todos<ViewPlan>(s.Doc).Count(v => v.Name.StartsWith("N.P.T. +1.50m")));

        // A single text elevation of 4.0 matches an existing level, so nothing is created and one
        // level is reported as unchanged.
        var otra = s.Llamar("create_levels", """{"elevations":"4.0"}""");
        Assert.Equal((0, 1), ((int)otra["niveles"], (int)otra["sinCambio"]));
        Assert.Equal(5, Todos<Level>(s.Doc).Count);
        // En texto, la coma entre dos cifras es decimal y la que sigue a un espacio separa.
        var coma = s.Llamar("create_levels", """{"elevations":"4.0, 7,25"}""");
        Assert.Equal(new[] { 4.0, 7.25 }, coma["detalle"].Select(d => (double)d["cota_m"]));
        // The name asked for is already taken, so the level gets another one, and the reply
        // reports the real name.
        var tomado = s.Llamar("create_level", """{"name":"N.P.T. +4.00m","elevation":9}""");
        Assert.Equal(s.El<Level>(tomado["id"]).Name, (string)tomado["nombre"]);
        Assert.NotEqual("N.P.T. +4.00m", (string)tomado["nombre"]);

        // update_levels pasa por la misma regla: en orden de cota, el primero se queda el nombre limpio.
        var ids = niveles.Where(l => l.Name.Contains("1.50")).Select(l => l.Id.Value);
        // Ordered by elevation, 1.497 gets the clean name and 1.5 and 1.503 get one and two
        // suffixes.
        s.Llamar("update_levels", $$"""{"pattern":"Cota {+/-}{cota}m","levelIds":[{{string.Join(",", ids)}}]}""");
        Assert.Equal(new[] { "Cota +1.50m", "Cota +1.50m" + Invisible, "Cota +1.50m" + Invisible + Invisible },
            Todos<Level>(s.Doc).Where(l => l.Name.StartsWith("Cota")).OrderBy(l => l.Elevation).Select(l => l.Name));
    }

    [Fact]
    public void LoQueSoloSeEnsayaOSeCortaDejaElModeloComoEstaba()
    {
        using var s = Abrir();
        var nivel2 = s.Nivel("Nivel 2");
        // The door is hosted in the wall on Nivel 2, so deleting that level later takes both.
        var (muro, puerta) = s.Modelar(d =>
        {
            var m = s.Muro(nivel2, 0, 0, 5, 0);
            var tipo = Todos<FamilySymbol>(d).First(t => t.Category.Name == "Puertas");
            tipo.Activate();
            return (m, d.Create.NewFamilyInstance(new XYZ(2 / FT, 0, 0), tipo, m, StructuralType.NonStructural));
        });
        // The snapshot records every element, parameter value and layer thickness before the trial
        // calls.
        var foto = Foto(s.Doc);

        // Without the typographic style, zero is written as +0.00.
        var niveles = s.Llamar("update_levels", """{"dryRun":true}""");
        Assert.Equal(new[] { "Nivel +0.00m", "Nivel +4.00m" }, Textos(niveles["detalle"], "nombreNuevo"));
        var ensayo = s.Llamar("delete_levels", $$"""{"dryRun":true,"levelIds":[{{nivel2.Id}}]}""");
        // The dry run counts 4 elements that would be lost, 3 of them dragged along besides the
        // level; the real delete below removes the same 4.
        Assert.Equal((4, 3), ((int)ensayo["elementosQueSePerderian"], (int)ensayo["otrosElementosQueArrastraria"]));
        var capas = s.Llamar("set_compound_structure", $$"""{"dryRun":true,"totalWidth":0.3,"typeId":{{muro.WallType.Id}}}""");
        Assert.Equal("capa única a 0.3 m", (string)capas["como"]);
        // With ignoreMissing false, one unknown parameter stops the whole call, so neither the
        // rename nor the "x" is applied.
        var cortado = s.Llamar("set_type_parameters",
            $$"""{"ignoreMissing":false,"newName":"Otro","values":{"Comentarios de tipo":"x","No existe":1},"typeId":{{muro.WallType.Id}}}""");
        Assert.Equal((false, 2), ((bool)cortado["ok"], cortado["detalle"].Count()));
        // An identical snapshot shows that none of the four calls changed the model.
        Assert.Equal(foto, Foto(s.Doc));

        // Borrar de verdad se lleva lo que el ensayo contó; y siempre queda un nivel.
        var borrado = s.Llamar("delete_levels", $$"""{"levelIds":[{{nivel2.Id}}]}""");
        Assert.Equal(4, (int)borrado["elementosBorrados"]);
        Assert.False(muro.IsValidObject || puerta.IsValidObject);
        // Deleting the last remaining level is refused, as are ids that are not levels.
        Assert.Contains("exige que quede al menos uno", s.Error("delete_levels", $$"""{"levelIds":[{{s.Nivel("Nivel 1").Id}}]}"""));
        Assert.Contains("Ninguno de esos Ids es un nivel", s.Error("delete_levels", $$"""{"levelIds":[{{muro.WallType.Id}}]}"""));
    }

    [Fact]
    public void ElEspesorTotalSeAcomodaEnLaCapaEstructuralYLasCapasMalDadasSeRechazan()
    {
        using var s = Abrir();
        // "tres" has layers of 0.015 m finish, 0 m membrane and 0.2 m structure. "una" is the
        // original generic type. "puerta" is the id of a family type, which has no layers.
        var (tres, una, puerta) = s.Modelar(d =>
        {
            Material.Create(d, "Ladrillo");
            Material.Create(d, "Hormigón");
            var generico = Todos<WallType>(d).Single();
            var t = (WallType)generico.Duplicate("Tres capas");
            t.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(new[]
            {
                new CompoundStructureLayer(0.015 / FT, MaterialFunctionAssignment.Finish1, ElementId.InvalidElementId),
                new CompoundStructureLayer(0, MaterialFunctionAssignment.Membrane, ElementId.InvalidElementId),
                new CompoundStructureLayer(0.2 / FT, MaterialFunctionAssignment.Structure, ElementId.InvalidElementId),
            }));
            return (t, generico, Todos<FamilySymbol>(d).First().Id);
        });
        double[] Espesores(WallType t) => t.GetCompoundStructure().GetLayers().Select(c => Math.Round(c.Width * FT, 6)).ToArray();

        var r = s.Llamar("set_compound_structure", $$"""{"totalWidth":0.3,"typeId":{{tres.Id}}}""");
        // Worked example: 0.3 - 0.015 - 0 = 0.285, so the structural layer, number 3, absorbs the
        // change.
        Assert.Equal("la capa 3 (estructura) pasa a 0.285 m para dar 0.3 m en total", (string)r["como"]);
        Assert.Equal(new[] { 0.015, 0, 0.285 }, Espesores(tres));

        string Error(string args) => s.Error("set_compound_structure", args.Replace("ID", tres.Id.ToString()));
        // The other layers already add up to 0.015 m, more than the 0.01 m asked for.
        Assert.Contains("No llego a 0.01 m: las otras capas ya suman 0.015 m.", Error("""{"typeId":ID,"totalWidth":0.01}"""));
        Assert.Contains("tiene que ser mayor que cero", Error("""{"typeId":ID,"totalWidth":0}"""));
        Assert.Contains("Indica 'totalWidth' (metros) o 'layers'.", Error("""{"typeId":ID}"""));
        Assert.Contains("Cada capa necesita 'thickness'", Error("""{"typeId":ID,"layers":[{"function":"estructura","thickness":0}]}"""));
        Assert.Contains("ningún material llamado «Yeso»", Error("""{"typeId":ID,"layers":[{"thickness":0.01,"material":"Yeso"}]}"""));
        // A membrane layer with thickness is refused.
        Assert.Contains("la capa 2 es una membrana", Error("""{"typeId":ID,"layers":[{"thickness":0.2},{"function":"membrana","thickness":0.001}]}"""));
        Assert.Contains("de un muro, suelo, techo o cubierta", s.Error("set_compound_structure", $$"""{"totalWidth":0.1,"typeId":{{puerta}}}"""));
        Assert.Contains("no tiene estructura por capas", s.Error("get_compound_structure", $$"""{"typeId":{{puerta}}}"""));
        // None of the refused calls changed the layers.
        Assert.Equal(new[] { 0.015, 0, 0.285 }, Espesores(tres));

        // A layer list replaces the structure; "ladr" is part of the name "Ladrillo" and still
        // finds it.
        var capas = s.Llamar("set_compound_structure",
            $$"""{"layers":[{"function":"acabado","thickness":0.02,"material":"ladr"},{"function":"estructura","thickness":0.2,"material":"Hormigón"}],"typeId":{{una.Id}}}""");
        // 0.02 + 0.2 = 0.22 m, and the structural layer is index 1, counted from 0.
        Assert.Equal((0.22, 1), ((double)capas["anchuraAhoraM"], (int)capas["compoundStructure"]["capaEstructuralIndice"]));
        Assert.Equal(new[] { "Ladrillo", "Hormigón" }, Textos(capas["compoundStructure"]["capas"], "material"));
        Assert.Equal(new[] { "Ladrillo", "Hormigón" }, una.GetCompoundStructure().GetLayers().Select(c => s.Doc.GetElement(c.MaterialId).Name));
    }

    [Fact]
    public void ElMetradoAgrupaPorTipoFamiliaOParametroYFiltraConTodosLosFiltros()
    {
        using var s = Abrir();
        var ruta = ArchivoCompartidosNuevo();
        try
        {
            var a = s.Modelar(d =>
            {
                // m1 is 5 m on Nivel 1, m2 is 4 m on Nivel 1 and m3 is 4 m on Nivel 2 with a 2.5 m
                // height.
                var (m1, m2, m3) = (s.Muro(s.Nivel("Nivel 1"), 0, 0, 5, 0), s.Muro(s.Nivel("Nivel 1"), 5, 0, 5, 4), s.Muro(s.Nivel("Nivel 2"), 0, 0, 0, 4, 2.5));
                // m2 moves to a new type, so grouping by type splits the walls.
                m2.ChangeTypeId(m1.WallType.Duplicate("Muro 300").Id);
                m2.LookupParameter("Comentarios").Set("vaciado");
                m3.LookupParameter("Comentarios").Set("Vaciado in situ");
                return m1;
            });
            string Filas(string args) => string.Join(" | ", s.Llamar("quantity_takeoff", args)["rows"].Select(f => f["key"] + " " + f["count"] + " " + f["value"]));

            // By type, in meters: Genérico has m1 + m3 = 9 m and "Muro 300" has m2 = 4 m.
            Assert.Equal("Muro básico: Genérico - 200 mm 2 9 | Muro básico: Muro 300 1 4", Filas("""{"category":"Muros","unit":"ml"}"""));
            Assert.Equal("Muro básico 3 13", Filas("""{"category":"Muros","unit":"ml","groupBy":"family"}"""));
            // Volume at 0.2 m thickness: (15 + 12 + 10) m² × 0.2 = 7.4 m³. The category name is
            // accepted in lower case.
            Assert.Equal("Todo 3 7.4", Filas("""{"category":"muros","unit":"m3","groupBy":"none"}"""));
            // With no unit each wall counts 1. "vaciado" and "Vaciado in situ" are separate
            // groups, and m1 has no comment.
            Assert.Equal("(sin valor) 1 1 | vaciado 1 1 | Vaciado in situ 1 1", Filas("""{"category":"Muros","groupBy":"Comentarios"}"""));

            var filtrado = s.Llamar("quantity_takeoff",
                """{"category":"Muros","unit":"m2","where":[{"parameter":"nivel","values":["NIVEL 1"]},{"parameter":"Comentarios","contains":"VACIADO"}]}""");
            Assert.Equal((2, 1, 12.0), ((int)filtrado["notMatchingFilters"], (int)filtrado["measured"], (double)filtrado["total"]));

            // Sin parámetro de masa, los kg salen de un número que se llame «Peso»; quien no lo tiene no entra.
            s.Llamar("create_project_parameter", $$"""{"name":"Peso","dataType":"number","categories":["Muros"],"sharedParameterFile":"{{ruta}}"}""");
            s.Llamar("set_parameter", $$"""{"parameter":"Peso","value":"120","id":{{a.Id}}}""");
            var kilos = s.Llamar("quantity_takeoff", """{"category":"Muros","unit":"kg","groupBy":"level"}""");
            Assert.Equal((120.0, "Peso", 2), ((double)kilos["total"], (string)kilos["source"], (int)kilos["notMeasurable"]));
            Assert.Equal("2 elemento(s) no tienen kg: no entran en el total.", (string)kilos["warning"]);
        }
        finally { BorrarCarpetaDe(ruta); }
    }

    [Fact]
    public void UnParametroDeProyectoQuedaEnElArchivoCompartidoYSeVinculaPorCategorias()
    {
        using var s = Abrir();
        var ruta = ArchivoCompartidosNuevo();
        try
        {
            var muro = s.Modelar(d => s.Muro(s.Nivel("Nivel 1"), 0, 0, 5, 0));
            // Text notes are not offered for binding, while walls are.
            var vinculables = s.Llamar("list_bindable_categories")["categorias"];
            Assert.Contains("OST_Walls", Textos(vinculables, "builtIn"));
            Assert.DoesNotContain("Notas de texto", Textos(vinculables, "nombre"));

            // Categories are accepted by display name or built-in name; "Nada" matches neither and
            // is returned as not resolved.
            var alta = s.Llamar("create_project_parameter",
                $$"""{"name":"Especialidad","dataType":"text","categories":["Muros","OST_Floors","Nada"],"sharedParameterFile":"{{ruta}}"}""");
            Assert.Equal((true, false, ruta), ((bool)alta["creado"], (bool)alta["actualizado"], (string)alta["archivoCompartidos"]));
            Assert.Equal(new[] { "Muros", "Suelos" }, alta["categorias"].Select(c => (string)c));
            Assert.Equal(new[] { "Nada" }, alta["noResueltas"].Select(c => (string)c));
            var lista = s.Llamar("list_project_parameters")["parametros"].Single();
            // The definition is written to the shared file as a tab-separated PARAM line with its
            // GUID.
            Assert.Contains($"PARAM\t{lista["guid"]}\tEspecialidad\t", File.ReadAllText(ruta));
            Assert.Equal((true, "ejemplar", "Texto"), ((bool)lista["compartido"], (string)lista["ambito"], (string)lista["tipoDeDato"]));
            s.Llamar("set_parameter", $$"""{"parameter":"Especialidad","value":"Estructuras","id":{{muro.Id}}}""");
            Assert.Equal("Estructuras", muro.LookupParameter("Especialidad").AsString());

            // Volver a darlo de alta suma categorías (ReInsert); pasarlo de ejemplar a tipo no se deja.
            var mas = s.Llamar("create_project_parameter", """{"name":"Especialidad","dataType":"text","categories":["Puertas"]}""");
            Assert.Equal(new[] { "Muros", "Puertas", "Suelos" }, mas["categorias"].Select(c => (string)c));
            // The parameter cannot be switched from instance to type.
            Assert.Contains("Ya existe como parámetro de ejemplar y Revit no permite cambiarlo a tipo",
                s.Error("create_project_parameter", """{"name":"Especialidad","dataType":"text","categories":["Puertas"],"isInstance":false}"""));
            Assert.Equal(3, s.Llamar("list_project_parameters")["parametros"][0]["categorias"].Count());

            // Otro proyecto abre el mismo archivo y reutiliza la definición (mismo GUID).
            s.App.NewProjectDocument("");
            Assert.False((bool)s.Llamar("create_project_parameter", """{"name":"Especialidad","dataType":"text","categories":["Vistas"]}""")["creado"]);
            Assert.Equal((string)lista["guid"], (string)s.Llamar("list_project_parameters")["parametros"].Single()["guid"]);
        }
        finally { BorrarCarpetaDe(ruta); }
    }
}
