namespace PriroNixSetup;

/// <summary>Cómo terminó la instalación (o la desinstalación) en una versión de Revit.</summary>
internal enum Estado { Ok, SinPermiso, Bloqueado, Error }

/// <summary>El resultado en un año de Revit: su estado y, si falló, el porqué.</summary>
internal sealed class Resultado
{
    public int Anio { get; set; }
    public Estado Estado { get; set; }
    /// <summary>
    /// Read only for SinPermiso and other failures; may stay null otherwise.
    /// </summary>
    public string? Detalle { get; set; }
}
