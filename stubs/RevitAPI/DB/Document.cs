// Parte del sustituto de la API de Revit: el documento, que guarda el modelo en memoria.
using System.Collections;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB;

/// <summary>
/// Un documento abierto: sus elementos por id (en orden de creación), sus categorías, la vista
/// activa y la selección. Todo cambio pasa por <see cref="Cambio"/>, que lo apunta en la
/// transacción abierta para poder deshacerlo.
/// </summary>
public partial class Document
{
    readonly SortedDictionary<long, Element> _elementos = new();
    long _siguienteId = 300000;
    View _vistaActiva;
    internal Transaction Abierta;
    /// <summary>Mientras se llena la plantilla se puede cambiar el modelo sin transacción.</summary>
    internal bool SinTransaccion;
    internal readonly List<ElementId> Seleccion = new();
    internal readonly List<Workset> Worksets = new();

    internal Document(Application app, string titulo, bool esFamilia)
    {
        Application = app; Title = titulo; IsFamilyDocument = esFamilia;
        Settings = new Settings(new Categories(CategoriasDeFabrica()));
        Settings.Categories.Documento = this;
        Create = new Creation.Document(this);
        ParameterBindings = new BindingMap(this);
        if (esFamilia)
        {
            FamilyCreate = new Creation.FamilyItemFactory(this);
            FamilyManager = new FamilyManager(this);
        }
    }

    public Application Application { get; }
    public string Title { get; internal set; }
    public string PathName { get; internal set; } = "";
    public bool IsFamilyDocument { get; }
    public bool IsWorkshared => Worksets.Count > 0;
    public bool IsLinked { get; internal set; }
    public Settings Settings { get; }
    public Creation.Document Create { get; }
    public Creation.FamilyItemFactory FamilyCreate { get; }
    public FamilyManager FamilyManager { get; }
    public Family OwnerFamily { get; internal set; }
    public BindingMap ParameterBindings { get; }
    public ProjectInfo ProjectInformation => Elementos.OfType<ProjectInfo>().FirstOrDefault();
    public PhaseArray Phases => new PhaseArray(Elementos.OfType<Phase>());
    /// <summary>
    /// Each call gives a fresh Units from its parameterless constructor, unconnected to the
    /// document, whereas Revit returns the document's own unit settings.
    /// </summary>
    public Units GetUnits() => new Units();

    /// <summary>La vista activa; si se borra, la primera vista que quede.</summary>
    public View ActiveView
    {
        get => _vistaActiva != null && _vistaActiva.IsValidObject ? _vistaActiva : Elementos.OfType<View>().FirstOrDefault(v => !v.IsTemplate);
        internal set => _vistaActiva = value;
    }

    public Element GetElement(ElementId id) =>
        id != null && _elementos.TryGetValue(id.Value, out var e) ? e : null;

    /// <summary>
    /// An empty body in this stub, whereas Revit's Regenerate brings the model's elements up to
    /// date after changes made in a transaction.
    /// </summary>
    public void Regenerate() { }

    public ICollection<ElementId> Delete(ElementId id) => Delete(new List<ElementId> { id });

    /// <summary>Borra los elementos y todo lo que depende de ellos; devuelve cada id borrado.</summary>
    public ICollection<ElementId> Delete(ICollection<ElementId> ids)
    {
        var borrar = new HashSet<ElementId>();
        foreach (var id in ids)
        {
            if (GetElement(id) == null) throw new ArgumentException("El elemento " + id + " no existe en el documento.");
            borrar.Add(id);
        }
        for (bool crece = true; crece;)
        {
            var nuevos = Elementos.Where(e => !borrar.Contains(e.Id) && e.Dependencias().Any(borrar.Contains)).ToList();
            nuevos.ForEach(e => borrar.Add(e.Id));
            crece = nuevos.Count > 0;
        }
        foreach (var id in borrar)
        {
            var e = _elementos[id.Value];
            Cambio(() => _elementos[id.Value] = e);
            _elementos.Remove(id.Value);
        }
        return borrar.ToList();
    }

    /// <summary>Avisos del modelo: de momento, muros del mismo nivel que se superponen.</summary>
    public IList<FailureMessage> GetWarnings()
    {
        // Only overlapping walls on one level are reported here, whereas Revit's GetWarnings
        // returns every kind of warning the model holds.
        var muros = Elementos.OfType<Wall>().ToList();
        var avisos = new List<FailureMessage>();
        for (int i = 0; i < muros.Count; i++)
            for (int j = i + 1; j < muros.Count; j++)
                if (muros[i].LevelId == muros[j].LevelId && Wall.SeSuperponen(muros[i], muros[j]))
                    avisos.Add(new FailureMessage(
                        "Los muros resaltados se superponen. Puede que uno de ellos se ignore cuando Revit busque contornos de habitación.",
                        new[] { muros[i].Id, muros[j].Id }));
        return avisos;
    }

    /// <summary>Hace el modelo colaborativo con sus dos conjuntos de trabajo de partida.</summary>
    public void EnableWorksharing(string worksetNameGridLevel, string worksetName)
    {
        if (IsWorkshared) throw new InvalidOperationException("El documento ya es colaborativo.");
        Worksets.Add(new Workset(new WorksetId(0), worksetNameGridLevel, WorksetKind.UserWorkset));
        Worksets.Add(new Workset(new WorksetId(1), worksetName, WorksetKind.UserWorkset));
    }

    /// <summary>
    /// The saveModified argument is ignored in this stub, whereas in Revit true saves a modified
    /// document before it is closed.
    /// </summary>
    public bool Close(bool saveModified = true) => Application.Cerrar(this);

    // ----- solo del sustituto -----

    internal IEnumerable<Element> Elementos => _elementos.Values;

    internal Category Categoria(BuiltInCategory bic) => Settings.Categories.get_Item(bic);

    /// <summary>Apunta cómo deshacer un cambio en la transacción abierta; sin ella, como Revit, se niega.</summary>
    internal void Cambio(Action deshacer)
    {
        if (Abierta != null) Abierta.Apuntar(deshacer);
        else if (!SinTransaccion)
            throw new InvalidOperationException("No se puede modificar el modelo fuera de una transacción.");
    }

    /// <summary>Da id al elemento y lo mete en el modelo.</summary>
    internal T Agregar<T>(T e) where T : Element
    {
        Cambio(() => _elementos.Remove(e.Id.Value));
        e.Document = this;
        e.Id = new ElementId(_siguienteId++);
        _elementos[e.Id.Value] = e;
        return e;
    }

    /// <summary>Un nombre libre: «base», «base (1)», «base (2)»... o, numerando siempre, «base 1», «base 2»...</summary>
    internal string NombreLibre(string baseNombre, Func<Element, bool> compite, bool numerarSiempre = false)
    {
        for (int n = numerarSiempre ? 1 : 0; ; n++)
        {
            string nombre = n == 0 ? baseNombre : numerarSiempre ? (baseNombre + " " + n).Trim() : baseNombre + " (" + n + ")";
            if (!Elementos.Any(e => e.Name == nombre && compite(e))) return nombre;
        }
    }

    static List<Category> CategoriasDeFabrica()
    {
        var m = CategoryType.Model; var a = CategoryType.Annotation;
        Category C(BuiltInCategory b, string n, CategoryType t, bool p = true) => new Category(b, n, t, p);
        return new List<Category>
        {
            C(BuiltInCategory.OST_Walls, "Muros", m), C(BuiltInCategory.OST_Floors, "Suelos", m),
            C(BuiltInCategory.OST_Lines, "Líneas", m, false), C(BuiltInCategory.OST_Toposolid, "Sólido topográfico", m), C(BuiltInCategory.OST_Topography, "Topografía", m),
            C(BuiltInCategory.OST_Mass, "Masa", m), C(BuiltInCategory.OST_Roads, "Carreteras", m), C(BuiltInCategory.OST_Planting, "Plantas", m),
            C(BuiltInCategory.OST_Doors, "Puertas", m), C(BuiltInCategory.OST_Windows, "Ventanas", m),
            C(BuiltInCategory.OST_Rooms, "Habitaciones", m), C(BuiltInCategory.OST_Ceilings, "Techos", m),
            C(BuiltInCategory.OST_Roofs, "Cubiertas", m), C(BuiltInCategory.OST_Columns, "Pilares", m),
            C(BuiltInCategory.OST_StructuralColumns, "Pilares estructurales", m),
            C(BuiltInCategory.OST_StructuralFraming, "Armazón estructural", m),
            C(BuiltInCategory.OST_GenericModel, "Modelos genéricos", m),
            C(BuiltInCategory.OST_RoomSeparationLines, "Líneas de separación de habitación", m, false),
            C(BuiltInCategory.OST_Levels, "Niveles", a), C(BuiltInCategory.OST_Grids, "Rejillas", a),
            C(BuiltInCategory.OST_Views, "Vistas", a), C(BuiltInCategory.OST_Sheets, "Planos", a),
            C(BuiltInCategory.OST_TextNotes, "Notas de texto", a, false),
            C(BuiltInCategory.OST_RoomTags, "Etiquetas de habitación", a, false),
            C(BuiltInCategory.OST_TitleBlocks, "Cartelas", a),
            C(BuiltInCategory.OST_CLines, "Planos de referencia", a, false),
            C(BuiltInCategory.OST_Materials, "Materiales", CategoryType.Internal, false),
            C(BuiltInCategory.OST_ProjectInformation, "Información de proyecto", a),
        };
    }
}

public class FailureMessage
{
    readonly string _texto;
    readonly List<ElementId> _ids;
    internal FailureMessage(string texto, IEnumerable<ElementId> ids) { _texto = texto; _ids = ids.ToList(); }
    public string GetDescriptionText() => _texto;
    /// <summary>
    /// Always Warning in this stub, whereas in Revit each failure message carries its own severity,
    /// which can also be an error.
    /// </summary>
    public FailureSeverity GetSeverity() => FailureSeverity.Warning;
}

public class PhaseArray : ColeccionRevit<Phase>
{
    internal PhaseArray(IEnumerable<Phase> fases) : base(fases) { }
    public Phase get_Item(int i) => Lista[i];
}
