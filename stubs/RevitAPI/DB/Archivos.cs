// Parte del sustituto de la API de Revit: guardar y abrir modelos, cargar familias y lo que se
// le pide al usuario con el ratón. El sustituto no sabe leer archivos de Revit: un modelo guardado
// se queda en memoria junto a la ruta que se le dio, y una familia cargada toma el nombre del archivo.
using Autodesk.Revit.DB;

namespace Autodesk.Revit.DB
{
    public partial class Document
    {
        /// <summary>El tipo que se pidió colocar con el ratón (PostRequestForElementTypePlacement), o null.</summary>
        internal ElementId ColocacionPedida;

        /// <summary>Guarda el modelo en una ruta nueva (un archivo que diga qué es); su título pasa a ser el nombre del archivo.</summary>
        public void SaveAs(string filepath)
        {
            if (File.Exists(filepath)) throw new InvalidOperationException("Ya existe el archivo " + filepath + ".");
            File.WriteAllText(filepath, "Modelo del sustituto de Revit: «" + Title + "» (queda en memoria mientras dure el proceso).");
            PathName = Path.GetFullPath(filepath);
            Title = Path.GetFileNameWithoutExtension(filepath);
            Application.Guardados[PathName] = this;
        }

        /// <summary>
        /// Carga una familia (.rfa) en el proyecto, con un tipo que se llama como ella. Como Revit,
        /// devuelve false (y ninguna familia) si ya había una con ese nombre.
        /// </summary>
        public bool LoadFamily(string filename, out Family family)
        {
            family = null;
            if (IsFamilyDocument) throw new InvalidOperationException("Las familias se cargan en un proyecto.");
            if (!File.Exists(filename)) throw new ArgumentException("No existe el archivo " + filename + ".");
            string nombre = Path.GetFileNameWithoutExtension(filename);
            if (Elementos.OfType<Family>().Any(f => f.Name == nombre)) return false;
            family = Agregar(new Family(nombre, BuiltInCategory.OST_GenericModel));
            Agregar(new FamilySymbol(family, nombre));
            return true;
        }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public partial class Application
    {
        /// <summary>Los modelos guardados en este proceso, por su ruta completa.</summary>
        internal readonly Dictionary<string, Document> Guardados = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Vuelve a abrir un modelo guardado (si ya estaba abierto, lo pasa al frente como activo).</summary>
        internal Document Reabrir(string ruta)
        {
            if (!Guardados.TryGetValue(Path.GetFullPath(ruta), out var doc) || !File.Exists(ruta))
                throw new InvalidOperationException("El sustituto de Revit solo abre los modelos que guardó él mismo: " + ruta);
            _documentos.Remove(doc);
            return Abrir(doc);
        }
    }
}

namespace Autodesk.Revit.UI
{
    public partial class UIApplication
    {
        public UIDocument OpenAndActivateDocument(string fileName) => new UIDocument(Application.Reabrir(fileName));
    }

    public partial class UIDocument
    {
        /// <summary>Empieza la colocación de un tipo con el ratón al volver a Revit; aquí solo se anota.</summary>
        public void PostRequestForElementTypePlacement(ElementType elementType)
        {
            if (elementType?.Document != Document) throw new ArgumentException("El tipo no es de este documento.");
            Document.ColocacionPedida = elementType.Id;
        }

        /// <summary>Acercar la vista a unos elementos: inerte.</summary>
        public void ShowElements(ElementId elementId)
        {
            if (Document.GetElement(elementId) == null) throw new ArgumentException("El elemento no existe.");
        }
    }
}
