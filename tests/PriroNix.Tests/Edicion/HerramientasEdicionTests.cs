/*
 * Calls each group of model-editing tools through tools/call on a test server with writing
 * enabled, then checks the JSON reply and what the model holds afterwards. Arguments and replies
 * use meters and display units. Values read from Revit are in feet and are multiplied by FT, then
 * rounded, before they are compared. The groups covered are element creation with parameter
 * changes, batches of levels with their plan views, type duplication and layer thickness, the
 * family editor, and quantity takeoff.
 */
using Autodesk.Revit.DB;
using static PriroNix.Tests.Edicion.Edicion;

namespace PriroNix.Tests.Edicion;

/// <summary>
/// Cada grupo de herramientas que edita el modelo, por tools/call sobre el sustituto de Revit:
/// lo que devuelven y lo que queda en el modelo.
/// </summary>
[Collection("Revit")]
public class HerramientasEdicionTests
{
    [Fact]
    public void EscrituraCreaLosElementosYCambiaParametrosEnUnidadesDePantalla()
    {
        using var s = Abrir();
        // 6.5 m in, Elevation in feet out: times FT, rounded to 6 decimals, gives 6.5 again.
        var azotea = s.El<Level>(s.Llamar("create_level", """{"name":"Azotea","elevation":6.5}""")["id"]);
        Assert.Equal(("Azotea", 6.5), (azotea.Name, Math.Round(azotea.Elevation * FT, 6)));
        // From y = -1 to y = 9 the grid line is 10 m long.
        var eje = s.El<Grid>(s.Llamar("create_grid", """{"start":{"x":0,"y":-1},"end":{"x":0,"y":9},"name":"A"}""")["id"]);
        Assert.Equal(("A", 10.0), (eje.Name, Math.Round(eje.Curve.Length * FT, 6)));

        // "azotea" finds the level named "Azotea", so the level name is matched regardless of
        // case.
        var muro = s.El<Wall>(s.Llamar("create_wall", """{"start":{"x":0,"y":0},"end":{"x":6,"y":0},"height":3,"levelName":"azotea"}""")["id"]);
        Assert.Equal(azotea.Id, muro.LevelId);
        // 6 m shows as "6000", so display values come in millimeters.
        Assert.Equal("6000", muro.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsValueString());
        // No level given puts the floor on "Nivel 1"; a 6 × 4 rectangle gives the 24.00 m².
        var suelo = s.Llamar("create_floor", """{"points":[{"x":0,"y":0},{"x":6,"y":0},{"x":6,"y":4},{"x":0,"y":4}]}""");
        Assert.Equal("Nivel 1", (string)suelo["nivel"]);
        Assert.Equal("24.00 m²", s.El<Floor>(suelo["id"]).get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsValueString());

        // "puer" is part of a category name and still finds the doors.
        var puertas = s.Llamar("list_family_types", """{"category":"puer"}""")["tipos"];
        Assert.Equal(new[] { "Puerta sencilla" }, Textos(puertas, "familia"));
        // With hostId the door goes into the wall, so it is the wall's only insert.
        var puerta = s.El<FamilyInstance>(s.Llamar("place_family_instance",
            $$"""{"location":{"x":2,"y":0,"z":0},"symbolId":{{puertas[0]["id"]}},"hostId":{{muro.Id}}}""")["id"]);
        Assert.Equal(new[] { puerta.Id }, muro.FindInserts(true, false, false, false));
        var ventana = s.El<FamilyInstance>(s.Llamar("place_family_instance",
            """{"symbolName":"0915 x 1220 mm","familyName":"Ventana fija","levelName":"Nivel 2","location":{"x":1,"y":1,"z":0}}""")["id"]);
        Assert.Equal((s.Nivel("Nivel 2").Id, null), (ventana.LevelId, ventana.Host));
        // With no level and no host the instance has an invalid LevelId; y = 3 m is checked in
        // feet.
        var suelta = s.El<FamilyInstance>(s.Llamar("place_family_instance", $$"""{"location":{"x":1,"y":3,"z":0.5},"symbolId":{{puertas[0]["id"]}}}""")["id"]);
        Assert.Equal((ElementId.InvalidElementId, 3.0), (suelta.LevelId, Math.Round(((LocationPoint)suelta.Location).Point.Y * FT, 6)));

        // Cada elemento responde por su cuenta: cambiado, sin ese parámetro o inexistente; y el de solo lectura no se toca.
        var cambio = s.Llamar("set_parameter", $$"""{"ids":[{{muro.Id}},{{puerta.Id}},1],"parameter":"Desfase de base","value":"0.5 m"}""");
        Assert.Equal(1, (int)cambio["cambiados"]);
        Assert.Equal(new[] { "500", "parámetro no encontrado", "no existe" },
            cambio["resultados"].Select(r => (string)(r["valor"] ?? r["motivo"])));
        Assert.Equal(0.5, muro.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble() * FT, 6);
        // Length is read-only: the reply gives the reason and the wall stays at 6000.
        var longitud = s.Llamar("set_parameter", $$"""{"id":{{muro.Id}},"parameter":"Longitud","value":"3000"}""");
        Assert.Equal("parámetro de solo lectura", (string)longitud["resultados"][0]["motivo"]);
        Assert.Equal("6000", muro.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsValueString());

        var planta = s.El<ViewPlan>(s.Llamar("create_floor_plan", """{"levelName":"Azotea","name":"Cubierta"}""")["id"]);
        Assert.Equal(("Cubierta", azotea.Id), (planta.Name, planta.GenLevel.Id));
        var plano = s.El<ViewSheet>(s.Llamar("create_sheet", """{"number":"E-01","name":"Estructuras"}""")["id"]);
        Assert.Equal(("E-01", "Estructuras"), (plano.SheetNumber, plano.Name));
        var nota = s.Llamar("create_text_note", $$"""{"text":"Ver detalle","position":{"x":1,"y":2},"viewId":{{planta.Id}}}""");
        // The reply names the view that holds the note.
        Assert.Equal("Cubierta", (string)nota["vista"]);
        Assert.Equal(("Ver detalle", planta.Id), (s.El<TextNote>(nota["id"]).Text, s.El<TextNote>(nota["id"]).OwnerViewId));
    }

    [Fact]
    public void NivelesPorCotaConSusVistasYPlantillaSeRenombranYSeBorran()
    {
        using var s = Abrir();
        // A template made from the first plan view is the only one that list_plan_view_options
        // returns.
        var plantilla = s.Modelar(d => Todos<ViewPlan>(d).First().CreateViewTemplate());
        var opciones = s.Llamar("list_plan_view_options");
        Assert.Equal(new[] { plantilla.Id.Value }, opciones["viewTemplates"].Select(v => (long)v["id"]));
        Assert.Equal(new[] { "Nivel 1", "Nivel 2" }, Textos(opciones["levels"], "nombre"));

        // Elevations may be numbers or text with a decimal comma ("7,25"). 4 m already has Nivel
        // 2, so it is renamed rather than created. That leaves 2 new levels, each with a plan
        // view, and the template applied to both.
        var r = s.Llamar("create_levels", $$"""{"elevations":[-1.5, 4, "7,25"],"viewTemplateId":{{plantilla.Id}}}""");
        Assert.Equal((2, 1, 2, 2), ((int)r["niveles"], (int)r["renombrados"], (int)r["vistasCreadas"], (int)r["plantillasAplicadas"]));
        Assert.Equal(new[] { "N.P.T. -1.50m", "Nivel 1", "N.P.T. +4.00m", "N.P.T. +7.25m" },
            Todos<Level>(s.Doc).OrderBy(l => l.Elevation).Select(l => l.Name));
        // The +4.00 level is left out of this filter because it is the renamed Nivel 2, not a new
        // level.
        var nuevas = Todos<ViewPlan>(s.Doc).Where(v => v.GenLevel?.Name.StartsWith("N.P.T. ") == true && v.GenLevel.Name != "N.P.T. +4.00m").ToList();
        Assert.Equal(new[] { "N.P.T. -1.50m", "N.P.T. +7.25m" }, nuevas.Select(v => v.Name).Order());
        Assert.All(nuevas, v => Assert.Equal(plantilla.Id, v.ViewTemplateId));

        // El prefijo de cada nivel se conserva; la vista cuyo nombre empieza por la cabecera del nivel la sigue.
        var puesta = s.Llamar("update_levels", """{"signStyle":"typographic"}""");
        Assert.Equal((2, 2, 1), ((int)puesta["nivelesActualizados"], (int)puesta["nivelesSinCambio"], (int)puesta["vistasActualizadas"]));
        Assert.Equal(new[] { "N.P.T. −1.50m", "Nivel ±0.00m", "N.P.T. +4.00m", "N.P.T. +7.25m" },
            Todos<Level>(s.Doc).OrderBy(l => l.Elevation).Select(l => l.Name));
        Assert.Contains("N.P.T. −1.50m", Todos<ViewPlan>(s.Doc).Select(v => v.Name));

        var ultimo = s.Nivel("N.P.T. +7.25m");
        // Deleting the +7.25 level removes two elements, the level and the plan view made with it.
        var borrado = s.Llamar("delete_levels", $$"""{"levelIds":[{{ultimo.Id}}]}""");
        Assert.Equal((1, 2), ((int)borrado["borrados"], (int)borrado["elementosBorrados"]));
        Assert.False(ultimo.IsValidObject);
        Assert.DoesNotContain("N.P.T. +7.25m", Todos<ViewPlan>(s.Doc).Select(v => v.Name));
    }

    [Fact]
    public void TiposSeDuplicanRellenanYCambianDeEspesorSinTocarElOriginal()
    {
        using var s = Abrir();
        // The material is made in the same transaction as the wall so that list_materials can find
        // it later.
        s.Modelar(d => { Material.Create(d, "Hormigón"); return s.Muro(s.Nivel("Nivel 1"), 0, 0, 5, 0); });
        var categorias = s.Llamar("list_type_categories")["categorias"];
        // The first category is Muros, the only one with a placed element.
        Assert.Equal(("Muros", 1), ((string)categorias[0]["name"], (int)categorias[0]["elementosColocados"]));
        Assert.Equal(new[] { "Muros", "Pilares", "Puertas", "Sólido topográfico", "Suelos", "Ventanas" }, Textos(categorias, "name"));
        // The single wall type is reported as the most used and as having layers.
        var original = s.Llamar("list_types", """{"category":"OST_Walls"}""")["tipos_relleno"].Single();
        Assert.True((bool)original["esElMasUsado"] && (bool)original["tieneCapas"]);

        var copia = s.Llamar("duplicate_type", $$"""{"typeId":{{original["id"]}},"newName":"Muro 250"}""");
        var tipo = s.El<WallType>(copia["typeId"]);
        Assert.Equal(("Muro 250", "Muro básico"), (tipo.Name, tipo.FamilyName));
        // "muro 250" differs only in case from the copy, so the call fails and returns the id of
        // the type that already exists.
        var choque = s.Llamar("duplicate_type", """{"typeName":"Genérico - 200 mm","category":"Muros","newName":"muro 250"}""");
        Assert.Equal((false, tipo.Id.Value), ((bool)choque["ok"], (long)choque["existingTypeId"]));
        // useExisting returns that type instead of making a third one, so only two wall types
        // remain.
        var seguir = s.Llamar("duplicate_type", """{"typeName":"Genérico - 200 mm","newName":"Muro 250","useExisting":true}""");
        Assert.Equal((true, tipo.Id.Value), ((bool)seguir["reused"], (long)seguir["typeId"]));
        Assert.Equal(2, Todos<WallType>(s.Doc).Count);

        var parametros = s.Llamar("list_type_parameters", $$"""{"typeId":{{tipo.Id}}}""");
        // Parameters come grouped in folders; «Datos de identidad» holds only the type comments.
        Assert.Equal(new[] { "Comentarios de tipo" }, Textos(parametros["carpetas"].Single(c => (string)c["carpeta"] == "Datos de identidad")["parametros"], "name"));
        Assert.Equal(0.2, (double)parametros["compoundStructure"]["anchuraTotalM"]);
        // One call renames the type and sets a value; the key "comentarios de tipo" is matched
        // regardless of case.
        var relleno = s.Llamar("set_type_parameters", $$"""{"newName":"Muro 250 fachada","values":{"comentarios de tipo":"Fachada"},"typeId":{{tipo.Id}}}""");
        Assert.Equal((true, 1), ((bool)relleno["ok"], (int)relleno["aplicados"]));
        Assert.Equal(("Muro 250 fachada", "Fachada"), (tipo.Name, tipo.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_COMMENTS).AsString()));

        // The new total width changes only the copy; the original type stays at 0.2 m.
        var capas = s.Llamar("set_compound_structure", $$"""{"typeId":{{tipo.Id}},"totalWidth":0.25}""");
        Assert.Equal((0.2, 0.25), ((double)capas["anchuraAntesM"], (double)capas["anchuraAhoraM"]));
        Assert.Equal(0.25, Math.Round(tipo.Width * FT, 6));
        Assert.Equal(0.2, Math.Round(s.El<WallType>(original["id"]).Width * FT, 6));
        Assert.Equal(0.25, (double)s.Llamar("get_compound_structure", $$"""{"typeId":{{tipo.Id}}}""")["compoundStructure"]["capas"][0]["espesorM"]);
        // "HORMIGON" finds "Hormigón", so the filter ignores case and accents.
        Assert.Equal(new[] { "Hormigón" }, Textos(s.Llamar("list_materials", """{"filter":"HORMIGON"}""")["materiales"], "nombre"));
    }

    [Fact]
    public void EditorDeFamiliasGuardaValoresPorTipoYRespetaLasFormulas()
    {
        using var s = Abrir();
        // Family tools refuse to run while a project is the document in use.
        Assert.Contains("es para FAMILIAS", s.Error("fam_list_types"));
        // After this family document is created, the family tools act on it, as the reads through
        // fm below show.
        var fam = s.App.NewFamilyDocument("");
        var fm = fam.FamilyManager;

        s.Llamar("fam_add_parameter", """{"name":"Ancho","dataType":"length"}""");
        s.Llamar("fam_add_parameter", """{"name":"Hojas","dataType":"integer","isInstance":true}""");
        // A parameter name that is taken is refused, whatever data type is asked for.
        Assert.Contains("Ya hay un parámetro", s.Error("fam_add_parameter", """{"name":"Ancho","dataType":"number"}"""));
        // El número JSON vale lo mismo con Revit en una cultura de coma decimal.
        var cultura = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
        // The default thread culture is process-wide, so it is switched to es-ES only for this
        // call and restored in finally.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("es-ES");
        try { Assert.Equal("Tipo 1", (string)s.Llamar("fam_set_parameter_value", """{"parameter":"Ancho","value":0.9}""")["currentType"]); }
        finally { System.Globalization.CultureInfo.DefaultThreadCurrentCulture = cultura; }
        // The new type becomes current, so the 1.2 goes to it and "Tipo 1" keeps 0.9.
        s.Llamar("fam_add_type", """{"name":"120 x 210"}""");
        s.Llamar("fam_set_parameter_value", """{"parameter":"Ancho","value":"1.2"}""");

        var tipos = s.Llamar("fam_list_types");
        Assert.Equal("120 x 210", (string)tipos["currentType"]);
        Assert.Equal(new[] { "Tipo 1", "120 x 210" }, tipos["types"].Select(t => (string)t));
        var ancho = fm.get_Parameter("Ancho");
        Assert.Equal(new[] { 0.9, 1.2 }, fm.Types.Select(t => Math.Round(t.AsDouble(ancho).Value * FT, 6)));
        // The listed value is in display units: 1.2 m shows as "1200".
        Assert.Equal("1200", (string)s.Llamar("fam_list_parameters")["parameters"].Single(p => (string)p["name"] == "Ancho")["value"]);

        using (var t = new Transaction(fam, "Fórmula"))
        {
            // The formula is set directly in a transaction on the family so the tool meets a
            // parameter it did not set itself.
            t.Start();
            fm.SetFormula(fm.get_Parameter("Hojas"), "2");
            t.Commit();
        }
        Assert.Contains("controlado por una fórmula", s.Error("fam_set_parameter_value", """{"parameter":"Hojas","value":3}"""));
        Assert.Equal("2", (string)s.Llamar("fam_list_parameters")["parameters"].Single(p => (string)p["name"] == "Hojas")["formula"]);

        // From y = -1 to y = 1 the plane measures 2 m between its ends.
        var plano = s.El<ReferencePlane>(s.Llamar("fam_create_reference_plane", """{"start":{"x":0,"y":-1},"end":{"x":0,"y":1},"name":"Eje"}""")["id"], fam);
        Assert.Equal(("Eje", 2.0), (plano.Name, Math.Round(plano.BubbleEnd.DistanceTo(plano.FreeEnd) * FT, 6)));
        var solido = s.El<Extrusion>(s.Llamar("fam_create_extrusion", """{"corner1":{"x":0,"y":0},"corner2":{"x":1,"y":0.5},"height":2}""")["id"], fam);
        Assert.Equal((true, 2.0), (solido.IsSolid, Math.Round(solido.EndOffset * FT, 6)));
        // Two corners with the same y enclose no area, so no rectangle can be made.
        Assert.Contains("no forman un rectángulo", s.Error("fam_create_extrusion", """{"corner1":{"x":0,"y":0},"corner2":{"x":1,"y":0},"height":2}"""));
    }

    [Fact]
    public void MetradoDiceQueSePuedeMedirYSumaPorNivel()
    {
        using var s = Abrir();
        // Worked numbers: Nivel 1 has walls of 5 m and 4 m at the default 3 m height, 27 m² in
        // all. Nivel 2 has one 4 m wall 2.5 m high, 10 m². The total is 37 m².
        s.Modelar(d => new[] { s.Muro(s.Nivel("Nivel 1"), 0, 0, 5, 0), s.Muro(s.Nivel("Nivel 1"), 5, 0, 5, 4), s.Muro(s.Nivel("Nivel 2"), 0, 0, 0, 4, 2.5) });

        var opciones = s.Llamar("list_takeoff_parameters", """{"category":"Muros"}""");
        // Only measures flagged available are compared, so the others are left out.
        Assert.Equal(new[] { "und", "m2", "m3", "ml" }, opciones["measures"].Where(m => (bool)m["available"]).Select(m => (string)m["unit"]));
        Assert.Equal("Área", (string)opciones["measures"][1]["source"]);
        var nivel = opciones["parameters"].Single(p => (string)p["name"] == "Nivel")["values"];
        // Each value of Nivel comes with the number of walls that have it: 2 and 1.
        Assert.Equal(new[] { "Nivel 1:2", "Nivel 2:1" }, nivel.Select(v => v["value"] + ":" + v["elements"]));

        var metrado = s.Llamar("quantity_takeoff", """{"category":"Muros","unit":"m2","groupBy":"level"}""");
        Assert.Equal(new[] { "Nivel 1 2 27", "Nivel 2 1 10" }, metrado["rows"].Select(f => f["key"] + " " + f["count"] + " " + f["value"]));
        Assert.Equal((37.0, "Área"), ((double)metrado["total"], (string)metrado["source"]));
        // An unknown unit is refused with a message that names it.
        Assert.Contains("'unit' no vale: pies", s.Error("quantity_takeoff", """{"category":"Muros","unit":"pies"}"""));
    }
}
