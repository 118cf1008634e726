// Sustituto sencillo de Revit.exe (no es Revit): abre un proyecto nuevo en el sustituto de la API,
// arranca el servicio MCP de ECOS-IA como lo arranca el complemento (IaHost.Registrar), atiende los
// eventos externos en el hilo de la API y las aprobaciones del panel hasta que se cierra su entrada
// estándar y lo apaga.
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using PriroNix.Ia;

var revit = new Application();
revit.NewProjectDocument("");
_ = new UIApplication(revit);   // la aplicación en marcha: la que reciben los eventos externos
PriroNix.App.VersionRevit = revit.VersionNumber;   // lo que el arranque del complemento toma de Revit

IaHost.Registrar();
if (!IaHost.Disponible)
{
    Console.Error.WriteLine("ECOS-IA no arrancó: mira el registro en " + PriroNix.Rutas.ArchivoLog);
    return 1;
}
Console.WriteLine("ECOS-IA listo en " + IaHost.Url + " · " + IaHost.Herramientas + " herramientas. Cierra la entrada (Ctrl+D) para salir.");

// Hace de panel para las aprobaciones: ControlIa publica cada «ia-confirmar» y aquí se contesta con «s» o «n».
string pendiente = null;
void Publicar(string json)
{
    var m = (Dictionary<string, object>)PriroNix.Json.Leer(json);
    if (PriroNix.Json.Txt(m, "tipo") != "ia-confirmar") return;
    pendiente = PriroNix.Json.Txt(m, "id");
    Console.WriteLine("¿Apruebas " + PriroNix.Json.Txt(m, "herramienta") + " " + PriroNix.Json.Txt(m, "detalle") + "? (s/n)");
}
ControlIa.Atender(new() { ["tipo"] = "ia-estado" }, Publicar);   // el primer mensaje del panel: con él ControlIa toma su publicador

// Los eventos externos corren en el hilo de la API del sustituto; aquí se leen las respuestas hasta el cierre.
string linea;
while ((linea = Console.In.ReadLine()) != null)
    if (linea.Trim() is "s" or "n" && Interlocked.Exchange(ref pendiente, null) is string id)
        ControlIa.Atender(new() { ["tipo"] = "ia-aprobar", ["id"] = id, ["ok"] = linea.Trim() == "s" }, Publicar);

IaHost.Apagar();
return 0;
