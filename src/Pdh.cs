using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace IStateBar
{
    // Thin wrapper over the Performance Data Helper. Managed
    // System.Diagnostics.PerformanceCounter throws InvalidOperationException on
    // locales whose counter names have been localised (any non-English Windows);
    // the PDH API path with *English* counter names works on every locale.
    internal class Pdh
    {
        private readonly IntPtr query;

        public Pdh()
        {
            // Throws, so a caller that wraps construction in Safe simply gets a blank gauge.
            if (PdhOpenQuery(null, IntPtr.Zero, out query) != 0)
                throw new InvalidOperationException("PdhOpenQuery");
        }

        // PdhAddEnglishCounter: add by English name regardless of OS locale.
        public IntPtr Add(string path)
        {
            IntPtr counter;
            // A counter that does not exist gives IntPtr.Zero, which Value and Array treat as no
            // data rather than an error.
            if (PdhAddEnglishCounter(query, path, IntPtr.Zero, out counter) != 0)
                return IntPtr.Zero;
            return counter;
        }

        public void Collect() { PdhCollectQueryData(query); }

        // Single-instance double value; false when the sample is not valid yet.
        public bool Value(IntPtr counter, out double value)
        {
            value = 0;
            if (counter == IntPtr.Zero) return false;
            FmtValue item;
            // NOCAP100 lets values above 100 through, and callers clamp them themselves.
            if (PdhGetFormattedCounterValue(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, IntPtr.Zero, out item) != 0)
                return false;
            if (item.Status != 0) return false; // PDH_CSTATUS_VALID_DATA == 0
            value = item.Double;
            return true;
        }

        /// <summary>
        /// The status sits at offset 0 and the double at offset 8, because the native union is
        /// 8-byte aligned.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FmtValue
        {
            [FieldOffset(0)] public uint Status;
            [FieldOffset(8)] public double Double;
        }

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhOpenQuery(string source, IntPtr user, out IntPtr query);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhAddEnglishCounter(IntPtr query, string path, IntPtr user, out IntPtr counter);

        [DllImport("pdh.dll")]
        private static extern int PdhCollectQueryData(IntPtr query);

        [DllImport("pdh.dll")]
        private static extern int PdhGetFormattedCounterValue(IntPtr counter, uint format, IntPtr type, out FmtValue value);

        [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
        private static extern int PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint size, out uint count, IntPtr buffer);

        private const uint PDH_FMT_DOUBLE = 0x00000200;
        private const uint PDH_FMT_NOCAP100 = 0x00008000;
        private const int PDH_MORE_DATA = unchecked((int)0x800007D2);

        // All array instances of a counter as name -> double. Used for GPU
        // engines (one instance per (luid, engine-type) pair) and per-GPU VRAM.
        // Each item is a name pointer followed by an 8-byte aligned value, 24 bytes.
        public List<KeyValuePair<string, double>> Array(IntPtr counter)
        {
            List<KeyValuePair<string, double>> result = new List<KeyValuePair<string, double>>();
            if (counter == IntPtr.Zero) return result;
            uint size = 0, count = 0;
            // The first call passes no buffer and only learns the size needed.
            int st = PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, IntPtr.Zero);
            // Any status other than "more data" here means there is nothing to read.
            if (st != PDH_MORE_DATA || size == 0) return result;
            IntPtr buf = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArray(counter, PDH_FMT_DOUBLE | PDH_FMT_NOCAP100, ref size, out count, buf) != 0)
                    return result;
                for (int i = 0; i < count; i++)
                {
                    // The name pointer is at offset 0, the status at 8 and the double at 16. These
                    // offsets hold for both pointer sizes.
                    IntPtr p = new IntPtr(buf.ToInt64() + i * 24);
                    uint status = (uint)Marshal.ReadInt32(p, 8);
                    if (status != 0) continue; // PDH_CSTATUS_VALID_DATA == 0
                    string nm = Marshal.PtrToStringUni(Marshal.ReadIntPtr(p));
                    double v = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(p, 16));
                    result.Add(new KeyValuePair<string, double>(nm, v));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buf);
            }
            return result;
        }
    }
}
