using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace IStateBar
{
    // DXGI adapter enumeration. The performance counters only ever report a
    // card's *dedicated usage*, which has no maximum, so the card's total video
    // memory is found here.
    //
    // Primary adapter index alone cannot pair usage with total when an iGPU and a
    // discrete card are both present, since the usage counters are in the LUID of
    // whichever adapter executed the work, not the same as the adapter the OS
    // considers "primary". So expose every physical adapter and its total, and let
    // the caller pair each against usage by matching the same LUID string the
    // counter instance names use ("luid_0x%08X_0x%08X_phys_N").
    internal static class Dxgi
    {
        /// <summary>
        /// Luid holds only "luid_0x&lt;high&gt;_0x&lt;low&gt;", so it matches counter instance
        /// names as a prefix.
        /// </summary>
        public class Adapter { public string Name; public ulong Dedicated; public string Luid; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DXGI_ADAPTER_DESC1
        {
            /// <summary>
            /// Layout must match the native structure, with the description in a fixed
            /// 128-character buffer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
            public uint VendorId, DeviceId, SubSysId, Revision;
            /// <summary>
            /// These are SIZE_T natively, so UIntPtr keeps them pointer-sized in both 32- and
            /// 64-bit processes.
            /// </summary>
            public UIntPtr DedicatedVideoMemory;
            public UIntPtr DedicatedSystemMemory;
            public UIntPtr SharedSystemMemory;
            public uint LuidLow;
            /// <summary>
            /// The high part is signed natively. X8 still prints it as eight hex digits.
            /// </summary>
            public int LuidHigh;
            public uint Flags;
        }

        /// <summary>
        /// The placeholder methods fill vtable slots, so declaration order must match the native
        /// interface for EnumAdapters1 to land in the right slot.
        /// </summary>
        [ComImport, Guid("770aae78-f26f-4dba-a829-253c83d1b387"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIFactory1
        {
            void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
            void EnumAdapters();
            void MakeWindowAssociation(); void GetWindowAssociation();
            void CreateSwapChain(); void CreateSoftwareAdapter();
            /// <summary>
            /// PreserveSig returns the HRESULT instead of throwing. Any non-zero value ends
            /// enumeration.
            /// </summary>
            [PreserveSig] int EnumAdapters1(uint index, out IDXGIAdapter1 adapter);
        }

        [ComImport, Guid("29038f61-3839-4626-91fd-086879011a05"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDXGIAdapter1
        {
            void SetPrivateData(); void SetPrivateDataInterface(); void GetPrivateData(); void GetParent();
            void EnumOutputs();
            void GetDesc();
            void CheckInterfaceSupport();
            [PreserveSig] int GetDesc1(out DXGI_ADAPTER_DESC1 desc);
        }

        [DllImport("dxgi.dll")]
        private static extern int CreateDXGIFactory1([In] ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IDXGIFactory1 factory);

        public static List<Adapter> Adapters()
        {
            List<Adapter> list = new List<Adapter>();
            try
            {
                Guid iid = typeof(IDXGIFactory1).GUID;
                IDXGIFactory1 factory;
                // If the factory cannot be created, the list comes back empty.
                if (CreateDXGIFactory1(ref iid, out factory) != 0) return list;

                uint index = 0;
                while (true)
                {
                    IDXGIAdapter1 adapter;
                    if (factory.EnumAdapters1(index, out adapter) != 0) break;
                    DXGI_ADAPTER_DESC1 d;
                    // Bit 2 of Flags marks a software adapter. Those, and vendor id 0x1414, are
                    // left out.
                    if (adapter.GetDesc1(out d) == 0 && (d.Flags & 2) == 0 && d.VendorId != 0x1414)
                    {
                        // The driver's own figure for the card's memory comes
                        // first; DXGI's dedicated memory is the fallback.
                        list.Add(new Adapter { Name = d.Description,
                            Dedicated = DriverMemory(d.Description) ?? (ulong)d.DedicatedVideoMemory,
                            Luid = string.Format("luid_0x{0:X8}_0x{1:X8}", d.LuidHigh, d.LuidLow) });
                    }
                    // Each adapter is released whether or not it was added to the list.
                    Marshal.ReleaseComObject(adapter);
                    index++;
                }
                Marshal.ReleaseComObject(factory);
            }
            catch (Exception e) { Log.Write("dxgi", e); }
            return list;
        }

        // Total video memory as recorded in the display driver's registry entry
        // for the adapter of this name; null when there is no such entry.
        private static ulong? DriverMemory(string name)
        {
            try
            {
                using (RegistryKey root = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (root == null) return null;
                    foreach (string n in root.GetSubKeyNames())
                    {
                        using (RegistryKey k = root.OpenSubKey(n))
                        {
                            // Entries are matched on DriverDesc. Two cards with the same name
                            // resolve to the first matching entry.
                            if (k == null || !string.Equals(k.GetValue("DriverDesc") as string, name, StringComparison.OrdinalIgnoreCase)) continue;
                            object v = k.GetValue("HardwareInformation.qwMemorySize");
                            // The size may be stored as a QWORD or as a binary value, and the
                            // binary form is read from its first 8 bytes.
                            if (v is long) return (ulong)(long)v;
                            byte[] b = v as byte[];
                            if (b != null && b.Length >= 8) return BitConverter.ToUInt64(b, 0);
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static List<Adapter> cached;
        private static DateTime cachedAt;

        public static Adapter ByLuid(string luid)
        {
            // At most one re-enumeration per call. A miss against a cache under 5 seconds old
            // returns null at once.
            for (int pass = 0; pass < 2; pass++)
            {
                if (cached == null) { cached = Adapters(); cachedAt = DateTime.Now; }
                foreach (Adapter a in cached)
                    if (string.Equals(a.Luid, luid, StringComparison.OrdinalIgnoreCase)) return a;
                if ((DateTime.Now - cachedAt).TotalSeconds < 5) break;
                cached = null;
            }
            return null;
        }

        /// <summary>
        /// The next ByLuid call enumerates adapters again.
        /// </summary>
        public static void Forget() { cached = null; }
    }
}
