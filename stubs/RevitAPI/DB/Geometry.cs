// Parte del sustituto de la API de Revit: geometría de cálculo sencillo (puntos, curvas, transformaciones, sólidos caja).
using System.Collections;
using System.Globalization;

namespace Autodesk.Revit.DB;

public class XYZ
{
    public XYZ() : this(0, 0, 0) { }
    public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static XYZ Zero { get; } = new XYZ(0, 0, 0);
    public static XYZ BasisX { get; } = new XYZ(1, 0, 0);
    public static XYZ BasisY { get; } = new XYZ(0, 1, 0);
    public static XYZ BasisZ { get; } = new XYZ(0, 0, 1);

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
    public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;

    public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
    public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
    public XYZ Multiply(double k) => new XYZ(X * k, Y * k, Z * k);
    public XYZ Divide(double k) => new XYZ(X / k, Y / k, Z / k);
    public XYZ Negate() => new XYZ(-X, -Y, -Z);
    public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
    public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
    public double GetLength() => Math.Sqrt(DotProduct(this));
    public double DistanceTo(XYZ o) => Subtract(o).GetLength();
    public bool IsAlmostEqualTo(XYZ o, double tol = 1e-9) => DistanceTo(o) <= tol;

    public XYZ Normalize()
    {
        double l = GetLength();
        return l < 1e-12 ? Zero : Divide(l);
    }

    public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
    public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
    public static XYZ operator -(XYZ a) => a.Negate();
    public static XYZ operator *(XYZ a, double k) => a.Multiply(k);
    public static XYZ operator *(double k, XYZ a) => a.Multiply(k);
    public static XYZ operator /(XYZ a, double k) => a.Divide(k);

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.000000000}, {1:0.000000000}, {2:0.000000000})", X, Y, Z);
}

public class UV
{
    public UV() : this(0, 0) { }
    public UV(double u, double v) { U = u; V = v; }
    public double U { get; }
    public double V { get; }
}

public class Transform
{
    Transform(XYZ o, XYZ x, XYZ y, XYZ z) { Origin = o; BasisX = x; BasisY = y; BasisZ = z; }

    public static Transform Identity => new Transform(XYZ.Zero, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);
    public static Transform CreateTranslation(XYZ v) => new Transform(v, XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ);

    public XYZ Origin { get; }
    public XYZ BasisX { get; }
    public XYZ BasisY { get; }
    public XYZ BasisZ { get; }

    public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
    public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
    public Transform Multiply(Transform t) => new Transform(OfPoint(t.Origin), OfVector(t.BasisX), OfVector(t.BasisY), OfVector(t.BasisZ));
}

public abstract class GeometryObject
{
    public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
}

public abstract class Curve : GeometryObject
{
    /// <summary>La longitud más corta que admite Revit (ShortCurveTolerance), en pies.</summary>
    internal const double TolCorta = 0.00256;

    public abstract XYZ GetEndPoint(int indice);
    public abstract double Length { get; }

    /// <summary>El punto en el parámetro dado (normalizado de 0 a 1, o en longitud desde el inicio).</summary>
    public XYZ Evaluate(double parametro, bool normalizado) => En(normalizado ? parametro : parametro / Length);

    public abstract Curve CreateTransformed(Transform t);

    /// <summary>Distancia más corta desde el punto a la curva.</summary>
    public double Distance(XYZ punto) => Tessellate().Zip(Tessellate().Skip(1), (a, b) => DistanciaASegmento(punto, a, b)).Min();

    public virtual IList<XYZ> Tessellate() => new List<XYZ> { GetEndPoint(0), GetEndPoint(1) };

    internal abstract XYZ En(double t);

    internal static double DistanciaASegmento(XYZ p, XYZ a, XYZ b)
    {
        var ab = b - a;
        double l2 = ab.DotProduct(ab);
        double t = l2 < 1e-18 ? 0 : Math.Clamp((p - a).DotProduct(ab) / l2, 0, 1);
        return p.DistanceTo(a + ab * t);
    }
}

public class Line : Curve
{
    readonly XYZ _p0, _p1;
    Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }

    /// <summary>Revit no admite curvas más cortas que su tolerancia (≈0.8 mm).</summary>
    public static Line CreateBound(XYZ p0, XYZ p1)
    {
        if (p0.DistanceTo(p1) < TolCorta)
            throw new ArgumentException("La curva es demasiado corta para Revit.");
        return new Line(p0, p1);
    }

    public XYZ Direction => (_p1 - _p0).Normalize();
    public XYZ Origin => _p0;
    public override double Length => _p0.DistanceTo(_p1);
    public override XYZ GetEndPoint(int i) => i == 0 ? _p0 : _p1;
    public override Curve CreateTransformed(Transform t) => new Line(t.OfPoint(_p0), t.OfPoint(_p1));
    internal override XYZ En(double t) => _p0 + (_p1 - _p0) * t;
}

public class Arc : Curve
{
    readonly double _a0, _a1;

    Arc(XYZ centro, double radio, double a0, double a1, XYZ ejeX, XYZ ejeY)
    {
        Center = centro; Radius = radio; _a0 = a0; _a1 = a1; XDirection = ejeX.Normalize(); YDirection = ejeY.Normalize();
    }

    /// <summary>
    /// No argument checks here, and none in the Plane overload below, whereas Revit's Arc.Create
    /// rejects a radius that is not positive, an end angle that is not greater than the start
    /// angle, and axes that are not perpendicular.
    /// </summary>
    public static Arc Create(XYZ centro, double radio, double anguloInicio, double anguloFin, XYZ ejeX, XYZ ejeY) =>
        new Arc(centro, radio, anguloInicio, anguloFin, ejeX, ejeY);

    public static Arc Create(Plane plano, double radio, double anguloInicio, double anguloFin) =>
        new Arc(plano.Origin, radio, anguloInicio, anguloFin, plano.XVec, plano.YVec);

    /// <summary>El arco de <paramref name="fin0"/> a <paramref name="fin1"/> pasando por <paramref name="puntoEnArco"/>.</summary>
    public static Arc Create(XYZ fin0, XYZ fin1, XYZ puntoEnArco)
    {
        XYZ u = fin1 - fin0, v = puntoEnArco - fin0, w = u.CrossProduct(v);
        if (w.GetLength() < 1e-9) throw new ArgumentException("Los tres puntos están alineados.");
        var c = fin0 + (v.CrossProduct(w) * u.DotProduct(u) + w.CrossProduct(u) * v.DotProduct(v)) / (2 * w.DotProduct(w));
        var x = (fin0 - c).Normalize();
        var y = w.Negate().Normalize().CrossProduct(x);
        double Angulo(XYZ p)
        {
            double a = Math.Atan2((p - c).DotProduct(y), (p - c).DotProduct(x));
            return a <= 1e-12 ? a + 2 * Math.PI : a;
        }
        return new Arc(c, fin0.DistanceTo(c), 0, Angulo(fin1), x, y);
    }

    public XYZ Center { get; }
    public double Radius { get; }
    public XYZ XDirection { get; }
    public XYZ YDirection { get; }
    public XYZ Normal => XDirection.CrossProduct(YDirection);
    public override double Length => Radius * (_a1 - _a0);
    public override XYZ GetEndPoint(int i) => En(i == 0 ? 0 : 1);
    public override Curve CreateTransformed(Transform t) =>
        new Arc(t.OfPoint(Center), Radius, _a0, _a1, t.OfVector(XDirection), t.OfVector(YDirection));

    internal override XYZ En(double t)
    {
        double a = _a0 + (_a1 - _a0) * t;
        return Center + XDirection * (Radius * Math.Cos(a)) + YDirection * (Radius * Math.Sin(a));
    }

    public override IList<XYZ> Tessellate()
    {
        // This uses at least 8 chords, or one per 5 degrees if that gives more, so a half circle
        // gives 36. Curve.Distance measures to these chords, so for an arc its result can exceed
        // Revit's exact distance by up to the chord sag. At radius 10 ft that sag is 10·(1−cos
        // 2.5°) ≈ 0.0095 ft.
        int n = Math.Max(8, (int)Math.Ceiling((_a1 - _a0) / (Math.PI / 36)));
        return Enumerable.Range(0, n + 1).Select(i => En((double)i / n)).ToList();
    }
}

/// <summary>Curvas encadenadas: cada una empieza donde acaba la anterior.</summary>
public class CurveLoop : IEnumerable<Curve>
{
    readonly List<Curve> _curvas = new();

    public void Append(Curve c)
    {
        if (_curvas.Count > 0 && _curvas[^1].GetEndPoint(1).DistanceTo(c.GetEndPoint(0)) > 1e-6)
            throw new ArgumentException("La curva no empieza donde acaba la anterior.");
        _curvas.Add(c);
    }

    public int NumberOfCurves() => _curvas.Count;
    public bool IsOpen() => _curvas.Count == 0 || _curvas[^1].GetEndPoint(1).DistanceTo(_curvas[0].GetEndPoint(0)) > 1e-6;
    public IEnumerator<Curve> GetEnumerator() => _curvas.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CurveArray : ColeccionRevit<Curve>
{
    public void Append(Curve c) => Lista.Add(c);
    public Curve get_Item(int i) => Lista[i];
}

public class CurveArrArray : ColeccionRevit<CurveArray>
{
    public void Append(CurveArray c) => Lista.Add(c);
    public CurveArray get_Item(int i) => Lista[i];
}

public class Plane
{
    Plane(XYZ normal, XYZ origen)
    {
        Normal = normal.Normalize(); Origin = origen;
        XVec = (Math.Abs(Normal.Z) > 0.9 ? XYZ.BasisY.CrossProduct(Normal) : XYZ.BasisZ.CrossProduct(Normal)).Normalize();
        if (Normal.IsAlmostEqualTo(XYZ.BasisZ)) XVec = XYZ.BasisX;
        YVec = Normal.CrossProduct(XVec);
    }

    public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origen) => new Plane(normal, origen);
    public XYZ Normal { get; }
    public XYZ Origin { get; }
    public XYZ XVec { get; }
    public XYZ YVec { get; }
}

public class PolyLine : GeometryObject
{
    readonly List<XYZ> _puntos;
    PolyLine(IEnumerable<XYZ> puntos) { _puntos = puntos.ToList(); }
    public static PolyLine Create(IList<XYZ> puntos) => new PolyLine(puntos);
    public IList<XYZ> GetCoordinates() => _puntos.ToList();
}

public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
{
    readonly List<GeometryObject> _objetos;
    internal GeometryElement(IEnumerable<GeometryObject> objetos) { _objetos = objetos.ToList(); }
    public IEnumerator<GeometryObject> GetEnumerator() => _objetos.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>Geometría de un bloque (p. ej. el dibujo de un CAD) con su transformación.</summary>
public class GeometryInstance : GeometryObject
{
    readonly GeometryElement _simbolo;
    internal GeometryInstance(GeometryElement simbolo, Transform t) { _simbolo = simbolo; Transform = t; }
    public Transform Transform { get; }

    /// <summary>
    /// Only curves and polylines are moved by Transform here; any other object, such as a Solid,
    /// comes back in symbol coordinates, whereas Revit's GetInstanceGeometry transforms all of the
    /// instance's geometry.
    /// </summary>
    public GeometryElement GetInstanceGeometry() => new GeometryElement(_simbolo.Select(o => o switch
    {
        Curve c => (GeometryObject)Estilo(c.CreateTransformed(Transform), c),
        PolyLine p => Estilo(PolyLine.Create(p.GetCoordinates().Select(Transform.OfPoint).ToList()), p),
        _ => o,
    }));

    static GeometryObject Estilo(GeometryObject nuevo, GeometryObject viejo)
    {
        nuevo.GraphicsStyleId = viejo.GraphicsStyleId;
        return nuevo;
    }
}

public class Reference
{
    internal Reference(ElementId id, GeometryObject objeto) { ElementId = id; Objeto = objeto; }
    public ElementId ElementId { get; }
    internal GeometryObject Objeto { get; }
}

public class Edge : GeometryObject
{
    readonly Curve _curva;
    internal Edge(Curve curva) { _curva = curva; }
    public Curve AsCurve() => _curva;
}

public class EdgeArray : ColeccionRevit<Edge>
{
    internal EdgeArray(IEnumerable<Edge> aristas) : base(aristas) { }
}

public class EdgeArrayArray : ColeccionRevit<EdgeArray>
{
    internal EdgeArrayArray(IEnumerable<EdgeArray> lazos) : base(lazos) { }
}

public abstract class Face : GeometryObject
{
    public abstract EdgeArrayArray EdgeLoops { get; }
    public abstract double Area { get; }
    public Reference Reference { get; internal set; }
}

/// <summary>Cara plana rectangular: origen en una esquina y dos lados.</summary>
public class PlanarFace : Face
{
    readonly XYZ _ladoX, _ladoY;

    internal PlanarFace(XYZ origen, XYZ ladoX, XYZ ladoY, XYZ normal)
    {
        Origin = origen; _ladoX = ladoX; _ladoY = ladoY; FaceNormal = normal.Normalize();
    }

    public XYZ Origin { get; }
    public XYZ FaceNormal { get; }
    public override double Area => _ladoX.GetLength() * _ladoY.GetLength();

    public override EdgeArrayArray EdgeLoops
    {
        get
        {
            var p = new[] { Origin, Origin + _ladoX, Origin + _ladoX + _ladoY, Origin + _ladoY };
            return new EdgeArrayArray(new[] { new EdgeArray(Enumerable.Range(0, 4).Select(i => new Edge(Line.CreateBound(p[i], p[(i + 1) % 4])))) });
        }
    }
}

public class FaceArray : ColeccionRevit<Face>
{
    internal FaceArray(IEnumerable<Face> caras) : base(caras) { }
    public Face get_Item(int i) => Lista[i];
}

/// <summary>Sólido caja: una base rectangular (origen, largo, ancho) extruida en vertical.</summary>
public class Solid : GeometryObject
{
    readonly XYZ _o, _l, _a, _h;

    internal Solid(XYZ origen, XYZ largo, XYZ ancho, XYZ alto, ElementId duenio)
    {
        _o = origen; _l = largo; _a = ancho; _h = alto;
        var caras = new List<PlanarFace>
        {
            new(_o, _l, _h, -_a), new(_o + _a, _h, _l, _a),        // los dos lados largos
            new(_o, _h, _a, -_l), new(_o + _l, _a, _h, _l),        // las dos testas
            new(_o, _a, _l, -_h), new(_o + _h, _l, _a, _h),        // abajo y arriba
        };
        foreach (var c in caras) c.Reference = new Reference(duenio, c);
        Faces = new FaceArray(caras);
    }

    public FaceArray Faces { get; }
    public double Volume => Math.Abs(_l.CrossProduct(_a).DotProduct(_h));
    public XYZ ComputeCentroid() => _o + (_l + _a + _h) * 0.5;
    internal Face Cara(XYZ normal) => Faces.OfType<PlanarFace>().First(f => f.FaceNormal.IsAlmostEqualTo(normal.Normalize(), 1e-6));
}

public class Options
{
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Medium;
    public View View { get; set; }
}
