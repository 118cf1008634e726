// Parte del sustituto de la API de Revit: información de proyecto, fases, materiales, grupos y estilos.
namespace Autodesk.Revit.DB;

public class ProjectInfo : Element
{
    internal ProjectInfo()
    {
        Bic = BuiltInCategory.OST_ProjectInformation;
        Name = "Información de proyecto";
    }

    string P(BuiltInParameter b) => Leer<string>(b);

    public new string Name { get => P(BuiltInParameter.PROJECT_NAME); set => Escribir(BuiltInParameter.PROJECT_NAME, value); }
    public string Number { get => P(BuiltInParameter.PROJECT_NUMBER); set => Escribir(BuiltInParameter.PROJECT_NUMBER, value); }
    public string ClientName { get => P(BuiltInParameter.CLIENT_NAME); set => Escribir(BuiltInParameter.CLIENT_NAME, value); }
    public string Address { get => P(BuiltInParameter.PROJECT_ADDRESS); set => Escribir(BuiltInParameter.PROJECT_ADDRESS, value); }
    public string Status { get => P(BuiltInParameter.PROJECT_STATUS); set => Escribir(BuiltInParameter.PROJECT_STATUS, value); }
    public string IssueDate { get => P(BuiltInParameter.PROJECT_ISSUE_DATE); set => Escribir(BuiltInParameter.PROJECT_ISSUE_DATE, value); }
    public string Author { get => P(BuiltInParameter.PROJECT_AUTHOR); set => Escribir(BuiltInParameter.PROJECT_AUTHOR, value); }
    public string OrganizationName { get => P(BuiltInParameter.PROJECT_ORGANIZATION_NAME); set => Escribir(BuiltInParameter.PROJECT_ORGANIZATION_NAME, value); }
    public string BuildingName { get => P(BuiltInParameter.PROJECT_BUILDING_NAME); set => Escribir(BuiltInParameter.PROJECT_BUILDING_NAME, value); }

    internal override IEnumerable<ElementId> Dependencias() => Enumerable.Empty<ElementId>();

    internal override void DefinirParametros(List<Parameter> p)
    {
        foreach (var b in new[] { BuiltInParameter.PROJECT_NAME, BuiltInParameter.PROJECT_NUMBER, BuiltInParameter.CLIENT_NAME,
                     BuiltInParameter.PROJECT_ADDRESS, BuiltInParameter.PROJECT_STATUS, BuiltInParameter.PROJECT_ISSUE_DATE,
                     BuiltInParameter.PROJECT_AUTHOR, BuiltInParameter.PROJECT_ORGANIZATION_NAME, BuiltInParameter.PROJECT_BUILDING_NAME })
            p.Add(Guardado(b));
    }
}

public class Phase : Element
{
    internal Phase(string nombre) { Name = nombre; }
    internal override bool CompiteEnNombre(Element otro) => otro is Phase;
    internal override IEnumerable<ElementId> Dependencias() => Enumerable.Empty<ElementId>();
}

public partial class Material : Element
{
    Material() { Bic = BuiltInCategory.OST_Materials; }

    public string MaterialClass { get; set; } = "";

    public static ElementId Create(Document doc, string nombre)
    {
        var m = new Material { Name = nombre };
        if (doc.Elementos.Any(e => e.Name == nombre && m.CompiteEnNombre(e)))
            throw new ArgumentException("El nombre «" + nombre + "» ya está en uso.");
        return doc.Agregar(m).Id;
    }

    internal override bool CompiteEnNombre(Element otro) => otro is Material;
}

/// <summary>
/// In this stub a group has no members or type. Revit's Group offers GetMemberIds, UngroupMembers
/// and GroupType.
/// </summary>
public class Group : Element { }

/// <summary>El parámetro compartido que un proyecto tiene dado de alta (su GUID).</summary>
public class SharedParameterElement : Element
{
    internal SharedParameterElement(string nombre, Guid guid) { Name = nombre; GuidValue = guid; }
    public Guid GuidValue { get; }
}

/// <summary>Estilo de línea: en un CAD, cada capa es una subcategoría con su nombre.</summary>
public class GraphicsStyle : Element
{
    internal GraphicsStyle(Category categoria) { GraphicsStyleCategory = categoria; Name = categoria.Name; }
    /// <summary>
    /// Revit's GraphicsStyle also reports its GraphicsStyleType, projection or cut. This stub has
    /// no such property, even though each subcategory here gets one style per type.
    /// </summary>
    public Category GraphicsStyleCategory { get; }
}
