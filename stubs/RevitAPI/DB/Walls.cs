// Parte del sustituto de la API de Revit: muros, suelos, sus tipos por capas y los huecos.
namespace Autodesk.Revit.DB;

/// <summary>Elemento que aloja a otros (puertas, ventanas, huecos).</summary>
public class HostObject : Element
{
    /// <summary>Los ejemplares y huecos alojados en este elemento.</summary>
    public IList<ElementId> FindInserts(bool addRectOpenings, bool includeShadows, bool includeEmbeddedWalls, bool includeSharedEmbeddedInserts) =>
        Document.Elementos.Where(e => (e is FamilyInstance fi && fi.HostId == Id) || (addRectOpenings && e is Opening o && o.Host?.Id == Id))
            .Select(e => e.Id).ToList();

    public override string Name { get => Document?.GetElement(TipoId)?.Name; set => throw new InvalidOperationException("El nombre es el de su tipo."); }
}

/// <summary>Tipo de muro, suelo, techo o cubierta: con estructura por capas.</summary>
public class HostObjAttributes : ElementType
{
    internal CompoundStructure Estructura;

    public CompoundStructure GetCompoundStructure() => Estructura?.Copia();

    public void SetCompoundStructure(CompoundStructure cs)
    {
        // Only the rule pairing membranes with zero thickness is checked here; Revit's validity
        // check on a CompoundStructure covers more than this one rule before the type accepts it.
        cs?.Validar();
        var antes = Estructura;
        Registrar(() => Estructura = antes);
        Estructura = cs?.Copia();
    }

    internal double Grosor => Estructura?.GetWidth() ?? 0;

    internal override Element Clonar()
    {
        var c = (HostObjAttributes)base.Clonar();
        c.Estructura = Estructura?.Copia();
        return c;
    }
}

public class WallType : HostObjAttributes
{
    internal WallType(WallKind tipo, CompoundStructure cs)
    {
        Kind = tipo; Estructura = cs; Bic = BuiltInCategory.OST_Walls;
        Familia = tipo == WallKind.Curtain ? "Muro cortina" : tipo == WallKind.Stacked ? "Muro apilado" : "Muro básico";
    }

    public WallKind Kind { get; }
    public double Width => Grosor;

    internal override void DefinirParametros(List<Parameter> p)
    {
        base.DefinirParametros(p);
        p.Add(Calculado(BuiltInParameter.WALL_ATTR_WIDTH_PARAM, () => Width));
    }
}

public class FloorType : HostObjAttributes
{
    internal FloorType(CompoundStructure cs) { Estructura = cs; Bic = BuiltInCategory.OST_Floors; Familia = "Suelo"; }

    internal override void DefinirParametros(List<Parameter> p)
    {
        base.DefinirParametros(p);
        p.Add(Calculado(BuiltInParameter.FLOOR_ATTR_DEFAULT_THICKNESS_PARAM, () => Grosor));
    }
}

public class Wall : HostObject
{
    LocationCurve _eje;
    bool _volteado;
    internal readonly bool[] Uniones = { true, true };

    internal Wall() { Bic = BuiltInCategory.OST_Walls; }

    public override Location Location => _eje;
    public WallType WallType => Document?.GetElement(TipoId) as WallType;
    public double Width => WallType?.Width ?? 0;
    public override ElementId LevelId => Leer<ElementId>(BuiltInParameter.WALL_BASE_CONSTRAINT) ?? ElementId.InvalidElementId;

    /// <summary>Hacia dónde mira la cara exterior: a la izquierda del eje (o a la derecha si está volteado).</summary>
    public XYZ Orientation
    {
        get
        {
            var c = _eje.Curve;
            var d = (c.Evaluate(1e-3, true) - c.GetEndPoint(0)).Normalize();
            var o = XYZ.BasisZ.CrossProduct(new XYZ(d.X, d.Y, 0)).Normalize();
            return _volteado ? o.Negate() : o;
        }
    }

    public void Flip()
    {
        bool antes = _volteado;
        Registrar(() => _volteado = antes);
        _volteado = !antes;
    }

    /// <summary>Altura: hasta el nivel superior si lo tiene, si no la altura desconectada.</summary>
    internal double Altura
    {
        get
        {
            double base0 = (Document?.GetElement(LevelId) as Level)?.Elevation + Leer<double>(BuiltInParameter.WALL_BASE_OFFSET) ?? 0;
            if (Document?.GetElement(Leer<ElementId>(BuiltInParameter.WALL_HEIGHT_TYPE)) is Level arriba)
                return arriba.Elevation + Leer<double>(BuiltInParameter.WALL_TOP_OFFSET) - base0;
            return Leer<double>(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
        }
    }

    public static Wall Create(Document doc, Curve curve, ElementId wallTypeId, ElementId levelId, double height, double offset, bool flip, bool structural)
    {
        if (curve == null) throw new ArgumentNullException(nameof(curve));
        if (doc.GetElement(wallTypeId) is not DB.WallType) throw new ArgumentException("wallTypeId no es un tipo de muro.");
        if (doc.GetElement(levelId) is not Level) throw new ArgumentException("levelId no es un nivel.");
        if (height <= 0) throw new ArgumentException("La altura del muro tiene que ser positiva.");
        var w = new Wall { TipoId = wallTypeId, _volteado = flip };
        w._eje = new LocationCurve(w, curve);
        w.Valores[BuiltInParameter.WALL_BASE_CONSTRAINT] = levelId;
        w.Valores[BuiltInParameter.WALL_BASE_OFFSET] = offset;
        w.Valores[BuiltInParameter.WALL_HEIGHT_TYPE] = ElementId.InvalidElementId;
        w.Valores[BuiltInParameter.WALL_TOP_OFFSET] = 0.0;
        w.Valores[BuiltInParameter.WALL_USER_HEIGHT_PARAM] = height;
        w.Valores[BuiltInParameter.WALL_KEY_REF_PARAM] = (int)WallLocationLine.WallCenterline;
        w.Valores[BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT] = structural ? 1 : 0;
        return doc.Agregar(w);
    }

    /// <summary>El sólido: la caja del eje, más y menos medio espesor, hasta su altura.</summary>
    public override GeometryElement get_Geometry(Options opciones)
    {
        // Only straight walls get a solid: for an arc or any other curve this stub gives null,
        // while Revit returns the curved wall's geometry. The box also leaves out openings,
        // inserts and wall joins, which Revit cuts or extends.
        var caja = Caja();
        return caja == null ? null : new GeometryElement(new[] { caja });
    }

    internal Solid Caja()
    {
        if (_eje.Curve is not Line l) return null;
        var p0 = l.GetEndPoint(0); var p1 = l.GetEndPoint(1);
        double z0 = (Document.GetElement(LevelId) as Level)?.Elevation + Leer<double>(BuiltInParameter.WALL_BASE_OFFSET) ?? 0;
        var lado = Orientation * Width;
        var origen = new XYZ(p0.X, p0.Y, z0) - lado * 0.5;
        return new Solid(origen, new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0), lado, XYZ.BasisZ * Altura, Id);
    }

    /// <summary>Dos muros rectos sobre la misma recta que se solapan en más de un milímetro.</summary>
    internal static bool SeSuperponen(Wall a, Wall b)
    {
        if (a._eje.Curve is not Line la || b._eje.Curve is not Line lb) return false;
        var d = la.Direction;
        if (d.CrossProduct(lb.Direction).GetLength() > 1e-6) return false;
        var rel = lb.GetEndPoint(0) - la.GetEndPoint(0);
        if ((rel - d * rel.DotProduct(d)).GetLength() > 1e-3) return false;
        double b0 = rel.DotProduct(d), b1 = (lb.GetEndPoint(1) - la.GetEndPoint(0)).DotProduct(d);
        return Math.Min(la.Length, Math.Max(b0, b1)) - Math.Max(0, Math.Min(b0, b1)) > 0.00328;
    }

    internal override void DefinirParametros(List<Parameter> p)
    {
        foreach (var b in new[] { BuiltInParameter.WALL_BASE_CONSTRAINT, BuiltInParameter.WALL_BASE_OFFSET, BuiltInParameter.WALL_HEIGHT_TYPE,
                     BuiltInParameter.WALL_TOP_OFFSET, BuiltInParameter.WALL_USER_HEIGHT_PARAM, BuiltInParameter.WALL_KEY_REF_PARAM,
                     BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT })
            p.Add(Guardado(b));
        p.Add(Calculado(BuiltInParameter.CURVE_ELEM_LENGTH, () => _eje.Curve.Length));
        // Area and volume are plain length times height (times width), with nothing deducted. This
        // is unlike Revit, which subtracts openings from the computed wall area and volume.
        p.Add(Calculado(BuiltInParameter.HOST_AREA_COMPUTED, () => _eje.Curve.Length * Altura));
        p.Add(Calculado(BuiltInParameter.HOST_VOLUME_COMPUTED, () => _eje.Curve.Length * Altura * Width));
        Identidad(p);
    }
}

public class Floor : HostObject
{
    List<CurveLoop> _contorno;

    internal Floor() { Bic = BuiltInCategory.OST_Floors; }

    public FloorType FloorType => Document?.GetElement(TipoId) as FloorType;
    public override ElementId LevelId => Leer<ElementId>(BuiltInParameter.LEVEL_PARAM) ?? ElementId.InvalidElementId;
    internal IList<CurveLoop> Contorno => _contorno;

    public static Floor Create(Document doc, IList<CurveLoop> profile, ElementId floorTypeId, ElementId levelId)
    {
        if (profile == null || profile.Count == 0 || profile.Any(l => l.IsOpen()))
            throw new ArgumentException("El contorno del suelo tiene que ser cerrado.");
        if (doc.GetElement(floorTypeId) is not DB.FloorType) throw new ArgumentException("floorTypeId no es un tipo de suelo.");
        if (doc.GetElement(levelId) is not Level) throw new ArgumentException("levelId no es un nivel.");
        var f = new Floor { TipoId = floorTypeId, _contorno = profile.ToList() };
        f.Valores[BuiltInParameter.LEVEL_PARAM] = levelId;
        f.Valores[BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM] = 0.0;
        return doc.Agregar(f);
    }

    /// <summary>Área en planta: el primer lazo menos los huecos.</summary>
    internal double Area => _contorno.Select((l, i) => i == 0 ? AreaDe(l) : -AreaDe(l)).Sum();

    internal static double AreaDe(CurveLoop lazo)
    {
        var p = lazo.SelectMany(c => c.Tessellate().Skip(1)).ToList();
        double s = 0;
        for (int i = 0; i < p.Count; i++) s += p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y;
        return Math.Abs(s) / 2;
    }

    internal override void DefinirParametros(List<Parameter> p)
    {
        p.Add(Guardado(BuiltInParameter.LEVEL_PARAM));
        p.Add(Guardado(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM));
        p.Add(Calculado(BuiltInParameter.HOST_AREA_COMPUTED, () => Area));
        p.Add(Calculado(BuiltInParameter.HOST_VOLUME_COMPUTED, () => Area * (FloorType?.Grosor ?? 0)));
        p.Add(Calculado(BuiltInParameter.FLOOR_ATTR_THICKNESS_PARAM, () => FloorType?.Grosor ?? 0));
        Identidad(p);
    }
}

/// <summary>Hueco rectangular en un muro, entre dos esquinas.</summary>
public class Opening : Element
{
    internal Opening(Element anfitrion, XYZ esquina0, XYZ esquina1) { Host = anfitrion; BoundaryRect = new List<XYZ> { esquina0, esquina1 }; }
    public Element Host { get; }
    public IList<XYZ> BoundaryRect { get; }
    internal override IEnumerable<ElementId> Dependencias() => new[] { Host.Id };
}

public class CompoundStructureLayer
{
    public CompoundStructureLayer() { }
    public CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
    {
        Width = width; Function = function; MaterialId = materialId ?? ElementId.InvalidElementId;
    }

    public double Width { get; set; }
    public MaterialFunctionAssignment Function { get; set; }
    public ElementId MaterialId { get; set; } = ElementId.InvalidElementId;
    internal CompoundStructureLayer Copia() => new CompoundStructureLayer(Width, Function, MaterialId);
}

/// <summary>Capas de un tipo: todas forman el núcleo en una estructura sencilla.</summary>
public partial class CompoundStructure
{
    List<CompoundStructureLayer> _capas = new();
    int _nucleo0, _nucleo1;

    public static CompoundStructure CreateSimpleCompoundStructure(IList<CompoundStructureLayer> capas)
    {
        var cs = new CompoundStructure();
        cs.SetLayers(capas);
        return cs;
    }

    public int StructuralMaterialIndex { get; set; } = -1;
    public IList<CompoundStructureLayer> GetLayers() => _capas.Select(c => c.Copia()).ToList();
    public double GetWidth() => _capas.Sum(c => c.Width);
    public int GetFirstCoreLayerIndex() => _nucleo0;
    public int GetLastCoreLayerIndex() => _nucleo1;

    public void SetLayerWidth(int i, double ancho)
    {
        if (ancho < 0) throw new ArgumentException("El espesor no puede ser negativo.");
        if (_capas[i].Function == MaterialFunctionAssignment.Membrane && ancho != 0)
            throw new ArgumentException("Una capa de membrana no tiene espesor.");
        _capas[i].Width = ancho;
    }

    /// <summary>Lo que Revit exige al guardar las capas en un tipo: las membranas sin espesor y las demás con él.</summary>
    internal void Validar()
    {
        for (int i = 0; i < _capas.Count; i++)
            if ((_capas[i].Function == MaterialFunctionAssignment.Membrane) != (_capas[i].Width <= 0))
                throw new ArgumentException("La estructura por capas no es válida: la capa " + (i + 1) +
                    (_capas[i].Width <= 0 ? " no tiene espesor." : " es una membrana y las membranas no tienen espesor."));
    }

    public void SetLayers(IList<CompoundStructureLayer> capas)
    {
        if (capas == null || capas.Count == 0) throw new ArgumentException("Hace falta al menos una capa.");
        _capas = capas.Select(c => c.Copia()).ToList();
        _nucleo0 = 0;
        _nucleo1 = _capas.Count - 1;
        StructuralMaterialIndex = _capas.FindIndex(c => c.Function == MaterialFunctionAssignment.Structure);
    }

    internal CompoundStructure Copia()
    {
        var c = CreateSimpleCompoundStructure(_capas);
        c._nucleo0 = _nucleo0; c._nucleo1 = _nucleo1; c.StructuralMaterialIndex = StructuralMaterialIndex;
        return c;
    }
}

public static class WallUtils
{
    /// <summary>
    /// Only a per-end flag is stored, with its undo entry. Caja never reads it, so the wall's
    /// geometry stays the same, whereas Revit unjoins the wall at that end.
    /// </summary>
    public static void DisallowWallJoinAtEnd(Wall muro, int extremo) => Unir(muro, extremo, false);

    static void Unir(Wall muro, int extremo, bool si)
    {
        bool antes = muro.Uniones[extremo];
        muro.Registrar(() => muro.Uniones[extremo] = antes);
        muro.Uniones[extremo] = si;
    }
}

public static class HostObjectUtils
{
    /// <summary>La cara lateral exterior o interior de un muro recto.</summary>
    public static IList<Reference> GetSideFaces(HostObject anfitrion, ShellLayerType lado)
    {
        // Only straight walls are accepted here, and a single face of the plain box is returned;
        // Revit also returns the side faces of curved walls.
        if (anfitrion is not Wall w || w.Caja() is not Solid s)
            throw new ArgumentException("Solo los muros rectos tienen caras laterales.");
        var normal = lado == ShellLayerType.Exterior ? w.Orientation : w.Orientation.Negate();
        return new List<Reference> { s.Cara(normal).Reference };
    }
}
