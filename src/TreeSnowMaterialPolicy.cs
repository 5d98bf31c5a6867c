/*
 * Static formulas for snow sizes, deposit counts, stock retention and on-screen coverage, with no
 * state of their own. Particle areas come from mass or size times the mapping scale. ProjectRound
 * converts a flying particle into a drawn diameter and alpha whose coverage matches resting
 * material.
 */
namespace DesktopFir
{
    using System;
    using System.Collections.Generic;
    /// <summary>Pure deposit and appearance rules for snow material.</summary>
    internal static class TreeSnowMaterialPolicy
    {
        /// <summary>
        /// Coverage per squared diameter for round tiles whose size ProjectRound derives from
        /// depth.
        /// </summary>
        const double RoundTileCoverage = 0.07521182789522031;
        /// <summary>
        /// Gives 4.8 for 0 and 13.5 for 1; the 1.3 power favours small flakes, so 0.5 gives about
        /// 8.33.
        /// </summary>
        internal static double BirthDiameter(double randomUnit) { return 4.8 + 8.7 * Math.Pow(randomUnit, 1.3); }
        /// <summary>
        /// Shrinks the diameters in a batch until the drawn coverage is at most .75 of its mass.
        /// The square root is used because coverage grows with diameter squared, and the Min keeps
        /// flakes from ever growing.
        /// </summary>
        internal static void SetReleaseAppearance(List<SnowFlight.Particle> batch)
        {
            double exposed = 0d, mass = 0d;
            foreach (SnowFlight.Particle item in batch) { exposed += SnowArt.TreePowderCoverage * item.VisualDiameter * item.VisualDiameter; mass += item.Mass; }
            // An empty batch, or one with no mass or no size, is left unchanged.
            if (exposed <= 0d || mass <= 0d) return;
            double scale = Math.Min(1d, Math.Sqrt(.75 * mass / exposed));
            for (int index = 0; index < batch.Count; index++) { SnowFlight.Particle next = batch[index]; next.VisualDiameter *= scale; batch[index] = next; }
        }
        internal static int DesiredCount(double area, double unit, bool brushed)
        {
            int ceiling = brushed ? 180 : 360;
            // Allows one piece per 24 unit² (32 when brushed), at least 1, capped at 360 or 180.
            // Area 1000 with unit 2 gives ceil(10.4) = 11. The .001 floor guards against a zero
            // unit.
            return Math.Max(1, Math.Min(ceiling, (int)Math.Ceiling(area / Math.Max(.001, (brushed ? 32 : 24) * unit * unit))));
        }
        internal static double SurfaceArea(double width, double height) { return Math.Max(0d, width * height * .39d); }
        internal static double RetainDeposit(ref double stock, double offered, double area, double limit)
        {
            // The negated tests also reject NaN input.
            if (!(offered > 0d) || !(area > 0d)) return 0d;
            // Stock is a per-area density, so the space left is (limit − stock) × area. With stock
            // .2, limit 1, area 10 and 20 offered, 8 is accepted and stock reaches 1.0.
            double accepted = Math.Min(offered, Math.Max(0d, limit - stock) * area);
            stock += accepted / area;
            return accepted;
        }
        /// <summary>Physical mass, or for mass-free particles without a duration an area derived from their size.</summary>
        internal static double ParticleArea(SnowFlight.Particle value)
        {
            if (value.Mass > 0d) return value.Mass;
            // Mass-free particles that have a duration count as zero area.
            return value.Duration <= 0d ? .28 * value.Size * value.Size : 0d;
        }
        /// <summary>Area factor of the particle's source mapping; 1 when no scale is set.</summary>
        internal static double MappingArea(SnowFlight.Particle value)
        {
            return value.ScaleX > 0d && value.ScaleY > 0d ? value.ScaleX * value.ScaleY : 1d;
        }
        internal static double PhysicalArea(SnowFlight.Particle value) { return ParticleArea(value) * MappingArea(value); }
        /// <summary>Projects transient round tiles into the same exposed-pixel coverage as resting material.</summary>
        internal static double ProjectRound(SnowFlight.Sprite particle, double unit, out double diameter, out float alpha)
        {
            // Particles with an explicit visual diameter draw fully opaque at that size, stretched
            // by ScaleY.
            if (particle.VisualDiameter > 0d) { diameter = particle.VisualDiameter * (particle.ScaleY > 0d ? particle.ScaleY : 1d); alpha = 1f; return SnowArt.TreePowderCoverage * diameter * diameter; }
            // Depth rises from 0 toward 1 as size grows against 3 × unit; size = 3 × unit gives
            // .5.
            double size = Math.Max(0d, particle.Size), depth = size / (size + 3d * unit), unitDiameter = DesktopSnowWorld.FlakeDrawSize(1, 1, unit), farDiameter = DesktopSnowWorld.FlakeDrawSize(0, 2, unit);
            diameter = unitDiameter + (farDiameter - unitDiameter) * depth;
            double targetCoverage = RoundTileCoverage * diameter * diameter, baseAlpha = DesktopSnowWorld.ParallaxOpacity(0) + depth * (DesktopSnowWorld.ParallaxOpacity(2) - DesktopSnowWorld.ParallaxOpacity(0));
            // Alpha is capped so the drawn coverage never exceeds the particle's material area.
            alpha = (float)(particle.MaterialArea > 0d ? Math.Min(baseAlpha, particle.MaterialArea / targetCoverage) : baseAlpha);
            return targetCoverage * alpha;
        }
    }
}
