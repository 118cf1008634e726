// Parte del sustituto de la API de Revit: los colectores de elementos y de conjuntos de trabajo.
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Filtra los elementos del documento; se recorre en orden de id.</summary>
public class FilteredElementCollector : IEnumerable<Element>
{
    /// <summary>
    /// Keeps elements owned by this view and every non-view-specific instance, without checking
    /// visibility; Revit returns only the elements visible in the view.
    /// </summary>
    readonly Document _doc;
    readonly List<Func<Element, bool>> _filtros = new();

    public FilteredElementCollector(Document doc) { _doc = doc ?? throw new ArgumentNullException(nameof(doc)); }

    public FilteredElementCollector(Document doc, ElementId vista) : this(doc)
    {
        _filtros.Add(e => e.OwnerViewId == vista || (e.OwnerViewId == ElementId.InvalidElementId && e is not ElementType));
    }

    FilteredElementCollector Con(Func<Element, bool> f) { _filtros.Add(f); return this; }

    public FilteredElementCollector OfClass(Type tipo) => Con(tipo.IsInstanceOfType);
    public FilteredElementCollector OfCategory(BuiltInCategory bic) => Con(e => e.Category?.BuiltInCategory == bic);
    public FilteredElementCollector OfCategoryId(ElementId id) => Con(e => e.Category?.Id == id);
    public FilteredElementCollector WhereElementIsElementType() => Con(e => e is ElementType);
    public FilteredElementCollector WhereElementIsNotElementType() => Con(e => e is not ElementType);

    public int GetElementCount() => this.Count();
    public IList<Element> ToElements() => this.ToList();
    public ICollection<ElementId> ToElementIds() => this.Select(e => e.Id).ToList();

    /// <summary>
    /// With no filter this stub yields every element, whereas Revit throws
    /// InvalidOperationException when an unfiltered collector is iterated.
    /// </summary>
    public IEnumerator<Element> GetEnumerator() =>
        _doc.Elementos.Where(e => _filtros.All(f => f(e))).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class WorksetId : IEquatable<WorksetId>
{
    public WorksetId(int id) { IntegerValue = id; }
    public int IntegerValue { get; }
    public bool Equals(WorksetId o) => o is not null && o.IntegerValue == IntegerValue;
    public override bool Equals(object obj) => Equals(obj as WorksetId);
    public override int GetHashCode() => IntegerValue;
}

public class Workset
{
    internal Workset(WorksetId id, string nombre, WorksetKind tipo) { Id = id; Name = nombre; Kind = tipo; }
    public WorksetId Id { get; }
    public string Name { get; }
    public WorksetKind Kind { get; }
}

public class FilteredWorksetCollector : IEnumerable<Workset>
{
    readonly Document _doc;
    WorksetKind? _tipo;

    public FilteredWorksetCollector(Document doc) { _doc = doc; }
    public FilteredWorksetCollector OfKind(WorksetKind tipo) { _tipo = tipo; return this; }

    public IEnumerator<Workset> GetEnumerator() =>
        _doc.Worksets.Where(w => _tipo == null || w.Kind == _tipo).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
