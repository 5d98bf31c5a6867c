/*
 * Turns machine measurements into snow settings and scales those settings back while the app runs.
 * PerformanceCapabilities.Read collects the processor count and physical memory.
 * AutomaticPerformancePolicy.QualityFor maps these to a quality level of 0, 1 or 2, and Recommend
 * builds a full settings copy from that level. AutomaticLoadMonitor counts frames and timing gaps
 * in windows of at least two seconds. It returns 1 or 2 after two slow windows in a row, and 0
 * otherwise.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;

namespace DesktopFir
{
    internal sealed class PerformanceCapabilities
    {
        internal int Processors;
        internal long MemoryMiB;
        /// <summary>
        /// Read does not probe this; it is copied from the argument passed to Read.
        /// </summary>
        internal bool HardwareBranches;

        /// <summary>
        /// Field order and sizes follow the native MEMORYSTATUSEX layout, which
        /// GlobalMemoryStatusEx fills in place; Length must hold the struct size before the call.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MemoryStatus
        {
            internal uint Length;
            internal uint Load;
            internal ulong TotalPhysical;
            internal ulong AvailablePhysical;
            internal ulong TotalPage;
            internal ulong AvailablePage;
            internal ulong TotalVirtual;
            internal ulong AvailableVirtual;
            internal ulong Extended;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

        internal static PerformanceCapabilities Read(bool hardware)
        {
            // The 8192 MiB default stays when the call returns false or the native entry cannot be
            // found, and it places the machine at quality 0 in QualityFor.
            var memory = 8192L;
            try
            {
                var status = new MemoryStatus { Length = (uint)Marshal.SizeOf(typeof(MemoryStatus)) };
                if (GlobalMemoryStatusEx(ref status))
                {
                    // Integer division from bytes to MiB, e.g. 17179869184 bytes gives 16384.
                    memory = (long)(status.TotalPhysical / (1024UL * 1024UL));
                }
            }
            catch (DllNotFoundException) { }   // keep the 8 GiB estimate
            catch (EntryPointNotFoundException) { }
            return new PerformanceCapabilities
            {
                Processors = Math.Max(1, Environment.ProcessorCount),
                MemoryMiB = memory,
                HardwareBranches = hardware
            };
        }

        internal static bool ShaderAvailable
        {
            get
            {
                // WPF keeps the rendering tier in the high word of Tier, so the shift yields 0, 1
                // or 2; both tier 2 and pixel shader 2.0 support are required.
                return (RenderCapability.Tier >> 16) >= 2 && RenderCapability.IsPixelShaderVersionSupported(2, 0);
            }
        }
    }

    internal static class AutomaticPerformancePolicy
    {
        internal static int QualityFor(PerformanceCapabilities machine)
        {
            if (machine == null) throw new ArgumentNullException("machine");
            // Memory sets the base level: up to 8192 MiB gives 0, up to 16384 gives 1, above that
            // gives 2. The next two checks can only lower it, e.g. 32768 MiB with 2 processors
            // gives 0, and 24576 MiB with 8 processors but no hardware branches gives 1.
            var quality = machine.MemoryMiB <= 8192 ? 0 : machine.MemoryMiB <= 16384 ? 1 : 2;
            if (machine.Processors <= 2) quality = 0;
            if (!machine.HardwareBranches) quality = Math.Min(quality, 1);
            return quality;
        }

        internal static DesktopSnowSettings Recommend(DesktopSnowSettings source, PerformanceCapabilities machine)
        {
            if (source == null || machine == null) throw new ArgumentNullException();
            // Works on a copy, so source is left unchanged; any setting not assigned below keeps
            // its source value.
            var result = source.Copy();
            var quality = QualityFor(machine);
            var low = quality == 0;
            var high = quality == 2;
            result.PerformanceProfile = "auto";
            result.GraphicsQuality = quality;
            result.RenderFpsMode = PerformanceProfilePolicy.FrameRateForQuality(quality);
            result.SnowLayers = low ? 2 : high ? 4 : 3;
            result.Density = low ? 0.35 : high ? 1.0 : 0.5;
            result.WindowSnowParticleAmount = low ? 0.4 : high ? 1.5 : 0.65;
            result.BallPhysicsEnabled = true;
            // This can only keep tree wind on when the source already had it; it never switches it
            // on.
            result.TreeWindEnabled = source.TreeWindEnabled && !low;
            // Depends on the machine alone, not on quality, so a 4-processor machine with 4096 MiB
            // still gets cursor interaction.
            result.TreeCursorEnabled = machine.HardwareBranches || machine.Processors > 2;
            result.DecorationSwayEnabled = machine.HardwareBranches && !low;
            result.AdvancedLightingEnabled = machine.HardwareBranches && !low;
            result.BranchLightingEnabled = machine.HardwareBranches && high;
            return result;
        }


        /// <summary>
        /// Stages are cumulative. Stage 1 lowers quality by one and clamps amounts to that level's
        /// Recommend values, and stages 2 to 5 each switch off one more feature. Stage 0 or below
        /// only marks the profile auto. For example, quality 2 at stage 1 becomes 1, with at most 3
        /// layers and density 0.5.
        /// </summary>
        internal static DesktopSnowSettings Reduce(DesktopSnowSettings source, int stage)
        {
            var result = source.Copy();
            result.PerformanceProfile = "auto";
            if (stage >= 1)
            {
                result.GraphicsQuality = Math.Max(0, result.GraphicsQuality - 1);
                result.RenderFpsMode = PerformanceProfilePolicy.FrameRateForQuality(result.GraphicsQuality);
                var floor = result.GraphicsQuality == 0;
                // Math.Min only lowers values, so amounts already below the cap are kept.
                result.SnowLayers = Math.Min(result.SnowLayers, floor ? 2 : 3);
                result.Density = Math.Min(result.Density, floor ? 0.35 : 0.5);
                result.WindowSnowParticleAmount = Math.Min(result.WindowSnowParticleAmount, floor ? 0.4 : 0.65);
                result.BranchLightingEnabled = false;
                if (floor)
                {
                    result.AdvancedLightingEnabled = false;
                    result.DecorationSwayEnabled = false;
                    result.TreeWindEnabled = false;
                }
            }
            if (stage >= 2) result.AdvancedLightingEnabled = false;
            if (stage >= 3) result.DecorationSwayEnabled = false;
            if (stage >= 4) result.TreeWindEnabled = false;
            if (stage >= 5) result.TreeCursorEnabled = false;
            return result;
        }
    }

    internal sealed class AutomaticLoadMonitor
    {
        /// <summary>
        /// warmUntil blocks evaluation for 4 seconds after Reset and for 3 seconds after each
        /// report; the other fields accumulate one window.
        /// </summary>
        private double warmUntil, last, windowStart, activeSeconds, lateSeconds;
        private int frames, expensiveFrames, badWindows;
        private bool priorActive;

        /// <summary>
        /// Needs to be called with the same clock that Sample later receives, because the warm-up
        /// and the window start are measured from now.
        /// </summary>
        internal void Reset(double now)
        {
            warmUntil = now + 4.0; last = windowStart = now; activeSeconds = lateSeconds = 0; frames = expensiveFrames = badWindows = 0; priorActive = false;
        }

        internal void Frame(double costMilliseconds)
        {
            frames++;
            // Frames costing more than 35 ms are counted separately; six of them in one window
            // mark that window slow.
            if (costMilliseconds > 35.0) expensiveFrames++;
        }

        internal int Sample(double now, bool active, double requestedRate)
        {
            // A non-finite time, or one earlier than the last sample, restarts the monitor with a
            // fresh warm-up instead of producing a negative delta.
            if (!Scene.IsFinite(now) || now < last) { Reset(Scene.IsFinite(now) ? now : 0.0); return 0; }
            var delta = now - last; last = now;
            // During warm-up the window start keeps moving and counts are cleared, so the first
            // window evaluated begins after warm-up ends.
            if (now < warmUntil) { windowStart = now; frames = expensiveFrames = 0; priorActive = active; return 0; }
            // Active time counts only when this sample and the previous one were both active, and
            // each gap adds at most 0.5 s.
            if (active && priorActive) activeSeconds += Math.Min(0.5, delta);
            // A gap over 0.22 s counts as late by its excess over 0.10 s, capped at 0.5, e.g. a
            // 0.30 s gap adds 0.20.
            if (delta > 0.22) lateSeconds += Math.Min(0.5, delta - 0.10);
            priorActive = active;
            if (now - windowStart < 2.0) return 0;
            // Example: at requestedRate 60 with 2.0 active seconds and 50 frames, throughput is
            // 50/120 ≈ 0.42. That is slow (below 0.65) but not severe (not below 0.35). Below 0.8
            // active seconds throughput counts as 1.0.
            var throughput = activeSeconds > 0.8 ? frames / Math.Max(1.0, activeSeconds * requestedRate) : 1.0;
            var severelyBound = activeSeconds > 1.0 && throughput < 0.35 || lateSeconds > 0.85;
            var slow = severelyBound || activeSeconds > 1.0 && throughput < 0.65 || lateSeconds > 0.45 || expensiveFrames >= 6;
            // Any good window resets the streak, so only consecutive slow windows lead to a
            // report.
            badWindows = slow ? badWindows + 1 : 0;
            activeSeconds = lateSeconds = 0; frames = expensiveFrames = 0; windowStart = now;
            if (badWindows < 2) return 0;
            // After reporting, the streak clears and no window is evaluated for another 3 seconds.
            badWindows = 0; warmUntil = now + 3.0;
            return severelyBound ? 2 : 1;
        }
    }
}
