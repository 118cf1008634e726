// Parte del sustituto de la API de Revit: habitaciones y sus contornos (los recintos los calcula NetTopologySuite).
using System.Collections;
using NetTopologySuite.Geometries;
using NetTopologySuite.Operation.Buffer;
using Autodesk.Revit.DB.Architecture;
using NtsPoligono = NetTopologySuite.Geometries.Polygon;

namespace Autodesk.Revit.DB
{
    /// <summary>Elemento espacial: un recinto en planta, con su punto y sus anillos de contorno.</summary>
    public class SpatialElement : Element
    {
        internal NtsPoligono Recinto;
        LocationPoint _punto;

        public override Location Location => _punto;
        public override ElementId LevelId => Leer<ElementId>(BuiltInParameter.ROOM_LEVEL_ID) ?? ElementId.InvalidElementId;
        public Level Level => Document?.GetElement(LevelId) as Level;
        public double Area => Recinto?.Area ?? 0;
        public double Perimeter => Recinto?.Boundary.Length ?? 0;

        public string Number
        {
            get => Leer<string>(BuiltInParameter.ROOM_NUMBER);
            set => Escribir(BuiltInParameter.ROOM_NUMBER, value);
        }

        /// <summary>
        /// Los lazos del contorno (el exterior y luego los huecos), a la cota del nivel: por la cara
        /// de los muros o, medido por el centro, por sus ejes (si los ejes no cierran, por la cara).
        /// </summary>
        public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions opciones)
        {
            if (Recinto == null) return new List<IList<BoundarySegment>>();
            double z = Level?.Elevation ?? 0;
            var recinto = opciones?.SpatialElementBoundaryLocation is SpatialElementBoundaryLocation.Center or SpatialElementBoundaryLocation.CoreCenter
                ? Recintos.De(Document, Level, porEjes: true).FirstOrDefault(p => Recintos.Contiene(p, _punto.Point)) ?? Recinto
                : Recinto;
            return new[] { recinto.ExteriorRing }.Concat(recinto.InteriorRings)
                .Select(anillo => (IList<BoundarySegment>)anillo.Coordinates.Zip(anillo.Coordinates.Skip(1),
                        (a, b) => new XYZ(a.X, a.Y, z).DistanceTo(new XYZ(b.X, b.Y, z)) < Curve.TolCorta ? null
                            : new BoundarySegment(Line.CreateBound(new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z))))
                    .Where(s => s != null).ToList())
                .ToList();
        }

        internal void Colocar(NtsPoligono recinto, Level nivel)
        {
            Recinto = recinto;
            var p = recinto.InteriorPoint;
            _punto = new LocationPoint(this, new XYZ(p.X, p.Y, nivel.Elevation));
            Valores[BuiltInParameter.ROOM_LEVEL_ID] = nivel.Id;
        }
    }

    public class BoundarySegment
    {
        readonly Curve _curva;
        internal BoundarySegment(Curve curva) { _curva = curva; }
        public Curve GetCurve() => _curva;
        public ElementId ElementId => ElementId.InvalidElementId;
    }

    public class SpatialElementBoundaryOptions
    {
        public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
    }

    public class LinkElementId
    {
        public LinkElementId(ElementId id) { HostElementId = id; }
        public ElementId HostElementId { get; }
    }

    /// <summary>Línea de modelo; las de separación de habitación parten recintos en su nivel.</summary>
    public class ModelCurve : CurveElement
    {
        ElementId _nivel;
        internal ModelCurve(Curve curva, SketchPlane plano, BuiltInCategory categoria, ElementId nivel)
        {
            GeometryCurve = curva; SketchPlane = plano; Bic = categoria; _nivel = nivel;
        }

        public Curve GeometryCurve { get; }
        public SketchPlane SketchPlane { get; }
        public override ElementId LevelId => _nivel;
    }

    public class ModelCurveArray : ColeccionRevit<ModelCurve>
    {
        public void Append(ModelCurve c) => Lista.Add(c);
    }

    /// <summary>
    /// Los recintos cerrados de un nivel: lo que encierra la unión de las huellas de sus muros
    /// (el eje más y menos medio espesor, o solo el eje para medir por el centro) y de sus líneas
    /// de separación de habitación.
    /// </summary>
    internal static class Recintos
    {
        static readonly GeometryFactory Fabrica = new GeometryFactory();
        const double Cierre = 1 / 304.8;

        internal static List<NtsPoligono> De(Document doc, Level nivel, bool porEjes = false)
        {
            var plano = new BufferParameters { EndCapStyle = EndCapStyle.Flat, JoinStyle = JoinStyle.Mitre };
            var huellas = new List<Geometry>();
            foreach (var w in doc.Elementos.OfType<Wall>().Where(w => w.LevelId == nivel.Id && w.Width > 0))
                huellas.Add(Traza(((LocationCurve)w.Location).Curve).Buffer(porEjes ? 1e-5 : w.Width / 2, plano));
            foreach (var l in doc.Elementos.OfType<ModelCurve>().Where(l => l.LevelId == nivel.Id && l.Category?.BuiltInCategory == BuiltInCategory.OST_RoomSeparationLines))
                huellas.Add(Traza(l.GeometryCurve).Buffer(1e-3, plano));
            if (huellas.Count == 0) return new List<NtsPoligono>();
            // Como Revit, lo que queda a menos de un milímetro se da por cerrado: las huellas crecen
            // medio milímetro y cada recinto lo recupera después.
            var esquinas = new BufferParameters { JoinStyle = JoinStyle.Mitre };
            var union = Fabrica.BuildGeometry(huellas).Union().Buffer(Cierre / 2, esquinas);
            // Lo que queda dentro de un marco y fuera de las huellas, menos lo que toca el marco: así
            // también cierran dos muros que solo se tocan en una esquina.
            var caja = new Envelope(union.EnvelopeInternal);
            caja.ExpandBy(1);
            var marco = Fabrica.ToGeometry(caja);
            return Poligonos(marco.Difference(union))
                .Where(p => p.Area > 1e-6 && !p.Intersects(marco.Boundary))
                .Select(p => (NtsPoligono)p.Buffer(Cierre / 2, esquinas))
                .ToList();
        }

        static LineString Traza(Curve c) =>
            Fabrica.CreateLineString(c.Tessellate().Select(p => new Coordinate(p.X, p.Y)).ToArray());

        static IEnumerable<NtsPoligono> Poligonos(Geometry g) =>
            Enumerable.Range(0, g.NumGeometries).Select(g.GetGeometryN).OfType<NtsPoligono>();

        internal static bool Contiene(NtsPoligono recinto, XYZ punto) => recinto.Contains(Fabrica.CreatePoint(new Coordinate(punto.X, punto.Y)));
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room() { Bic = BuiltInCategory.OST_Rooms; }

        /// <summary>El nombre con su número, como lo da Revit («Habitación 1»); al escribirlo se cambia solo el nombre.</summary>
        public override string Name
        {
            get => (Leer<string>(BuiltInParameter.ROOM_NAME) + " " + Number).Trim();
            set => Escribir(BuiltInParameter.ROOM_NAME, value);
        }

        public Level UpperLimit
        {
            get => Document?.GetElement(Leer<ElementId>(BuiltInParameter.ROOM_UPPER_LEVEL)) as Level;
            set => Escribir(BuiltInParameter.ROOM_UPPER_LEVEL, value?.Id ?? throw new ArgumentNullException(nameof(value)));
        }

        public double LimitOffset
        {
            get => Leer<double>(BuiltInParameter.ROOM_UPPER_OFFSET);
            set => Escribir(BuiltInParameter.ROOM_UPPER_OFFSET, value);
        }

        internal override IEnumerable<ElementId> Dependencias() => base.Dependencias().Append(Leer<ElementId>(BuiltInParameter.ROOM_UPPER_LEVEL));

        internal override void DefinirParametros(List<Parameter> p)
        {
            p.Add(Guardado(BuiltInParameter.ROOM_NAME));
            p.Add(Guardado(BuiltInParameter.ROOM_NUMBER));
            p.Add(Calculado(BuiltInParameter.ROOM_AREA, () => Area));
            p.Add(Calculado(BuiltInParameter.ROOM_PERIMETER, () => Perimeter));
            p.Add(Calculado(BuiltInParameter.ROOM_LEVEL_ID, () => LevelId));
            p.Add(Guardado(BuiltInParameter.ROOM_UPPER_LEVEL));
            p.Add(Guardado(BuiltInParameter.ROOM_UPPER_OFFSET));
            Identidad(p);
        }

        /// <summary>Una habitación «Habitación N» en el recinto, con límite superior a 8 pies de su nivel.</summary>
        internal static Room Crear(Document doc, Level nivel, NtsPoligono recinto)
        {
            var r = new Room();
            r.Colocar(recinto, nivel);
            int n = 1;
            while (doc.Elementos.OfType<Room>().Any(x => x.Number == n.ToString())) n++;
            r.Valores[BuiltInParameter.ROOM_NAME] = "Habitación";
            r.Valores[BuiltInParameter.ROOM_NUMBER] = n.ToString();
            r.Valores[BuiltInParameter.ROOM_UPPER_LEVEL] = nivel.Id;
            r.Valores[BuiltInParameter.ROOM_UPPER_OFFSET] = 8.0;
            return doc.Agregar(r);
        }
    }

    public class RoomTag : Element
    {
        internal RoomTag(Room habitacion) { RoomId = habitacion.Id; Bic = BuiltInCategory.OST_RoomTags; }
        internal ElementId RoomId { get; }
        public Room Room => Document?.GetElement(RoomId) as Room;
        public override string Name { get => Document?.GetElement(TipoId)?.Name; set => throw new InvalidOperationException("El nombre es el de su tipo."); }
        internal override IEnumerable<ElementId> Dependencias() => base.Dependencias().Append(RoomId);
    }
}
