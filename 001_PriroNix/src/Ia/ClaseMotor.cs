namespace PriroNix.Ia;

/// <summary>La CLI que hay detrás de un <see cref="Motor"/>: cada una se instala, se lanza y habla a su manera.</summary>
internal enum ClaseMotor
{
    /// <summary>
    /// Conversacion treats every value other than Claude and Codex as Gemini.
    /// </summary>
    Claude,
    Codex,
    Gemini
}
