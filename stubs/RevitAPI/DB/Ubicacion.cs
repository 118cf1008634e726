// Parte del sustituto de la API de Revit: la ubicación del proyecto y sus coordenadas compartidas.
namespace Autodesk.Revit.DB;

/// <summary>Dónde cae un punto del proyecto en las coordenadas compartidas (pies y radianes).</summary>
public class ProjectPosition
{
    public ProjectPosition(double eastWest, double northSouth, double elevation, double angle)
    {
        EastWest = eastWest; NorthSouth = northSouth; Elevation = elevation; Angle = angle;
    }

    public double EastWest { get; }
    public double NorthSouth { get; }
    public double Elevation { get; }
    public double Angle { get; }
}

/// <summary>La ubicación activa: una sola posición compartida, la del origen del proyecto (sin giro aplicado a otros puntos).</summary>
public class ProjectLocation
{
    readonly Document _doc;
    ProjectPosition _origen = new ProjectPosition(0, 0, 0, 0);

    internal ProjectLocation(Document doc) { _doc = doc; }

    /// <summary>La posición compartida de un punto del proyecto (la del origen trasladada).</summary>
    public ProjectPosition GetProjectPosition(XYZ point) =>
        new ProjectPosition(_origen.EastWest + point.X, _origen.NorthSouth + point.Y, _origen.Elevation + point.Z, _origen.Angle);

    public void SetProjectPosition(XYZ point, ProjectPosition position)
    {
        var antes = _origen;
        _doc.Cambio(() => _origen = antes);
        _origen = new ProjectPosition(position.EastWest - point.X, position.NorthSouth - point.Y, position.Elevation - point.Z, position.Angle);
    }
}

public partial class Document
{
    ProjectLocation _ubicacion;
    public ProjectLocation ActiveProjectLocation => _ubicacion ??= new ProjectLocation(this);
}
