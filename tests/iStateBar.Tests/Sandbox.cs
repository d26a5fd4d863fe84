using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

// Settings, the backoff and the gauges are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IStateBar.Tests {
    /// <summary>
    /// Points every folder the program reads (log and settings, the desktop cache, both CLIs'
    /// credentials) into a temporary tree before the first test, so no test reads or writes the
    /// real ones.
    /// </summary>
    public class Sandbox {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "istatebar-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));

        public Sandbox() {
            foreach (string v in new[] { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "CLAUDE_CONFIG_DIR", "CODEX_HOME" })
                Environment.SetEnvironmentVariable(v, Dir(v.ToLowerInvariant()));
            // The card the GPU stand-ins report; NVML and DXGI are bound once per process, so it
            // is there before the first sample.
            Environment.SetEnvironmentVariable("GPU_READINGS", Path.Combine(Root, "gpu.txt"));
            Gpu(37.5, 61, "fan_percent=42\n");
            Defaults();
        }

        public static string Dir(string name) {
            string d = Path.Combine(Root, name);
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Every setting back to how a first start finds it, except that autostart counts as
        /// decided: the registry it writes is the real one of whoever runs the tests.
        /// </summary>
        public static void Defaults() {
            Settings.Reset();
            Settings.Language = -1;
            Settings.FontUi = Settings.FontNum = "";
            Settings.Floating = false;
            Settings.FloatX = Settings.FloatY = int.MinValue;
            Settings.ModAI = Settings.ModRam = Settings.ModCpu = Settings.ModDisk = true;
            Settings.ModVram = Settings.ModGpu = Settings.ModTemp = Settings.ModFan = false;
            Settings.AutoStartDecided = true;
        }

        public static void Gpu(double load, int temperature, string fan) {
            File.WriteAllText(Path.Combine(Root, "gpu.txt"), "name=NVIDIA GeForce RTX 4070 Ti\nluid_low=0x0000C3B1\nluid_high=0\n"
                + "dedicated_bytes=12884901888\nused_bytes=3221225472\nload_percent=" + load.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + "\ntemperature_c=" + temperature + "\n" + fan);
        }

        /// <summary>Runs the message loop until done() holds or the time is up.</summary>
        public static bool Pump(Func<bool> done, double seconds) {
            Stopwatch sw = Stopwatch.StartNew();
            while (!done()) {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            return true;
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<Sandbox> { }
}
