/*
 * Lazily builds and caches one list of methods per mode, hands out as a queue the ones not yet
 * attempted, and passes each one to RuntimeHelpers.PrepareMethod so it is compiled ahead of first
 * use. Callers take a queue from Remaining, call Prepare on its entries, then call Finish to set
 * the flag that Complete reads. Both modes share one attempted set, so a method listed in both is
 * prepared only once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace DesktopFir {
    internal static class MotionCodePreparation {
        internal static bool Complete(bool hardware) { return complete[hardware ? 1 : 0]; }

        /// <summary>
        /// Takes every method declared directly on the type, public or not, static or instance,
        /// whose name is listed, so all overloads of a name are added. Abstract and open generic
        /// methods are skipped, and a null type, from a failed nested-type lookup, adds nothing.
        /// </summary>
        static void Add(List<MethodInfo> result, Type type, params string[] names) {
            if (type == null) return;
            var wanted = new HashSet<string>(names, StringComparer.Ordinal);
            foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static))
                if (wanted.Contains(m.Name) && !m.IsAbstract && !m.ContainsGenericParameters) result.Add(m);
        }

        internal static Queue<MethodInfo> Remaining(bool hardware) {
            int i = hardware ? 1 : 0;
            // The list is built only on the first call for each mode and is reused after that.
            if (plans[i] == null) {
                var result = new List<MethodInfo>();
                Add(result, typeof(BranchMotion), "SamplePointer", "AdvanceTo", "AdvanceStep", "ReadState",
                    "Derivative", "WriteState", "Deform", "ApplyPointerStroke", "Limit", "RaiseFrameChanged");
                var motionState = typeof(BranchMotion).GetNestedType("MotionState", BindingFlags.NonPublic);
                Add(result, motionState, "op_Addition", "op_Multiply");
                Add(result, typeof(TreeCursorMotion), "SampleAt", "AdvanceTo", "Consume", "Stroke");
                Add(result, typeof(BranchCursorRepulsion), "DepthGain", "Smooth", "Contact", "Touches", "Sample");
                Add(result, typeof(BranchWind), "Strength", "Frequency", "SampleAtPhase");
                Add(result, typeof(BranchRaster), "Present");
                // Only the last group differs by mode: the BranchRaster setup and GpuBranchWarp
                // methods for true, the BranchRaster drawing helpers for false.
                if (hardware) {
                    Add(result, typeof(BranchRaster), "ConfigurePlanes", "Configure", "RefreshMask", "FitMask", "ApplyFoliageLight");
                    Add(result, typeof(GpuBranchWarp), "Present", "Sample", "SamplerFor");
                } else Add(result, typeof(BranchRaster), "MapPose", "Synchronize", "Triangle", "Cross",
                    "ForRegions", "ClearMap", "Mix", "Paint");
                Add(result, typeof(FirWindow), "AdvanceTreePose", "AnimateDecorations", "AdvanceDecorationStep", "PositionOrnaments");
                Add(result, typeof(FirSnow), "PointerAt", "SurfacePoint", "Mark", "Offer", "ReleaseCloud",
                    "Flex", "Launch", "QueueCover", "Wake");
                Add(result, typeof(FirSnow.CursorSweep), "Exposure", "Lift");
                Add(result, typeof(FirSnow).GetNestedType("ItemCover", BindingFlags.NonPublic),
                    "Sweep", "Geometry", "OnCrown", "StockRect", "Hidden");
                Add(result, typeof(TreeSnowMaterialPolicy), "DesiredCount", "SetReleaseAppearance", "SurfaceArea", "PhysicalArea", "ParticleArea");
                Add(result, typeof(SnowFlight), "Reserve", "Emit", "TryQueueSlot", "QueueOverflow", "Merge", "Signal");
                plans[i] = result.ToArray();
            }
            var queue = new Queue<MethodInfo>();
            // Methods already attempted under either mode are left out, so a later call returns
            // only what is still pending.
            foreach (var m in plans[i]) if (!attempted.Contains(m.MethodHandle)) queue.Enqueue(m);
            return queue;
        }

        internal static void Prepare(MethodInfo method) {
            // The handle is recorded before the attempt, so a method that throws is never tried
            // again.
            if (!attempted.Add(method.MethodHandle)) return;
            // Only these exception types are swallowed, so one failing method does not stop the
            // rest of the queue; any other exception reaches the caller.
            try { RuntimeHelpers.PrepareMethod(method.MethodHandle); }
            catch (ArgumentException) {} catch (NotSupportedException) {} catch (InvalidOperationException) {}
            catch (TypeLoadException) {} catch (MethodAccessException) {}
        }

        internal static void Finish(bool hardware) { complete[hardware ? 1 : 0] = true; }

        static readonly HashSet<RuntimeMethodHandle> attempted = new HashSet<RuntimeMethodHandle>();
        /// <summary>
        /// Index 0 holds the plan for hardware false and index 1 for true, as in complete.
        /// </summary>
        static readonly MethodInfo[][] plans = new MethodInfo[2][];
        static readonly bool[] complete = new bool[2];
    }
}
