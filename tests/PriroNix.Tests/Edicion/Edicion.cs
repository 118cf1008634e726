using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;
using PriroNix.Tests.Mcp;

namespace PriroNix.Tests.Edicion;

/// <summary>Lo que comparten las pruebas de las herramientas que editan el modelo.</summary>
internal static class Edicion
{
    public const double FT = 0.3048;

    /// <summary>Un servidor de prueba con «Permitir cambios en el modelo» activado.</summary>
    public static ServidorMcpPrueba Abrir()
    {
        var s = new ServidorMcpPrueba();
        // Without WriteEnabled the editing tools refuse to change the model.
        s.Servidor.WriteEnabled = true;
        return s;
    }

    /// <summary>
    /// The JSON id is cast to long to rebuild the ElementId. Without a doc, the server's document
    /// is used.
    /// </summary>
    public static T El<T>(this ServidorMcpPrueba s, JToken id, Document doc = null) where T : Element =>
        (T)(doc ?? s.Doc).GetElement(new ElementId((long)id));

    public static List<T> Todos<T>(Document doc) where T : Element =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().ToList();

    public static IEnumerable<string> Textos(JToken lista, string campo) => lista.Select(x => (string)x[campo]);

    /// <summary>
    /// Una foto del modelo: cada elemento con su nombre, el valor de cada parámetro y, en los
    /// tipos con capas, sus espesores. Dos fotos iguales son el mismo modelo.
    /// </summary>
    public static string Foto(Document doc) => string.Join("\n", new FilteredElementCollector(doc).Select(e =>
        e.Id + " " + e.Name + " | " +
        string.Join("; ", e.Parameters.Select(p => p.Definition.Name + "=" + p.AsValueString())) +
        ((e as HostObjAttributes)?.GetCompoundStructure() is CompoundStructure cs
            ? " | " + string.Join(" ", cs.GetLayers().Select(c => c.Function + ":" + c.Width + ":" + c.MaterialId))
            : "")));

    /// <summary>Un archivo de parámetros compartidos que todavía no existe, en una carpeta temporal propia.</summary>
    public static string ArchivoCompartidosNuevo() =>
        Path.Combine(Path.GetTempPath(), "prironix-edicion-" + Guid.NewGuid().ToString("N"), "compartidos.txt");

    public static void BorrarCarpetaDe(string archivo)
    {
        // Deletes the whole temporary folder recursively, and does nothing if the file was never
        // written.
        if (Directory.Exists(Path.GetDirectoryName(archivo))) Directory.Delete(Path.GetDirectoryName(archivo), true);
    }
}
