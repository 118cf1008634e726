// Sustituto sencillo de Revit.exe (no es Revit): abre un proyecto nuevo en el sustituto de la API,
// arranca el servicio MCP de ECOS-IA como lo arranca el complemento (IaHost.Registrar), atiende los
// eventos externos en el hilo de la API hasta que se cierra su entrada estándar y lo apaga.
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

// Los eventos externos corren en el hilo de la API del sustituto; aquí solo se espera el cierre.
while (Console.In.ReadLine() != null) { }

IaHost.Apagar();
return 0;
