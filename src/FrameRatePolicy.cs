/*
 * Turns a user frame-rate choice and the monitor refresh rate into a target rate, then paces work
 * against it. Callers ask FrameCadence whether a frame is due (Due or DueCallback) and report each
 * present through Presented, which advances Next. FixedSnowClock separately turns elapsed seconds
 * into whole 1/120 s snow steps, and FrameMeter measures presented frames per second.
 */
using System;
using System.Globalization;
using System.IO;

namespace DesktopFir
{
    static class ReleaseNotesStorage
    {
        internal static string Directory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Rendano"); }
        }
    }

    static class FrameRatePolicy
    {
        internal const int Auto = 0;
        /// <summary>
        /// Picker options in display order; the trailing 0 is Auto.
        /// </summary>
        internal static readonly int[] Choices = { 30, 60, 120, 144, 0 };

        internal static int Normalize(int rate)
        {
            // Keeps Auto and 30 to 1000 as given and replaces anything else with 60: 25 and 2000
            // both become 60, while 144 stays 144.
            return rate == Auto || (rate >= 30 && rate <= 1000) ? rate : 60;
        }

        internal static bool ValidHz(double hz)
        {
            return Scene.IsFinite(hz) && hz >= 20.0 && hz <= 1000.0;
        }

        internal static double Resolve(int choice, double hz)
        {
            // An unusable monitor reading falls back to 60 Hz. A fixed choice is capped by the
            // display, so 144 on a 60 Hz monitor resolves to 60.
            double display = ValidHz(hz) ? hz : 60.0;
            return choice == Auto
                ? display
                : Math.Min(Normalize(choice), display);
        }

        internal static double Interval(double rate)
        {
            // Zero, negative or non-finite rates give 0, which Presented treats as having no
            // target.
            return rate > 0.0 && Scene.IsFinite(rate) ? 1.0 / rate : 0.0;
        }

        internal static string Caption(int choice)
        {
            return choice == Auto
                ? (AppLanguage.IsEnglish ? "Monitor refresh rate" : "По частоте монитора")
                : choice.ToString(CultureInfo.InvariantCulture);
        }
    }

    // Callback-agnostic pacing. Timers and rendering callbacks may ask as often
    // as they like; this object releases at most one frame per target period
    // and then rebases after idle timestamp gaps.
    sealed class FrameCadence
    {
        double rate = double.NaN;
        double last = double.NaN;
        internal double Next;

        internal void Reset()
        {
            rate = last = double.NaN;
            Next = 0.0;
        }

        internal bool Due(double now, double target)
        {
            if (!Scene.IsFinite(now) || !Scene.IsFinite(target) || target <= 0.0)
                return false;
            // Rebases to now on the first call, on a target change or when time runs backwards, so
            // that check releases a frame at once.
            if (target != rate || !Scene.IsFinite(last) || now < last)
            {
                rate = target;
                Next = now;
            }
            last = now;
            return now + 1e-6 >= Next;
        }

        internal bool DueCallback(double now, double target)
        {
            if (!Scene.IsFinite(now) || !Scene.IsFinite(target) || target <= 0.0)
                return false;
            // Due runs first so rate and last stay current. A callback may then fire early by
            // min(2 ms, 0.12/target): 2 ms at 60 Hz, 1 ms at 120 Hz.
            return Due(now, target)
                || now + Math.Min(0.002, 0.12 / target) >= Next;
        }

        internal void Presented(double now, double target)
        {
            if (!Scene.IsFinite(now)) return;
            double interval = FrameRatePolicy.Interval(target);
            if (interval == 0.0)
            {
                Next = now + 0.2;
                return;
            }
            // Falling more than two periods behind, as after idle, restarts from now instead of
            // releasing a burst.
            if (!Scene.IsFinite(Next) || Next < now - 2.0 * interval)
                Next = now;
            Next += interval;
            if (Next <= now + 1e-6)
                Next += Math.Floor((now + 1e-6 - Next) / interval + 1.0) * interval;
        }
    }

    // Simulation accounting independent of video refresh. The snow system
    // consumes whole fixed snapshots; large timestamp gaps are capped as they
    // enter the clock, which prevents hidden catch-up bursts.
    sealed class FixedSnowClock
    {
        internal const double Step = 1.0 / 120.0;
        double remainder;

        internal double Remainder { get { return remainder; } }

        internal void Reset() { remainder = 0.0; }

        internal int Take(double elapsed)
        {
            if (!Scene.IsFinite(elapsed) || elapsed <= 0.0) return 0;
            // Caps each gap at 0.12 s; with the carried remainder below one step, one call yields
            // at most 15 snapshots. For example, 0.02 s gives floor(2.4)=2 steps and keeps about
            // 0.0033 s.
            remainder += Math.Min(0.12, elapsed);
            int snapshots = (int)Math.Floor((remainder + 1e-9) / Step);
            remainder = Math.Max(0.0, remainder - snapshots * Step);
            return snapshots;
        }
    }

    // Presented-frame meter. Independent of any frame limiter: timestamps are
    // taken at the call site.
    sealed class FrameMeter
    {
        double since = double.NaN;
        double last;
        int count;
        internal long Total;
        // Rate is reported in frames per second once at least one full second
        // of presents has accumulated.
        internal double Rate;
        internal bool Available;

        internal double CurrentRate(double now)
        {
            // NaN until a rate exists, then 0 once more than 1.5 s has passed since the last
            // present.
            return Available && !(now - last > 1.5) ? Rate : (Available ? 0.0 : double.NaN);
        }

        internal void Presented(double now)
        {
            Total++;
            last = now;
            // The first present only opens the window and is not counted.
            if (!Scene.IsFinite(since)) { since = now; return; }
            count++;
            if (now - since >= 1.0)
            {
                // Presents every 1/60 s from time 0 reach a count of 60 at 1.0 s, giving 60.
                Rate = count / (now - since);
                Available = true;
                count = 0;
                since = now;
            }
        }
    }
}
