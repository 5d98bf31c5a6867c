/*
 * Lays out evenly spaced WPF tick labels and manages the performance settings as a unit.
 * PerformanceOptions copies the performance fields out of DesktopSnowSettings with Capture and
 * writes them back with Apply. It can compare two snapshots and store or load one as a
 * performanceCustom XML element. PerformanceProfilePolicy turns profile names into quality and
 * frame rate values. Its Reconcile switches edited settings to "custom" once they stop matching
 * the active profile, and ApplyPreset saves the custom snapshot before a preset overwrites the
 * fields. PerformanceResourceBudget turns the effective quality level into a fixed tree snow
 * height.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;

namespace DesktopFir
{
    /// <summary>
    /// Places labels under tick positions spaced evenly across the width, with the first tick 14
    /// units in from the left edge and the last 14 units in from the right.
    /// </summary>
    internal sealed class PerformanceTickLabels : Panel
    {
        /// <summary>
        /// Each label becomes a small, centered, wrapping TextBlock, so long labels wrap inside
        /// their cell rather than overlapping their neighbours.
        /// </summary>
        internal PerformanceTickLabels(string[] labels)
        {
            foreach (string label in labels)
            {
                Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 11,
                    Foreground = EditorTheme.Secondary,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center
                });
            }
            Margin = new Thickness(0, 0, 0, 2);
        }

        /// <summary>
        /// Finds the horizontal slot for a label; only Left and Width matter, so height is 0. With
        /// width 480 and 5 labels, ticks are 452/4 = 113 apart. Index 1 centers at 127 and gets
        /// 72.5 to 181.5, keeping a 2-unit gap on each side. The first slot starts at 0 and the
        /// last ends at width. Math.Max(1, Count - 1) avoids dividing by zero when there is a
        /// single label, whose slot then spans the whole width.
        /// </summary>
        private Rect Cell(int index, double width)
        {
            double margin = Math.Max(0, width - 28) / Math.Max(1, Children.Count - 1);
            double center = 14 + index * margin;
            double left = index == 0 ? 0 : center - margin * 0.5 + 2;
            double right = index == Children.Count - 1 ? width : center + margin * 0.5 - 2;
            return new Rect(Math.Max(0, left), 0, Math.Max(1, right - left), 0);
        }

        /// <summary>
        /// Measures each label against its slot width so that wrapping matches the arrange pass. An
        /// unbounded width falls back to 480. The panel reports zero desired width and the height
        /// of its tallest label.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            double height = 0, width = double.IsInfinity(available.Width) ? 480 : available.Width;
            for (int i = 0; i < Children.Count; i++)
            {
                Children[i].Measure(new Size(Cell(i, width).Width, double.PositiveInfinity));
                height = Math.Max(height, Children[i].DesiredSize.Height);
            }
            return new Size(0, height);
        }

        protected override Size ArrangeOverride(Size final)
        {
            for (int i = 0; i < Children.Count; i++)
            {
                UIElement child = Children[i];
                Rect cell = Cell(i, final.Width);
                // Uses the same tick center formula as Cell, which does not return the center
                // itself.
                double center = 14 + i * Math.Max(0, final.Width - 28) / Math.Max(1, Children.Count - 1);
                // Centers the label on its tick, then clamps it inside its slot. A label wider
                // than its slot starts at the slot's left edge.
                double left = Math.Max(cell.Left,
                    Math.Min(cell.Right - child.DesiredSize.Width, center - child.DesiredSize.Width * 0.5));
                // Caps the width at the slot width so no label spills into a neighbouring slot.
                child.Arrange(new Rect(left, 0, Math.Min(cell.Width, child.DesiredSize.Width), final.Height));
            }
            return final;
        }
    }

    // One complete presentation of every setting owned by the performance model.
    // Custom replays it exactly.
    internal sealed class PerformanceOptions
    {
        /// <summary>
        /// Fps holds a value FrameRatePolicy.Normalize leaves unchanged; Quality is 0 to 2;
        /// WindowParticles is kept between 0 and 1.5 when read from XML.
        /// </summary>
        internal int Fps;
        internal int Layers;
        internal int Quality = 2;
        internal double Intensity;
        internal bool Balls;
        internal bool Snowmen;
        internal bool Wind;
        internal bool Cursor;
        internal bool Decorations;
        internal bool Lighting;
        internal bool BranchLighting;
        internal double WindowParticles = 1;

        /// <summary>
        /// Every field is an int, double or bool, so a memberwise clone gives a fully independent
        /// snapshot.
        /// </summary>
        internal PerformanceOptions Copy() { return (PerformanceOptions)MemberwiseClone(); }

        /// <summary>
        /// Quality comes from QualityLevel, not GraphicsQuality directly, so a named preset's
        /// implied quality is what gets recorded.
        /// </summary>
        internal static PerformanceOptions Capture(DesktopSnowSettings s)
        {
            return new PerformanceOptions
            {
                Fps = FrameRatePolicy.Normalize(s.RenderFpsMode), Layers = s.SnowLayers,
                Quality = PerformanceProfilePolicy.QualityLevel(s),
                Intensity = s.Density, Balls = s.BallPhysicsEnabled, Snowmen = s.SnowmanAnimationEnabled,
                Wind = s.TreeWindEnabled, Cursor = s.TreeCursorEnabled, Decorations = s.DecorationSwayEnabled,
                Lighting = s.AdvancedLightingEnabled, BranchLighting = s.BranchLightingEnabled,
                WindowParticles = s.WindowSnowParticleAmount
            };
        }
        /// <summary>
        /// Quality goes straight into GraphicsQuality and the profile name is left alone, so
        /// callers must set PerformanceProfile themselves.
        /// </summary>
        internal void Apply(DesktopSnowSettings s)
        {
            s.RenderFpsMode = Fps; s.SnowLayers = Layers; s.GraphicsQuality = Quality; s.Density = Intensity; s.BallPhysicsEnabled = Balls;
            s.SnowmanAnimationEnabled = Snowmen; s.TreeWindEnabled = Wind; s.TreeCursorEnabled = Cursor;
            s.DecorationSwayEnabled = Decorations; s.AdvancedLightingEnabled = Lighting; s.BranchLightingEnabled = BranchLighting;
            s.WindowSnowParticleAmount = WindowParticles;
        }
        /// <summary>
        /// A null argument gives false. The doubles match when they differ by less than 1e-9, so
        /// tiny rounding differences do not count as edits.
        /// </summary>
        internal bool Same(PerformanceOptions other)
        {
            return other != null && Fps == other.Fps && Layers == other.Layers && Quality == other.Quality &&
                Math.Abs(Intensity - other.Intensity) < 0.000000001 && Balls == other.Balls && Snowmen == other.Snowmen && Wind == other.Wind &&
                Cursor == other.Cursor &&
                Decorations == other.Decorations && Lighting == other.Lighting && BranchLighting == other.BranchLighting &&
                Math.Abs(WindowParticles - other.WindowParticles) < 0.000000001;
        }
        /// <summary>
        /// Booleans are written as 1 or 0. The attribute names must stay in step with those Read
        /// looks up.
        /// </summary>
        internal XElement Write()
        {
            return new XElement("performanceCustom",
                new XAttribute("fps", Fps), new XAttribute("layers", Layers), new XAttribute("quality", Quality),
                new XAttribute("intensity", Intensity), new XAttribute("balls", Balls ? 1 : 0),
                new XAttribute("snowmen", Snowmen ? 1 : 0), new XAttribute("wind", Wind ? 1 : 0),
                new XAttribute("cursor", Cursor ? 1 : 0), new XAttribute("decorations", Decorations ? 1 : 0),
                new XAttribute("lighting", Lighting ? 1 : 0), new XAttribute("branchLighting", BranchLighting ? 1 : 0),
                new XAttribute("windowSnowParticles", WindowParticles));
        }
        /// <summary>
        /// Fps and intensity are required: if either is missing or invalid, the result is null.
        /// Every other field falls back to a default. A missing flag counts as on, except wind,
        /// which is on only when it is exactly "1". A missing cursor flag follows wind unless wind
        /// is "0", and a missing branchLighting flag follows lighting.
        /// </summary>
        internal static PerformanceOptions Read(XElement value, int fallbackQuality = 2)
        {
            if (value == null) return null;
            int fps, layers; double intensity;
            // Rejects any fps that normalizing would change, so only values the frame-rate policy
            // already accepts are kept.
            if (!int.TryParse((string)value.Attribute("fps"), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out fps) || FrameRatePolicy.Normalize(fps) != fps ||
                !double.TryParse((string)value.Attribute("intensity"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out intensity) || !Scene.IsFinite(intensity) || intensity < 0)
                return null;
            intensity = Math.Min(DesktopSnowSettings.MaximumSnowIntensity, intensity);
            // Layers outside 1 to 4, or missing, become 3.
            if (!int.TryParse((string)value.Attribute("layers"), out layers) || layers < 1 || layers > 4) layers = 3;
            bool lightingDefault = (string)value.Attribute("lighting") != "0";
            int quality;
            // An invalid quality falls back to fallbackQuality clamped to 0 to 2; a fallback of 5
            // becomes 2.
            if (!int.TryParse((string)value.Attribute("quality"), out quality) || quality < 0 || quality > 2)
                quality = Math.Max(0, Math.Min(2, fallbackQuality));
            double particles;
            if (!double.TryParse((string)value.Attribute("windowSnowParticles"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out particles) || !Scene.IsFinite(particles))
                particles = 1;
            // Particles are clamped, so 2.0 becomes 1.5 and -0.3 becomes 0.
            return new PerformanceOptions { Fps = fps, Layers = layers, Quality = quality, Intensity = intensity,
                Balls = (string)value.Attribute("balls") != "0",
                Snowmen = (string)value.Attribute("snowmen") != "0", Wind = (string)value.Attribute("wind") == "1",
                Cursor = value.Attribute("cursor") == null ? (string)value.Attribute("wind") != "0" : (string)value.Attribute("cursor") != "0", Decorations = (string)value.Attribute("decorations") != "0",
                Lighting = lightingDefault, BranchLighting = value.Attribute("branchLighting") == null ? lightingDefault : (string)value.Attribute("branchLighting") != "0",
                WindowParticles = Math.Max(0, Math.Min(1.5, particles)) };
        }
    }

    // Presets are explicit complete snapshots.
    internal static class PerformanceProfilePolicy
    {
        /// <summary>
        /// Null settings give 2. "low", "medium", "high" and "max" pin the level, with "high" and
        /// "max" both giving 2. Any other profile, such as "auto" or "custom", uses GraphicsQuality
        /// clamped to 0 to 2.
        /// </summary>
        internal static int QualityLevel(DesktopSnowSettings settings)
        {
            if (settings == null) return 2;
            if (settings.PerformanceProfile == "low") return 0;
            if (settings.PerformanceProfile == "medium") return 1;
            if (settings.PerformanceProfile == "high" || settings.PerformanceProfile == "max") return 2;
            return Math.Max(0, Math.Min(2, settings.GraphicsQuality));
        }
        internal static int FrameRateForQuality(int quality)
        {
            // Negative quality is treated as 0 and anything above 1 gives 120.
            return quality <= 0 ? 30 : quality == 1 ? 60 : 120;
        }
        internal static int FrameRateForPreset(string profile)
        {
            // Any name other than "max", "high" or "medium", including "auto" and "custom", gives
            // 30.
            return profile == "max" ? 144 : profile == "high" ? 120 : profile == "medium" ? 60 : 30;
        }
        internal static string Normalize(string value)
        {
            // Unknown names, null included, become "custom".
            return value == "auto" || value == "low" || value == "medium" || value == "high" ||
                value == "max" || value == "custom" ? value : "custom";
        }
        internal static void CaptureCustom(DesktopSnowSettings settings)
        {
            settings.CustomPerformance = PerformanceOptions.Capture(settings);
        }
        /// <summary>
        /// Works on a copy of edited and keeps the previous profile and custom snapshot unless the
        /// edit breaks the profile. For example, under "high", lowering Density from 0.75 to 0.6
        /// makes the snapshots differ. The profile becomes "custom", GraphicsQuality is pinned to 2
        /// from the preset, and the new values are captured.
        /// </summary>
        internal static DesktopSnowSettings Reconcile(DesktopSnowSettings previous, DesktopSnowSettings edited)
        {
            DesktopSnowSettings result = edited.Copy();
            if (previous == null) { result.PerformanceProfile = "custom"; CaptureCustom(result); return result; }
            result.PerformanceProfile = previous.PerformanceProfile;
            result.CustomPerformance = previous.CustomPerformance == null
                ? PerformanceOptions.Capture(previous) : previous.CustomPerformance.Copy();
            bool quality = edited.GraphicsQuality != previous.GraphicsQuality;
            // Capture(result) runs while result still carries the previous profile, so the quality
            // fields compare on equal terms and only real edits differ.
            if (quality || !PerformanceOptions.Capture(previous).Same(PerformanceOptions.Capture(result)))
            {
                result.GraphicsQuality = quality ? Math.Max(0, Math.Min(2, edited.GraphicsQuality))
                    : QualityLevel(previous);
                result.PerformanceProfile = "custom";
                CaptureCustom(result);
            }
            return result;
        }
        /// <summary>
        /// Works on a copy of source and guarantees a custom snapshot exists. When source is
        /// already custom, the snapshot is refreshed from its current values, so switching back to
        /// "custom" later restores them.
        /// </summary>
        internal static DesktopSnowSettings ApplyPreset(DesktopSnowSettings source, string profile)
        {
            DesktopSnowSettings settings = source.Copy();
            profile = Normalize(profile);
            if (settings.CustomPerformance == null) settings.CustomPerformance = PerformanceOptions.Capture(source);
            if (source.PerformanceProfile == "custom") CaptureCustom(settings);
            // "auto" only records the profile name and leaves every setting unchanged.
            if (profile == "auto") { settings.PerformanceProfile = profile; return settings; }
            if (profile == "custom")
            {
                if (settings.CustomPerformance != null) settings.CustomPerformance.Apply(settings);
            }
            else
            {
                // For example, "high" gives quality 2, 120 fps, density 0.75, 4 layers and
                // particles 0.85. Tree wind keeps the source's choice except under "low", which
                // turns it off. Branch lighting is on only under "max".
                bool low = profile == "low", medium = profile == "medium";
                settings.GraphicsQuality = low ? 0 : medium ? 1 : 2;
                settings.RenderFpsMode = FrameRateForPreset(profile);
                settings.Density = low ? 0.35 : medium ? 0.5 : profile == "high" ? 0.75 : 1.0;
                settings.SnowLayers = low ? 2 : medium ? 3 : 4;
                settings.BallPhysicsEnabled = true; settings.TreeWindEnabled = !low && source.TreeWindEnabled;
                settings.TreeCursorEnabled = true; settings.DecorationSwayEnabled = !low;
                settings.AdvancedLightingEnabled = !low; settings.BranchLightingEnabled = profile == "max";
                settings.WindowSnowParticleAmount = low ? 0.4 : medium ? 0.65 : profile == "high" ? 0.85 : 1.0;
            }
            settings.PerformanceProfile = profile;
            return settings;
        }
    }

    internal sealed class PerformanceResourceBudget
    {
        internal readonly int Quality;
        internal readonly int TreeSnowHeight;

        private PerformanceResourceBudget(int quality, int treeSnowHeight)
        {
            Quality = quality; TreeSnowHeight = treeSnowHeight;
        }

        internal static PerformanceResourceBudget For(DesktopSnowSettings settings)
        {
            int quality = PerformanceProfilePolicy.QualityLevel(settings);
            // Quality 2 gives a tree snow height of 848, quality 1 gives 720 and quality 0 gives
            // 640.
            return new PerformanceResourceBudget(quality, quality == 2 ? 848 : quality == 1 ? 720 : 640);
        }
    }

}
