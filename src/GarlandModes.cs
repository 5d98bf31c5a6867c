/*
 * Turns a light mode name and elapsed seconds into a brightness for each light and, in the
 * colour-cycling mode, a new colour. Power and Color both call Resolve first, so the combined mode
 * acts as whichever single mode its time slot picks. Normalize replaces an unknown mode name with
 * the default for the shape.
 */
using System;
using System.Linq;
using System.Windows.Media;

namespace DesktopFir
{
    internal static class GarlandModes
    {
        public static readonly string[] Ids = { "steady", "breathe", "twinkle", "chase", "wave", "flash", "colors", "combination" };
        /// <summary>
        /// Display names, in the same order as Ids.
        /// </summary>
        public static readonly string[] Names = { AppLanguage.T("Постоянный свет"), AppLanguage.T("Плавное дыхание"), AppLanguage.T("Мерцание"), AppLanguage.T("Бегущие огни"), AppLanguage.T("Световая волна"), AppLanguage.T("Мигание"), AppLanguage.T("Смена цветов"), AppLanguage.T("Комбинированный") };

        public static string DefaultFor(string shape) { return shape == "retro" ? "twinkle" : "steady"; }

        public static string Normalize(string shape, string mode)
        {
            return Array.IndexOf(Ids, mode) < 0 ? DefaultFor(shape) : mode;
        }

        internal static string Resolve(string mode, double seconds)
        {
            // The combined mode steps through Ids 1 to 6, breathe to colors, for 7 seconds each.
            // For example, at 15 seconds (int)(15/7) % 6 = 2, which selects chase.
            return mode != "combination" ? mode : Ids[1 + (int)(seconds / 7.0) % 6];
        }

        public static double Power(string mode, double seconds, int index)
        {
            mode = Resolve(mode, seconds);
            switch (mode)
            {
                case "breathe":
                    double a = 0.5 + 0.5 * Math.Sin(seconds * 1.75);
                    return 0.06 + 0.94 * a * a;
                case "twinkle":
                    // Lights fall into three groups spaced about a third of a cycle apart, with a
                    // small extra lag for each later group of three. Smoothstep then eases g.
                    double g = 0.5 + 0.5 * Math.Cos(seconds * 2.05 + index % 3 * 2.0944 + index / 3 * 0.21);
                    return 0.08 + 0.92 * g * g * (3.0 - 2.0 * g);
                case "chase":
                    // The C# % operator keeps the sign, so negative values are wrapped into 0..8.
                    // The result is a pulse that moves 5 lights per second and lights every 8th
                    // light.
                    double c = (index - seconds * 5.0) % 8.0;
                    if (c < 0.0) c += 8.0;
                    return 0.035 + 0.965 * Math.Exp(-c * c / 1.7);
                case "wave":
                    double w = 0.5 + 0.5 * Math.Sin(seconds * 2.6 - index * 0.64);
                    return 0.055 + 0.945 * w * w;
                case "flash":
                    return Math.Sin(seconds * 4.4) <= 0.12 ? 0.035 : 1.0;
                default:
                    return 1.0;
            }
        }

        /// <summary>
        /// Keeps only the hue of the original and rotates it by 0.075 turns per second, rounded to
        /// 48 steps. It returns that hue at full saturation and brightness, so a grey original
        /// starts from red.
        /// </summary>
        public static System.Windows.Media.Color Color(System.Windows.Media.Color original, string mode, double seconds)
        {
            if (Resolve(mode, seconds) != "colors") return original;
            double high = Math.Max(original.R, Math.Max(original.G, original.B));
            double low = Math.Min(original.R, Math.Min(original.G, original.B));
            double hue = 0.0;
            if (high > low)
            {
                hue = high == original.R ? (original.G - original.B) / (high - low)
                    : high == original.G ? 2.0 + (original.B - original.R) / (high - low)
                    : 4.0 + (original.R - original.G) / (high - low);
                hue /= 6.0;
                if (hue < 0.0) hue++;
            }
            hue = Math.Round((hue + seconds * 0.075) % 1.0 * 48.0) / 48.0;
            Func<double, byte> channel = shift => (byte)(255.0 * Math.Max(0.0, Math.Min(1.0, Math.Abs((hue * 6.0 + shift) % 6.0 - 3.0) - 1.0)));
            return System.Windows.Media.Color.FromRgb(channel(0.0), channel(4.0), channel(2.0));
        }
    }
}
