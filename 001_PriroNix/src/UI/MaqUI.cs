using System.Windows.Media;

namespace PriroNix.UI
{
    /// <summary>La pintura compartida de las ventanas de PRIRONIX (paneles, topografía, avisos).</summary>
    public static class MaqUI
    {
        /// <summary>Pincel sólido de un color "#RRGGBB" (o "#AARRGGBB").</summary>
        public static SolidColorBrush Br(string hex)
            => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
