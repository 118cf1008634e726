// Parte del sustituto de la API de Revit: parámetros de proyecto (vínculos a categorías) y el archivo de parámetros compartidos.
using System.Collections;
using System.Text;

namespace Autodesk.Revit.DB;

public abstract class Binding { }

public abstract class ElementBinding : Binding
{
    protected ElementBinding(CategorySet categorias) { Categories = categorias ?? new CategorySet(); }
    public CategorySet Categories { get; set; }
}

public class InstanceBinding : ElementBinding
{
    public InstanceBinding() : this(null) { }
    public InstanceBinding(CategorySet categorias) : base(categorias) { }
}

public class TypeBinding : ElementBinding
{
    public TypeBinding() : this(null) { }
    public TypeBinding(CategorySet categorias) : base(categorias) { }
}

/// <summary>Los parámetros de proyecto del documento: definición, vínculo a categorías y grupo.</summary>
public class BindingMap : IEnumerable<Definition>
{
    internal sealed class Entrada
    {
        public InternalDefinition Definicion;
        public Guid? Guid;
        public ElementBinding Vinculo;
    }

    readonly Document _doc;
    readonly List<Entrada> _entradas = new();

    internal BindingMap(Document doc) { _doc = doc; }

    public Binding this[Definition def] => Buscar(def)?.Vinculo;
    public bool Insert(Definition def, Binding vinculo) => Insert(def, vinculo, GroupTypeId.Data);

    /// <summary>Da de alta el parámetro para esas categorías; false si ya estaba o no hay categoría válida.</summary>
    public bool Insert(Definition def, Binding vinculo, ForgeTypeId grupo)
    {
        if (Buscar(def) != null || !Valido(vinculo)) return false;
        var guid = (def as ExternalDefinition)?.GUID;
        var id = ElementId.InvalidElementId;
        if (guid != null) id = _doc.Agregar(new SharedParameterElement(def.Name, guid.Value)).Id;
        var e = new Entrada
        {
            Definicion = new InternalDefinition(def.Name, def.GetDataType(), grupo, BuiltInParameter.INVALID, id),
            Guid = guid, Vinculo = Copia((ElementBinding)vinculo),
        };
        _doc.Cambio(() => _entradas.Remove(e));
        _entradas.Add(e);
        return true;
    }

    /// <summary>Cambia las categorías de un parámetro ya dado de alta; no deja pasar de ejemplar a tipo ni al revés.</summary>
    public bool ReInsert(Definition def, Binding vinculo, ForgeTypeId grupo)
    {
        var e = Buscar(def);
        if (e == null || !Valido(vinculo) || vinculo.GetType() != e.Vinculo.GetType()) return false;
        var antes = e.Vinculo;
        _doc.Cambio(() => e.Vinculo = antes);
        e.Vinculo = Copia((ElementBinding)vinculo);
        return true;
    }

    public bool ReInsert(Definition def, Binding vinculo) => ReInsert(def, vinculo, GroupTypeId.Data);

    public DefinitionBindingMapIterator ForwardIterator() => new DefinitionBindingMapIterator(_entradas.ToList());
    public IEnumerator<Definition> GetEnumerator() => _entradas.Select(e => (Definition)e.Definicion).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal InternalDefinition Interna(SharedParameterElement sp) => _entradas.FirstOrDefault(e => e.Guid == sp.GuidValue)?.Definicion;

    /// <summary>Los parámetros de proyecto que tocan a un elemento por su categoría (de ejemplar o de tipo).</summary>
    internal IEnumerable<Parameter> De(Element el)
    {
        var cat = el.Category;
        if (cat == null) return Enumerable.Empty<Parameter>();
        return _entradas
            .Where(e => e.Vinculo.Categories.Contains(cat) && (e.Vinculo is TypeBinding) == (el is ElementType))
            .Select(e =>
            {
                var d = e.Definicion;
                return new Parameter(el, d, Parametros.Almacen(d.GetDataType()),
                    () => el.ValoresDeProyecto.GetValueOrDefault(d),
                    v =>
                    {
                        bool habia = el.ValoresDeProyecto.TryGetValue(d, out var antes);
                        el.Registrar(() => { if (habia) el.ValoresDeProyecto[d] = antes; else el.ValoresDeProyecto.Remove(d); });
                        el.ValoresDeProyecto[d] = v;
                    }) { IsShared = e.Guid != null };
            });
    }

    Entrada Buscar(Definition def) => def switch
    {
        ExternalDefinition x => _entradas.FirstOrDefault(e => e.Guid == x.GUID),
        InternalDefinition i => _entradas.FirstOrDefault(e => e.Definicion == i),
        _ => null,
    };

    static bool Valido(Binding b) => b is ElementBinding eb && !eb.Categories.IsEmpty && eb.Categories.All(c => c.AllowsBoundParameters);

    static ElementBinding Copia(ElementBinding b)
    {
        var cs = new CategorySet();
        foreach (var c in b.Categories) cs.Insert(c);
        return b is TypeBinding ? new TypeBinding(cs) : new InstanceBinding(cs);
    }
}

public class DefinitionBindingMapIterator
{
    readonly List<BindingMap.Entrada> _entradas;
    int _i = -1;
    internal DefinitionBindingMapIterator(List<BindingMap.Entrada> entradas) { _entradas = entradas; }
    public bool MoveNext() => ++_i < _entradas.Count;
    public Definition Key => _entradas[_i].Definicion;
    public object Current => _entradas[_i].Vinculo;
}

public partial class Element
{
    internal Dictionary<Definition, object> ValoresDeProyecto = new();
}

public partial class Document
{
    internal IEnumerable<Parameter> ParametrosDeProyecto(Element e) => ParameterBindings.De(e);
}

public class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string nombre, ForgeTypeId spec) { Name = nombre; Type = spec; }
    public string Name { get; set; }
    public ForgeTypeId Type { get; set; }
    public string Description { get; set; } = "";
    public Guid GUID { get; set; } = Guid.NewGuid();
    public bool Visible { get; set; } = true;
}

public class ExternalDefinition : Definition
{
    readonly string _nombre;
    readonly ForgeTypeId _spec;

    internal ExternalDefinition(string nombre, ForgeTypeId spec, Guid guid, string descripcion, DefinitionGroup grupo)
    {
        _nombre = nombre; _spec = spec; GUID = guid; Description = descripcion; OwnerGroup = grupo;
    }

    public override string Name => _nombre;
    public override ForgeTypeId GetDataType() => _spec;
    public override ForgeTypeId GetGroupTypeId() => GroupTypeId.Data;
    public Guid GUID { get; }
    public string Description { get; }
    public DefinitionGroup OwnerGroup { get; }
    public bool Visible => true;
}

/// <summary>
/// El archivo de parámetros compartidos (.txt de Revit, separado por tabuladores): se lee al abrirlo
/// y se reescribe con cada grupo o definición nueva.
/// </summary>
public class DefinitionFile
{
    internal DefinitionFile(string ruta)
    {
        Filename = ruta;
        Groups = new DefinitionGroups(this);
        var grupos = new Dictionary<string, DefinitionGroup>();
        foreach (var linea in File.ReadAllLines(ruta))
        {
            var c = linea.Split('\t');
            if (c[0] == "GROUP" && c.Length >= 3) grupos[c[1]] = Groups.Nuevo(c[2]);
            else if (c[0] == "PARAM" && c.Length >= 6 && grupos.TryGetValue(c[5], out var g) && Guid.TryParse(c[1], out var guid))
                g.Definitions.Nueva(new ExternalDefinition(c[2], new ForgeTypeId(c[3]), guid, c.Length > 7 ? c[7] : "", g));
        }
    }

    public string Filename { get; }
    public DefinitionGroups Groups { get; }

    internal void Guardar()
    {
        var s = new StringBuilder("# This is a Revit shared parameter file.\r\n# Do not edit manually.\r\n*META\tVERSION\tMINVERSION\r\nMETA\t2\t1\r\n*GROUP\tID\tNAME\r\n");
        var grupos = Groups.ToList();
        for (int i = 0; i < grupos.Count; i++) s.Append("GROUP\t").Append(i + 1).Append('\t').Append(grupos[i].Name).Append("\r\n");
        s.Append("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n");
        for (int i = 0; i < grupos.Count; i++)
            foreach (ExternalDefinition d in grupos[i].Definitions)
                s.Append($"PARAM\t{d.GUID}\t{d.Name}\t{d.GetDataType().TypeId}\t\t{i + 1}\t1\t{d.Description}\t1\t0\r\n");
        File.WriteAllText(Filename, s.ToString(), new UTF8Encoding(false));
    }
}

public class DefinitionGroups : ColeccionRevit<DefinitionGroup>
{
    readonly DefinitionFile _archivo;
    internal DefinitionGroups(DefinitionFile archivo) { _archivo = archivo; }

    public DefinitionGroup this[string nombre] => Lista.FirstOrDefault(g => g.Name == nombre);

    public DefinitionGroup Create(string nombre)
    {
        if (this[nombre] != null) throw new ArgumentException("Ya hay un grupo «" + nombre + "».");
        var g = Nuevo(nombre);
        _archivo.Guardar();
        return g;
    }

    internal DefinitionGroup Nuevo(string nombre)
    {
        var g = new DefinitionGroup(nombre, _archivo);
        Lista.Add(g);
        return g;
    }
}

public class DefinitionGroup
{
    internal DefinitionGroup(string nombre, DefinitionFile archivo) { Name = nombre; Definitions = new Definitions(this, archivo); }
    public string Name { get; }
    public Definitions Definitions { get; }
}

public class Definitions : ColeccionRevit<Definition>
{
    readonly DefinitionGroup _grupo;
    readonly DefinitionFile _archivo;
    internal Definitions(DefinitionGroup grupo, DefinitionFile archivo) { _grupo = grupo; _archivo = archivo; }

    public Definition this[string nombre] => Lista.FirstOrDefault(d => d.Name == nombre);

    public Definition Create(ExternalDefinitionCreationOptions o)
    {
        if (this[o.Name] != null) throw new ArgumentException("Ya hay una definición «" + o.Name + "» en el grupo.");
        var d = new ExternalDefinition(o.Name, o.Type, o.GUID, o.Description, _grupo);
        Nueva(d);
        _archivo.Guardar();
        return d;
    }

    internal void Nueva(Definition d) => Lista.Add(d);
}
