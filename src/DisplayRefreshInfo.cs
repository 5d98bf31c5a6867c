/*
 * Builds a case-insensitive map from display device name to refresh rate for the desktop's
 * screens. Read first queries the Windows display-configuration API for the active paths. For each
 * path it takes the rate from the path's mode entry or, failing that, from the path's own
 * rational, and keys it by the path's source device name. It then fills every screen from
 * DesktopScreens.Read that is still missing, using EnumDisplaySettings or a 60 Hz placeholder
 * marked unavailable. RationalHz turns a numerator and denominator into Hz, with zero for anything
 * unusable. ForDevice looks a name up in the map and falls back to the same placeholder.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DesktopFir
{
    /// <summary>
    /// One display's result: Hz is the rate to use, and Source is a readable label of where it came
    /// from. Every place in this file that sets Available to false also sets Hz to 60.
    /// </summary>
    internal sealed class DisplayRefreshInfo
    {
        internal string Device;
        internal double Hz;
        internal bool Available;
        internal string Source;
    }

    /// <summary>
    /// Holds no state; every call to Read queries the system afresh and returns a new map.
    /// </summary>
    internal static class DisplayRefreshProbe
    {
        /// <summary>
        /// Passed to both GetDisplayConfigBufferSizes and QueryDisplayConfig, so the sizes and the
        /// query cover the same set of active paths.
        /// </summary>
        const uint QDC_ONLY_ACTIVE_PATHS = 2;
        /// <summary>
        /// Goes into Header.Type so that DisplayConfigGetDeviceInfo fills a SourceName request.
        /// </summary>
        const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;

        /// <summary>
        /// These structs use sequential layout so their field order and sizes match the native
        /// layouts the calls read and write. Reordering or resizing any field shifts every later
        /// offset.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Luid
        {
            internal uint Low;
            internal int High;
        }

        /// <summary>
        /// Size must be the byte size of the whole request struct that begins with this header,
        /// which Read takes from Marshal.SizeOf(SourceName).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Header
        {
            internal uint Type;
            internal uint Size;
            internal Luid Adapter;
            internal uint Id;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct Rational
        {
            internal uint Numerator;
            internal uint Denominator;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PathSource
        {
            internal Luid Adapter;
            internal uint Id;
            internal uint Mode;
            internal uint Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PathTarget
        {
            internal Luid Adapter;
            internal uint Id;
            /// <summary>
            /// Index into the mode buffer; Read uses it only when it is below the returned mode
            /// count.
            /// </summary>
            internal uint Mode;
            internal uint Technology;
            internal uint Rotation;
            internal uint Scaling;
            /// <summary>
            /// The fallback rate when the mode entry gives no usable rate.
            /// </summary>
            internal Rational Refresh;
            internal uint Scan;
            internal int Available;
            internal uint Flags;
        }

        /// <summary>
        /// One entry of the path buffer; Read steps through that buffer in strides of
        /// Marshal.SizeOf(Path).
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Path
        {
            internal PathSource Source;
            internal PathTarget Target;
            internal uint Flags;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SourceName
        {
            internal Header Header;
            /// <summary>
            /// Inline buffer of 32 Unicode characters, matching the struct's CharSet.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string Device;
        }

        /// <summary>
        /// Only Size going in and Frequency coming out are used; the other fields give the struct
        /// its native size and field offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DevMode
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string Device;
            internal ushort Spec;
            internal ushort Driver;
            internal ushort Size;
            internal ushort Extra;
            internal uint Fields;
            internal int X;
            internal int Y;
            internal uint Orientation;
            internal uint Fixed;
            internal short Color;
            internal short Duplex;
            internal short YResolution;
            internal short TT;
            internal short Collate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] internal string Form;
            internal ushort LogPixels;
            internal uint Bits;
            internal uint Width;
            internal uint Height;
            internal uint Flags;
            internal uint Frequency;
            internal uint IcmMethod;
            internal uint IcmIntent;
            internal uint Media;
            internal uint Dither;
            internal uint Reserved1;
            internal uint Reserved2;
            internal uint PanningWidth;
            internal uint PanningHeight;
        }

        [DllImport("user32.dll", EntryPoint = "GetDisplayConfigBufferSizes")]
        private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
        [DllImport("user32.dll", EntryPoint = "QueryDisplayConfig")]
        private static extern int QueryDisplayConfig(uint flags, ref uint paths, IntPtr pathBuffer, ref uint modes, IntPtr modeBuffer, IntPtr topology);
        [DllImport("user32.dll", EntryPoint = "DisplayConfigGetDeviceInfo", CharSet = CharSet.Unicode)]
        private static extern int DisplayConfigGetDeviceInfo(ref SourceName name);
        [DllImport("user32.dll", EntryPoint = "EnumDisplaySettings", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string device, int mode, ref DevMode settings);

        // Zero means absent/unmeasurable rather than infinite, NaN, or an invalid Hz.
        internal static double RationalHz(uint numerator, uint denominator)
        {
            // Example: 60000/1001 gives about 59.94, which is kept if ValidHz accepts it, while
            // 144/0 gives 0 without dividing; any value ValidHz rejects also becomes 0.
            double hz = denominator == 0 ? 0.0 : (double)numerator / denominator;
            return FrameRatePolicy.ValidHz(hz) ? hz : 0.0;
        }

        internal static Dictionary<string, DisplayRefreshInfo> Read()
        {
            // Keys ignore case, so lookups by screen.DeviceName below and in ForDevice match
            // whatever casing the APIs return.
            Dictionary<string, DisplayRefreshInfo> values = new Dictionary<string, DisplayRefreshInfo>(StringComparer.OrdinalIgnoreCase);
            // If user32 or one of these entry points can't be bound, the catches after the loop
            // end the query phase, and the EnumDisplaySettings pass still runs.
            try {
                // Display topology can change while Windows is coming back from
                // sleep/resume. Retry ERROR_INSUFFICIENT_BUFFER a few times, but never
                // use a partially-filled result if another process changed it between
                // size discovery and QueryDisplayConfig.
                for (int attempt = 0; attempt < 3; attempt++) {
                    // Counts above 256 paths or 1024 modes are treated as failure and end the
                    // query phase, which also bounds the allocations below.
                    uint paths, modes;
                    if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out paths, out modes) != 0
                        || paths > 256 || modes > 1024) break;
                    // Math.Max(1, …) keeps a zero count from requesting a zero-byte block.
                    IntPtr pathBuffer = Marshal.AllocHGlobal(Math.Max(1, (int)paths) * Marshal.SizeOf(typeof(Path)));
                    // The mode buffer is treated as an array of 64-byte entries; the same stride
                    // is used when indexing entries below.
                    IntPtr modeBuffer = Marshal.AllocHGlobal(Math.Max(1, (int)modes) * 64);
                    try {
                        // paths and modes are passed by ref and come back as the counts actually
                        // written, which the loop bound and the mode index check below depend on.
                        int code = QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref paths, pathBuffer, ref modes, modeBuffer, IntPtr.Zero);
                        // Code 122 goes to the next attempt; the finally block still frees both
                        // buffers first, and fresh sizes are fetched. If all three attempts return
                        // 122, no query result is kept.
                        if (code == 122) continue;
                        // Any other error ends the query phase before anything has been stored.
                        if (code != 0) break;
                        for (int i = 0; i < paths; i++) {
                            Path path = (Path)Marshal.PtrToStructure(IntPtr.Add(pathBuffer, i * Marshal.SizeOf(typeof(Path))), typeof(Path));
                            // The request carries the path's source adapter and id, so the
                            // returned name is the source device name, the key the second pass
                            // compares with screen.DeviceName.
                            SourceName name = new SourceName { Header = new Header { Type = DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, Size = (uint)Marshal.SizeOf(typeof(SourceName)), Adapter = path.Source.Adapter, Id = path.Source.Id } };
                            double hz = 0.0;
                            string source = "QueryDisplayConfig current path rational";
                            // An out-of-range mode index is never read; the path falls through to
                            // its own Refresh rational.
                            if (path.Target.Mode < modes) {
                                IntPtr mode = IntPtr.Add(modeBuffer, (int)path.Target.Mode * 64);
                                // Only an entry whose first 32-bit value is 2 is read, taking the
                                // rational that starts at byte offset 32 of that entry.
                                if (Marshal.ReadInt32(mode) == 2) {
                                    Rational r = (Rational)Marshal.PtrToStructure(IntPtr.Add(mode, 32), typeof(Rational));
                                    hz = RationalHz(r.Numerator, r.Denominator);
                                    source = "QueryDisplayConfig current vSyncFreq rational";
                                }
                            }
                            // Zero here means the mode entry was missing, of another kind or
                            // rejected by ValidHz, so the path's own rational is tried and the
                            // label is reset to match.
                            if (hz == 0.0) {
                                hz = RationalHz(path.Target.Refresh.Numerator, path.Target.Refresh.Denominator);
                                source = "QueryDisplayConfig current path rational";
                            }
                            // An entry is stored only with a positive rate and a nonempty name; a
                            // later path with the same device name replaces an earlier one.
                            if (hz > 0.0 && DisplayConfigGetDeviceInfo(ref name) == 0 && !string.IsNullOrEmpty(name.Device))
                                values[name.Device] = new DisplayRefreshInfo { Device = name.Device, Hz = hz, Available = true, Source = source };
                        }
                        // A completed query ends the retry loop on the first attempt that
                        // succeeds.
                        break;
                    }
                    finally { Marshal.FreeHGlobal(pathBuffer); Marshal.FreeHGlobal(modeBuffer); }
                }
            } catch (EntryPointNotFoundException) {
            } catch (DllNotFoundException) {
            }
            // EnumDisplaySettings is the supplementary current-mode API only for a
            // screen that QueryDisplayConfig did not provide for.
            foreach (DesktopScreen screen in DesktopScreens.Read()) {
                if (values.ContainsKey(screen.DeviceName)) continue;
                // Size tells the API how large the struct is; mode index -1 in the call below asks
                // for the current settings.
                DevMode mode = new DevMode { Size = (ushort)Marshal.SizeOf(typeof(DevMode)) };
                bool ok = EnumDisplaySettings(screen.DeviceName, -1, ref mode) && FrameRatePolicy.ValidHz(mode.Frequency);
                // Every screen without a query result still gets an entry: the reported Frequency
                // when the call succeeds and ValidHz accepts it, otherwise 60 Hz with Available
                // false.
                values[screen.DeviceName] = new DisplayRefreshInfo { Device = screen.DeviceName, Hz = ok ? mode.Frequency : 60.0, Available = ok, Source = ok ? "EnumDisplaySettings current" : "fallback: auto unavailable" };
            }
            return values;
        }

        /// <summary>
        /// Never returns null. A null map or device, or a name not in the map, gives a new 60 Hz
        /// placeholder marked unavailable, with Device set to the requested name or to empty when
        /// it is null.
        /// </summary>
        internal static DisplayRefreshInfo ForDevice(Dictionary<string, DisplayRefreshInfo> values, string device)
        {
            DisplayRefreshInfo info;
            return device != null && values != null && values.TryGetValue(device, out info) ? info : new DisplayRefreshInfo { Device = device ?? "", Hz = 60, Available = false, Source = "fallback: auto unavailable" };
        }
    }
}
