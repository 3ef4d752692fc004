using System;
using System.Drawing;

namespace ZALVAVIA.Automator
{
    public static class ColorExtensions
    {
#if PRESENTATIONCORE
        // Built only where WPF's PresentationCore is at hand (define PRESENTATIONCORE): under Mono
        // it is missing, and MEF, reading these signatures, would fail the whole composition.
        public static Color ToSystemDrawingColor(this System.Windows.Media.Color color)
        {
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        public static System.Windows.Media.Color ToSystemWindowsMediaColor(this Color color)
        {
            return System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
#endif

        /// <summary>
        /// Default format writes alpha first as two hex digits per channel, e.g. opaque red gives
        /// "#FFFF0000", which the string parser below reads back.
        /// </summary>
        public static string ToString(this Color color, string format)
        {
            if (format == null)
                format = "#{0:X2}{1:X2}{2:X2}{3:X2}";
            return string.Format(format, color.A, color.R, color.G, color.B);
        }

        public static Color ToSystemDrawingColor(this string colorString, Color defaultColor)
        {
            // Null or empty falls back to the caller's colour instead of failing.
            if (string.IsNullOrEmpty(colorString))
                return defaultColor;
            Color color = Color.FromName(colorString);
            // Names like "Red" resolve here; anything else is tried as hex, with or without a
            // leading "#".
            if (!color.IsKnownColor)
            {
                try
                {
                    // "#AARRGGBB" or "#RRGGBB" (opaque), parsed without WPF's ColorConverter.
                    string hex = colorString.TrimStart('#');
                    if (hex.Length != 6 && hex.Length != 8)
                        throw new FormatException(colorString);
                    color = Color.FromArgb((int)(Convert.ToUInt32(hex, 16) | (hex.Length == 6 ? 0xFF000000 : 0)));
                }
                catch (Exception ex)
                {
                    // Any parse failure surfaces as ArgumentException carrying the original error.
                    throw new ArgumentException($"There is no color named \"{colorString}\"", ex);
                }
            }
            return color;
        }
    }
}
