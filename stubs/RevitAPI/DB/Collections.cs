// Parte del sustituto de la API de Revit: la base común de sus colecciones (CurveArray, PhaseArray, CategorySet...).
using System.Collections;

namespace Autodesk.Revit.DB;

/// <summary>Solo del sustituto: lista con Size, IsEmpty y recorrido, como las colecciones de Revit.</summary>
public abstract class ColeccionRevit<T> : IEnumerable<T>
{
    internal readonly List<T> Lista;
    protected ColeccionRevit() { Lista = new List<T>(); }
    protected ColeccionRevit(IEnumerable<T> elementos) { Lista = elementos.ToList(); }

    public int Size => Lista.Count;
    public bool IsEmpty => Lista.Count == 0;
    public IEnumerator<T> GetEnumerator() => Lista.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
