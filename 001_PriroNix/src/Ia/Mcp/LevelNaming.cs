using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PriroNix.Ia.Mcp
{
    /// <summary>
    /// Naming de NIVELES (levels) para Revit.
    ///
    /// CONVENCIÓN:
    ///   Nombre del NIVEL:  &lt;PREFIJO&gt; &lt;SIGNO&gt;&lt;COTA&gt;m   →  "N.P.T. +0.00m", "N.P.T. −3.21m".
    ///   El patrón por defecto es <see cref="PatronPorDefecto"/>.
    ///   Las vistas cuyo nombre empieza por la cabecera "prefijo signo cota m" se pueden
    ///   realinear con el nuevo nombre del nivel.
    /// </summary>
    internal static class LevelNaming
    {
        /// <summary>
        /// Metres per foot.
        /// </summary>
        public const double FT = 0.3048;
        /// <summary>
        /// A cota within ±0.001 m counts as zero when the sign is chosen.
        /// </summary>
        public const double TOL = 0.001;

        public const string PatronPorDefecto = "N.P.T. {+/-}{cota}m";

        // ---- Construcción del nombre de nivel ----
        public enum Signo { Ascii, Tipografico }

        /// <summary>
        /// Genera el nombre de nivel completo con prefijo configurable.
        /// {+/-} y {signo} → signo según el estilo: Ascii '+' / '-'; Tipografico '+' / '−' / '±' (cero).
        /// {cota} → valor absoluto en metros con 2 decimales.
        /// </summary>
        public static string ConstruirNombre(double cotaM, string patron, Signo estilo = Signo.Tipografico)
        {
            // Examples with Tipografico: 2.5 gives "+2.50", -3.214 gives "−3.21", 0.0004 gives
            // "±0.00", and -0.004 gives "−0.00" because the sign is chosen before rounding. Ascii
            // never produces '±'.
            string signo;
            if (estilo == Signo.Ascii)
                signo = cotaM < -TOL ? "-" : "+";
            else
                signo = cotaM > TOL ? "+" : cotaM < -TOL ? "−" : "±";
            string cotaAbs = Math.Abs(cotaM).ToString("0.00", CultureInfo.InvariantCulture);
            return patron
                .Replace("{+/-}", signo)
                .Replace("{signo}", signo)
                .Replace("{cota}", cotaAbs);
        }

        /// <summary>
        /// Revit no acepta DOS niveles con el mismo nombre. Varios niveles pueden caer en la
        /// misma centésima (1.50 y 1.53 → "N.P.T. +1.50m"). Si el nombre está cogido, se
        /// reintenta con un sufijo invisible cada vez más largo hasta conseguir uno libre;
        /// tras 50 intentos, se falla.
        /// </summary>
        public static string PonerNombreUnico(Action<string> set, string desired)
        {
            string nombre = desired;
            // Any exception from set is treated as a name clash. The loop tries desired, then
            // desired plus 1, 2, and up to 50 zero-width spaces. The 51st failure is rethrown.
            for (int s = 0; ; s++)
            {
                try { set(nombre); return nombre; }
                catch (Exception)
                {
                    if (s >= 50) throw;
                    nombre = desired + new string('\u200B', s + 1);
                }
            }
        }

        // ---- Reemplazo de cota en texto (TextNote / RevisionCloud) ----
        /// <summary>
        /// Sustituye la primera aparición de un valor absoluto en metros por el nuevo, cubriendo
        /// el signo (+1.12 / -1.12 / −1.12 / ±1.12 / 1.12), siempre que no la preceda ni la siga otra cifra.
        /// </summary>
        public static string ReemplazarCota(string text, double oldCotaM, double newCotaM)
        {
            if (string.IsNullOrEmpty(text)) return text;
            string oldAbs = Math.Abs(oldCotaM).ToString("0.00", CultureInfo.InvariantCulture);
            string newAbs = Math.Abs(newCotaM).ToString("0.00", CultureInfo.InvariantCulture);
            // The digit guards stop 1.12 from matching inside 11.12 or 1.125. The count of 1
            // limits the change to the first match.
            var rx = new Regex("(?<![0-9])([+\\-−±]?)" + Regex.Escape(oldAbs) + "(?![0-9])");
            return rx.Replace(text, m =>
            {
                string signoViejo = m.Groups[1].Value;
                bool esNegOld = oldCotaM < -TOL;
                bool esNegNew = newCotaM < -TOL;
                bool esCeroOld = Math.Abs(oldCotaM) <= TOL;
                bool esCeroNew = Math.Abs(newCotaM) <= TOL;
                string signoNuevo = signoViejo;
                // The sign changes only when the cota crosses zero or changes sign. Example:
                // "+1.12" with old 1.12 and new -1.14 becomes "-1.14". An old "−" keeps the
                // typographic minus. A missing sign stays missing unless the new value is
                // negative.
                if (esNegOld != esNegNew || esCeroOld != esCeroNew)
                {
                    if (esNegNew) signoNuevo = signoViejo == "−" ? "−" : "-";
                    else if (esCeroNew) signoNuevo = signoViejo.Length == 0 ? "" : "±";
                    else signoNuevo = signoViejo.Length == 0 ? "" : "+";
                }
                return signoNuevo + newAbs;
            }, 1);
        }

        // ---- Cabecera de vista ligada al nivel ----
        private static readonly Regex RxCabecera = new Regex(
            @"^\s*(?<pre>[A-Za-zÀ-ÿ]+(?:\.[A-Za-zÀ-ÿ]+)*\.?)\s*[+\-−±]?\s*\d+\.\d+\s*m",
            RegexOptions.Compiled);

        /// <summary>Prefijo (todo lo anterior a la cota) de un nombre de nivel o de vista de cabecera.</summary>
        public static string PrefijoDe(string nombre)
        {
            // A blank name falls back to the default prefix. A name without a cabecera gives its
            // first word.
            if (string.IsNullOrWhiteSpace(nombre)) return "N.P.T.";
            var m = RxCabecera.Match(nombre);
            if (m.Success) return m.Groups["pre"].Value;
            return nombre.Trim().Split(new[] { ' ' }, 2)[0];
        }

        /// <summary>
        /// Reescribe la cabecera de un nombre de vista: toda la cabecera "pre signo cota m" → nueva.
        /// "APP. -1.09m | RC 120 | BANCADA 70" → "RTE. -1.14m | RC 120 | BANCADA 70".
        /// Devuelve el nombre original si la vista no habla del nivel.
        /// </summary>
        public static string ReemplazarCabecera(string viewName, string nuevoNombreNivel)
        {
            if (string.IsNullOrEmpty(viewName)) return viewName;
            var m = RxCabecera.Match(viewName);
            if (!m.Success) return viewName;
            // The pattern is anchored at the start, so leading spaces are dropped along with the
            // old cabecera. Only the text after "m" is kept.
            return nuevoNombreNivel + viewName.Substring(m.Index + m.Length);
        }
    }
}
