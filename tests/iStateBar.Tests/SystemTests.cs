/*
 * Samples SystemMonitor on this machine, checking the RAM, CPU and disk gauges against /proc and
 * the processor count, and the video card gauges against the values set through Sandbox.Gpu. The
 * constructor switches on the VRAM, GPU, temperature and fan modules with English text. Dispose
 * puts the card values back and restores the default settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class SystemTests : IDisposable {
        public SystemTests() {
            Settings.Language = 2;
            Settings.ModVram = Settings.ModGpu = Settings.ModTemp = Settings.ModFan = true;
        }

        public void Dispose() {
            // These are the card values the first checks expect: 37.5 shows as 38%, 61 as 61°, and
            // fan_percent as 42.
            Sandbox.Gpu(37.5, 61, "fan_percent=42\n");
            Sandbox.Defaults();
        }

        static void Sample() {
            // The rate counters need two samples a moment apart.
            SystemMonitor.Sample();
            // Just over a second between the two samples, so the rate counters have a time span to
            // work with.
            Thread.Sleep(1100);
            SystemMonitor.Sample();
        }

        [Fact]
        public void GaugesFromThisMachineAndTheCard() {
            Sample();
            // MemTotal is in kB, and times 1024 gives bytes; for example, 8,000,000 kB is
            // 8,192,000,000 bytes, or about 7.6 GB after dividing by 2^30.
            double total = double.Parse(File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split((char[])null, StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            Assert.True(SystemMonitor.Ram.Available);
            Assert.EndsWith(" / " + (total / (1 << 30)).ToString("0.0") + " GB", SystemMonitor.Ram.Headline);
            Assert.InRange(SystemMonitor.Ram.Percent, 0.1, 100);
            Assert.True(SystemMonitor.Cpu.Available);
            Assert.EndsWith(Environment.ProcessorCount + " threads", SystemMonitor.Cpu.Detail);
            Assert.True(SystemMonitor.Disk.Available);

            Metric vram = SystemMonitor.Vram, gpu = SystemMonitor.Gpu;
            Assert.True(vram.Available && vram.SubAvailable);
            Assert.Equal("RTX 4070 TI", vram.Name);
            Assert.Equal("3.0 / 12.0 GB", vram.Headline);
            // 3.0 of 12.0 GB is 25%.
            Assert.Equal(25, vram.Percent, 3);
            Assert.Equal("38%", vram.SubValue);
            Assert.True(gpu.Available);
            Assert.Equal("38", gpu.Value);
            Assert.Equal("NVIDIA GeForce RTX 4070 Ti · 3.0 GB dedicated", gpu.Detail);
            Assert.Equal("61°", SystemMonitor.Temp.Value);
            Assert.Equal("42", SystemMonitor.Fan.Value);

            // A hot, busy card without a fan reading: the thresholds turn red, the fan says why
            // it is blank.
            Sandbox.Gpu(95, 92, "");
            Sample();
            Palette pal = Palette.Create(false);
            Assert.Equal(pal.Bad, pal.Load(gpu));
            Assert.Equal(pal.Bad, pal.Load(SystemMonitor.Temp));
            Assert.False(SystemMonitor.Fan.Available);
            Assert.Equal("Fan speed can't be read here", SystemMonitor.Fan.Detail);
        }
    }
}
