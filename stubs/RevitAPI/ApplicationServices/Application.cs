// Parte del sustituto de la API de Revit: la aplicación, sus documentos abiertos y el archivo de parámetros compartidos.
using System.Collections;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.ApplicationServices;

/// <summary>
/// La aplicación Revit. En el sustituto se crea con <c>new Application()</c> (en Revit la da el
/// propio programa); el documento activo es el último que se creó y sigue abierto.
/// </summary>
public partial class Application
{
    readonly List<Document> _documentos = new();
    int _proyectos, _familias;

    public DocumentSet Documents => new DocumentSet(_documentos);
    public string VersionNumber => "2026";
    public double ShortCurveTolerance => Curve.TolCorta;
    public Creation.Application Create { get; } = new Creation.Application();
    public string SharedParametersFilename { get; set; } = "";

    /// <summary>El archivo de parámetros compartidos configurado; null si no hay o no existe.</summary>
    public DefinitionFile OpenSharedParameterFile() =>
        string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename) ? null : new DefinitionFile(SharedParametersFilename);

    /// <summary>Un proyecto nuevo con el contenido de una plantilla por defecto (la ruta de la plantilla no se lee).</summary>
    public Document NewProjectDocument(string templateFileName)
    {
        var doc = new Document(this, "Proyecto" + ++_proyectos, false);
        PlantillaDeProyecto.Llenar(doc);
        return Abrir(doc);
    }

    /// <summary>Un documento de familia nuevo (modelo genérico) con su vista «Nivel de referencia».</summary>
    public Document NewFamilyDocument(string templateFileName)
    {
        var doc = new Document(this, "Familia" + ++_familias, true);
        doc.SinTransaccion = true;
        doc.OwnerFamily = doc.Agregar(new Family(doc.Title, BuiltInCategory.OST_GenericModel));
        doc.ActiveView = doc.Agregar(new ViewPlan(ViewType.FloorPlan) { Name = "Nivel de referencia" });
        doc.SinTransaccion = false;
        return Abrir(doc);
    }

    internal Document Activo => _documentos.LastOrDefault(d => !d.IsLinked);

    internal bool Cerrar(Document doc) => _documentos.Remove(doc);

    Document Abrir(Document doc)
    {
        _documentos.Add(doc);
        return doc;
    }
}

public class DocumentSet : ColeccionRevit<Document>
{
    internal DocumentSet(IEnumerable<Document> docs) : base(docs) { }
}
