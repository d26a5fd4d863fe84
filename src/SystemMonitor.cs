/*
 * Samples RAM, video memory with GPU engine load, CPU, busiest GPU, NVIDIA temperature and fan,
 * and free fixed-disk space, writing each result into one shared static Metric object. Enabled
 * lists the metrics whose Settings flags are on, always in the same order, and Sample runs the
 * matching samplers. The PDH samplers build their query lazily and report unavailable on that
 * first pass, because rate counters need two collections. GPU figures from different counters and
 * from Dxgi adapters are paired by the LUID text inside counter instance names. Video memory and
 * disk keep cached state between calls in static fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace IStateBar
{
    // Seven instruments: RAM, video memory with GPU load, CPU, GPU, GPU temperature,
    // GPU fan and free disk space.
    internal static class SystemMonitor
    {
        public static readonly Metric Ram    = new Metric { Id = "ram",  Name = "RAM",  Title = "内存",      Warn = 80, Bad = 90 };
        public static readonly Metric Vram   = new Metric { Id = "vram", Name = "VRAM", Title = "独显",      Warn = 80, Bad = 90, HasSub = true, RowLabel = "MEM", SubLabel = "GPU" };
        public static readonly Metric Cpu    = new Metric { Id = "cpu",  Name = "CPU",  Title = "CPU" };
        public static readonly Metric Gpu    = new Metric { Id = "gpu",  Name = "GPU",  Title = "GPU" };
        public static readonly Metric Temp   = new Metric { Id = "temp", Name = "TEMP", Title = "GPU 温度", Warn = 80, Bad = 90 };
        /// <summary>
        /// Fan.Percent is capped at 100 in SampleNvidia, so thresholds of 101 sit above any value
        /// it can hold.
        /// </summary>
        public static readonly Metric Fan    = new Metric { Id = "fan",  Name = "FAN",  Title = "GPU 风扇",  Warn = 101,  Bad = 101 };
        public static readonly Metric Disk   = new Metric { Id = "disk", Name = "DISK", Title = "硬盘剩余",    Warn = 85, Bad = 95 };

        /// <summary>
        /// Field order and widths must match the native structure, since GlobalMemoryStatusEx fills
        /// it in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll")]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);

        private static string CpuThreads
        {
            // ProcessorCount is the number of logical processors, so hyper-threaded cores count
            // twice.
            get { return L.F("{0} 线程", Environment.ProcessorCount); }
        }

        /// <summary>
        /// Each sampler owns its own Pdh query; a counter that fails to add stays IntPtr.Zero, and
        /// Value and Array then return nothing for it.
        /// </summary>
        private static Pdh cpuQuery;
        private static IntPtr cpuUtility;
        private static IntPtr cpuPerformance;
        private static IntPtr cpuFrequency;

        /// <summary>
        /// The same two counter paths are also added to vramQuery; the two queries are collected
        /// independently.
        /// </summary>
        private static Pdh gpuQuery;
        private static IntPtr gpuEngine;
        private static IntPtr gpuMemory;

        // The discrete card is looked up once and kept; when it cannot be found,
        // or its counters vanish, the lookup is repeated after a while.
        private static Pdh vramQuery;
        private static IntPtr vramCounter;
        private static IntPtr vramEngines;
        private static Dxgi.Adapter vramAdapter;
        /// <summary>
        /// False means the next SampleVram rescans adapters; vramLookedAt marks that scan and
        /// drives the 60-second and 5-second retry windows.
        /// </summary>
        private static bool vramLooked;
        private static DateTime vramLookedAt = DateTime.MinValue;

        // Free space changes slowly, and rewriting every drive every second would
        // rebuild this corner far more often than any other.
        private static DateTime diskAt = DateTime.MinValue;
        /// <summary>
        /// Holds L.Current from the last disk refresh, so a language change rebuilds the disk text
        /// without waiting out the five seconds.
        /// </summary>
        private static int diskLang = -1;

        public static List<Metric> Enabled()
        {
            List<Metric> list = new List<Metric>();
            if (Settings.ModRam) list.Add(Ram);
            if (Settings.ModVram) list.Add(Vram);
            if (Settings.ModCpu) list.Add(Cpu);
            if (Settings.ModGpu) list.Add(Gpu);
            if (Settings.ModTemp) list.Add(Temp);
            if (Settings.ModFan) list.Add(Fan);
            if (Settings.ModDisk) list.Add(Disk);
            return list;
        }

        // One pass over the line. A counter that will not sample is a dash in its
        // own instrument, not a reason for the whole machine to go dark.
        public static void Sample()
        {
            // Temperature and fan share one NVML read, so it runs when either is enabled.
            if (Settings.ModRam) SampleRam();
            if (Settings.ModVram) Safe(SampleVram, Vram);
            if (Settings.ModCpu) Safe(SampleCpu, Cpu);
            if (Settings.ModGpu) Safe(SampleGpu, Gpu);
            if (Settings.ModTemp || Settings.ModFan) SampleNvidia();
            if (Settings.ModDisk) Safe(SampleDisk, Disk);
        }

        // Sample one instrument without letting its counter write take the rest
        // down.
        private static void Safe(Action sample, Metric m)
        {
            try { sample(); }
            catch (Exception e)
            {
                // Only Available and Detail change; Percent, Value and the other fields keep
                // whatever the last good pass wrote.
                m.Available = false;
                m.Detail = L.T("读取失败");
                Log.Write("sample " + m.Id, e);
            }
        }

        private static void SampleRam()
        {
            MEMORYSTATUSEX status = new MEMORYSTATUSEX();
            // GlobalMemoryStatusEx needs dwLength set to the structure size before the call.
            status.dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            // A zero total would make the percentage below a division by zero.
            if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0)
            {
                Ram.Available = false;
                return;
            }

            double total = status.ullTotalPhys;
            // Used is total minus available: 16 GiB total with 6 GiB available gives 10 GiB used
            // and 62.5%.
            double used = status.ullTotalPhys - status.ullAvailPhys;
            Ram.Available = true;
            Ram.Percent = used / total * 100.0;
            Ram.Value = Gb(used, 1);
            Ram.Unit = "GB";
            Ram.Corner = "";
            Ram.Headline = Gb(used, 1) + " / " + Gb(total, 1) + " GB";
            Ram.Detail = L.F("已用 {0}% · 可用 {1} GB",
                Ram.Percent.ToString("0.0"), Gb(status.ullAvailPhys, 1));
        }

        // Dedicated memory of the largest card, with the load of its busiest
        // engine type as the second bar. Cards under 256 MB are not discrete.
        private static void SampleVram()
        {
            if (!vramLooked)
            {
                vramLooked = true;
                vramLookedAt = DateTime.Now;
                vramAdapter = null;
                // Keeps the adapter with the most dedicated memory, the first one winning ties; an
                // integrated 128 MB adapter beside an 8 GB card yields the card.
                foreach (Dxgi.Adapter a in Dxgi.Adapters())
                {
                    if (vramAdapter == null || a.Dedicated > vramAdapter.Dedicated)
                        vramAdapter = a;
                }
                // If even the largest adapter is under 256 MB, none counts as discrete.
                if (vramAdapter != null && vramAdapter.Dedicated < 256UL * 1024 * 1024)
                    vramAdapter = null;
            }

            if (vramAdapter == null)
            {
                Vram.Available = false;
                Vram.Detail = L.T("没有找到独立显卡");
                // With no card found, the scan is repeated once a minute rather than on every
                // pass.
                if ((DateTime.Now - vramLookedAt).TotalSeconds >= 60) vramLooked = false;
                return;
            }

            // The query is rebuilt after each rescan; on the pass that builds it, Collect runs
            // twice back to back, so rate counters already have two samples.
            if (vramQuery == null)
            {
                vramQuery = new Pdh();
                vramCounter = vramQuery.Add(@"\GPU Adapter Memory(*)\Dedicated Usage");
                vramEngines = vramQuery.Add(@"\GPU Engine(*)\Utilization Percentage");
                vramQuery.Collect();
                // Name is set only here, so it follows the adapter chosen at the last scan.
                Vram.Name = ShortName(vramAdapter.Name);
            }
            vramQuery.Collect();

            // Stays -1 when no instance carries the adapter's LUID; several matching instances
            // (one per phys_N) take the largest.
            double used = -1;
            foreach (KeyValuePair<string, double> kv in vramQuery.Array(vramCounter))
            {
                // A substring match, since instance names look like
                // luid_0x00000000_0x0000C1F2_phys_0 and the stored LUID has no phys suffix.
                if (kv.Key.IndexOf(vramAdapter.Luid, StringComparison.OrdinalIgnoreCase) >= 0)
                    used = Math.Max(used, kv.Value);
            }

            if (used < 0)
            {
                Vram.Available = false;
                Vram.Detail = L.T("正在重新识别显卡…");
                // Once five seconds have passed since the scan, the adapter, the query and the
                // Dxgi cache are all dropped, so the next pass starts from a fresh enumeration.
                if ((DateTime.Now - vramLookedAt).TotalSeconds >= 5)
                {
                    vramLooked = false;
                    vramQuery = null;
                    Dxgi.Forget();
                }
                return;
            }

            double total = vramAdapter.Dedicated;
            Vram.Available = true;
            // The total may come from the driver's registry figure rather than DXGI, so the ratio
            // is capped at 100.
            Vram.Percent = Math.Min(100.0, used / total * 100.0);
            Vram.Value = Gb(used, 1) + "G";
            Vram.Corner = "";
            Vram.Headline = Gb(used, 1) + " / " + Gb(total, 1) + " GB";

            // Engine instances are per process and engine, so loads are summed by engine type and
            // the largest type is taken: 3D instances at 30 and 25 plus copy at 10 give 3D 55,
            // busiest 55. Names without engtype_ pool under the empty key.
            Dictionary<string, double> engines = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> kv in vramQuery.Array(vramEngines))
            {
                if (kv.Key.IndexOf(vramAdapter.Luid, StringComparison.OrdinalIgnoreCase) < 0) continue;
                string type = After(kv.Key, "engtype_") ?? "";
                double sum;
                engines.TryGetValue(type, out sum);
                engines[type] = sum + kv.Value;
            }

            double busiest = 0;
            foreach (double v in engines.Values) busiest = Math.Max(busiest, v);

            Vram.SubAvailable = true;
            Vram.SubPercent = Math.Max(0.0, Math.Min(100.0, busiest));
            Vram.SubValue = (int)Math.Round(Vram.SubPercent) + "%";
            Vram.SubHeadline = Vram.SubPercent.ToString("0") + "%";
            Vram.Detail = L.F("{0} · 显存已用 {1}%", vramAdapter.Name, Vram.Percent.ToString("0.0"));
        }

        // "RTX 4070 Ti" out of the full marketing name; plain "GPU" otherwise.
        private static string ShortName(string name)
        {
            // Turns "NVIDIA GeForce RTX 4070 Ti" into "RTX 4070 TI"; Trim drops a space the
            // trailing \s* can take when no suffix follows, as in "RTX 3060 Laptop".
            Match m = Regex.Match(name ?? "", @"\b(RTX|GTX|RX|Arc|Quadro)\s*[A-Z]?\d{3,4}\s*(Ti|SUPER|XT|XTX)?", RegexOptions.IgnoreCase);
            if (!m.Success) return "GPU";
            return m.Value.Trim().ToUpperInvariant();
        }

        // Utility rather than time, so the figure matches Task Manager. The first
        // pass only primes the rate counters.
        private static void SampleCpu()
        {
            // The first call only adds the counters and collects once; utility is a rate, so a
            // value exists only after the second Collect.
            if (cpuQuery == null)
            {
                cpuQuery = new Pdh();
                cpuUtility = cpuQuery.Add(@"\Processor Information(_Total)\% Processor Utility");
                cpuPerformance = cpuQuery.Add(@"\Processor Information(_Total)\% Processor Performance");
                cpuFrequency = cpuQuery.Add(@"\Processor Information(_Total)\Processor Frequency");
                cpuQuery.Collect();
                Cpu.Available = false;
                return;
            }
            cpuQuery.Collect();

            double utility;
            if (!cpuQuery.Value(cpuUtility, out utility))
            {
                Cpu.Available = false;
                return;
            }

            Cpu.Available = true;
            Cpu.Percent = Math.Max(0.0, Math.Min(100.0, utility));
            Cpu.Value = ((int)Math.Round(Cpu.Percent)).ToString();

            double performance, frequency;
            string ghz = null;
            // Processor Frequency is the nominal MHz and Performance a percentage of it, so 3000
            // MHz at 120% gives 3.60 GHz; either reading missing leaves ghz null and drops it from
            // the corner and detail.
            if (cpuQuery.Value(cpuPerformance, out performance) && cpuQuery.Value(cpuFrequency, out frequency) && frequency > 0)
                ghz = (frequency * performance / 100.0 / 1000.0).ToString("0.00");

            Cpu.Corner = ghz != null ? ghz + "G" : "";
            Cpu.Headline = Cpu.Percent.ToString("0") + "%";
            Cpu.Detail = (ghz != null ? ghz + " GHz · " : "") + CpuThreads;
        }

        // Load of the busiest engine type on the busiest adapter, with that
        // adapter's dedicated memory in the corner.
        private static void SampleGpu()
        {
            // As with the CPU, the first pass only primes the engine rate counter.
            if (gpuQuery == null)
            {
                gpuQuery = new Pdh();
                gpuEngine = gpuQuery.Add(@"\GPU Engine(*)\Utilization Percentage");
                gpuMemory = gpuQuery.Add(@"\GPU Adapter Memory(*)\Dedicated Usage");
                gpuQuery.Collect();
                Gpu.Available = false;
                return;
            }
            gpuQuery.Collect();

            Dictionary<string, double> engines = new Dictionary<string, double>();
            foreach (KeyValuePair<string, double> kv in gpuQuery.Array(gpuEngine))
            {
                // From "pid_1234_luid_0x00000000_0x0000C1F2_phys_0_eng_0_engtype_3D" this takes
                // "0x00000000_0x0000C1F2" and "3D"; keying on both keeps loads of different
                // adapters apart.
                string luid = Between(kv.Key, "luid_", "_phys");
                string type = After(kv.Key, "engtype_");
                if (luid == null || type == null) continue;
                string key = luid + "|" + type;
                double sum;
                engines.TryGetValue(key, out sum);
                engines[key] = sum + kv.Value;
            }

            string busiestLuid = null;
            // Starting below zero lets an adapter idle at 0% still be chosen; busiestLuid stays
            // null only when no instance name parsed.
            double busiest = -1;
            foreach (KeyValuePair<string, double> kv in engines)
            {
                if (kv.Value > busiest)
                {
                    busiest = kv.Value;
                    // The LUID part never contains '|', so the first split piece recovers it.
                    busiestLuid = kv.Key.Split('|')[0];
                }
            }

            if (busiestLuid == null)
            {
                Gpu.Available = false;
                return;
            }

            // Stays 0 when no memory instance matches the chosen LUID; matching phys instances
            // take the largest.
            double memory = 0;
            foreach (KeyValuePair<string, double> kv in gpuQuery.Array(gpuMemory))
            {
                if (kv.Key.IndexOf(busiestLuid, StringComparison.OrdinalIgnoreCase) >= 0)
                    memory = Math.Max(memory, kv.Value);
            }

            Gpu.Available = true;
            Gpu.Percent = Math.Max(0.0, Math.Min(100.0, busiest));
            Gpu.Value = ((int)Math.Round(Gpu.Percent)).ToString();
            Gpu.Corner = Gb(memory, 1) + "G";
            Gpu.Headline = Gpu.Percent.ToString("0") + "%";
            // The "luid_" prefix is restored to match the format Dxgi stores; ByLuid rescans
            // adapters when a lookup misses and its list is at least five seconds old.
            Dxgi.Adapter adapter = Dxgi.ByLuid("luid_" + busiestLuid);
            Gpu.Detail = L.F("{0} · 专用显存 {1} GB", adapter != null ? adapter.Name : L.T("最忙的显卡"), Gb(memory, 1));
        }

        private static string Between(string s, string start, string end)
        {
            // Returns null if either marker is missing; the end marker is searched only after the
            // start.
            int from = s.IndexOf(start, StringComparison.Ordinal);
            if (from < 0) return null;
            from += start.Length;
            int to = s.IndexOf(end, from, StringComparison.Ordinal);
            return to >= 0 ? s.Substring(from, to - from) : null;
        }

        private static string After(string s, string start)
        {
            int at = s.IndexOf(start, StringComparison.Ordinal);
            return at >= 0 ? s.Substring(at + start.Length) : null;
        }

        // Temperature and fan from NVML; both belong to the first NVIDIA card.
        private static void SampleNvidia()
        {
            string name;
            uint temp, fan;
            bool ok = Nvml.Read(out name, out temp, out fan);

            if (Settings.ModTemp)
            {
                // Read leaves temp at 0 when NVML is unavailable, so 0 counts as no reading.
                Temp.Available = ok && temp != 0;
                if (Temp.Available)
                {
                    Temp.Percent = Math.Min(100u, temp);
                    Temp.Value = temp + "°";
                    Temp.Corner = "GPU";
                    Temp.Headline = temp + " °C";
                    Temp.Detail = name;
                }
                else
                {
                    Temp.Detail = L.T("没有找到 NVIDIA 显卡");
                }
            }

            if (Settings.ModFan)
            {
                // While the fan instrument is on, Read re-probes fan support every pass, so
                // FanSupported reflects this sample.
                Fan.Available = ok && Nvml.FanSupported;
                if (Fan.Available)
                {
                    Fan.Percent = Math.Min(100u, fan);
                    Fan.Value = fan.ToString();
                    Fan.Corner = "GPU";
                    Fan.Headline = fan + "%";
                    Fan.Detail = name;
                    // Returning here skips the unsupported message below.
                    return;
                }
                Fan.Detail = L.T("本机不支持读取风扇转速");
            }
        }

        // Free local disk space. Capacity is fixed, so the number to watch rolls a
        // unit up and reports the space that is free, because that is what runs
        // out: 833 GB rather than 83% of an unknown drive.
        private static void SampleDisk()
        {
            // Skips the refresh when the last result was available, under five seconds old and in
            // the same language; an unavailable result is retried every pass.
            if (Disk.Available && (DateTime.Now - diskAt).TotalSeconds < 5 && diskLang == L.Current)
                return;
            diskLang = L.Current;
            diskAt = DateTime.Now;

            double total = 0, free = 0;
            List<string> letters = new List<string>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // Only fixed, ready drives count, so removable, optical and network drives are
                // left out of both totals.
                if (d.DriveType != DriveType.Fixed || !d.IsReady) continue;
                total += d.TotalSize;
                free += d.AvailableFreeSpace;
                // "C:\" becomes "C:" for the detail line.
                letters.Add(d.Name.TrimEnd('\\'));
            }

            if (total <= 0) { Disk.Available = false; Disk.Detail = L.T("没有找到本地硬盘"); return; }

            Disk.Available = true;
            Disk.Percent = (total - free) / total * 100.0;
            // The threshold is 1000 GiB; at or above it, free space is shown in units of 1024^4
            // bytes, so 1.5e12 bytes free reads 1.36 TB while the headline stays in GB.
            bool tb = free >= 1073741824000.0;
            Disk.Value = tb ? Tb(free) : Gb(free, 0);
            Disk.Unit = tb ? "TB" : "GB";
            Disk.Corner = "";
            Disk.Headline = Gb(free, 0) + " GB";
            Disk.Detail = L.F("{0} 共 {1} GB · 已用 {2}%",
                string.Join(" ", letters.ToArray()), Gb(total, 0), Disk.Percent.ToString("0"));
        }

        private static string Tb(double bytes) { return (bytes / 1099511627776.0).ToString("0.00"); }

        private static string Gb(double bytes, int decimals)
        {
            // Divides by 2^30, so 10737418240 bytes with one decimal gives "10.0"; decimals other
            // than 0 or 1 fall to two places.
            double v = bytes / (1024.0 * 1024 * 1024);
            return v.ToString(decimals == 1 ? "0.0" : (decimals == 0 ? "0" : "0.00"));
        }
    }
}
