namespace PriroNix.UI
{
    /// <summary>Estado de un <see cref="MaqAviso"/>: da su color y su icono.</summary>
    public enum AvisoTipo
    {
        Exito,
        Advertencia,
        Error,
        /// <summary>
        /// Celeste reuses Exito's check icon with sky-blue colors.
        /// </summary>
        Celeste,
        Info
    }
}
