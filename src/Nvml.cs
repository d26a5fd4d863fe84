using System;
using System.Runtime.InteropServices;
using System.Text;

namespace IStateBar
{
    // NVML, the management library the driver itself ships. System.Management
    // knows nothing about fans or about the GPU die, and running nvidia-smi as a
    // child process forks a console window every sample, so the library is bound
    // directly instead.
    internal static class Nvml
    {
        [DllImport("nvml.dll", EntryPoint = "nvmlInit_v2")]
        private static extern int nvmlInit_v2();
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetHandleByIndex_v2")]
        private static extern int nvmlDeviceGetHandleByIndex_v2(uint index, out IntPtr device);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetTemperature")]
        private static extern int nvmlDeviceGetTemperature(IntPtr device, int sensor, out uint temp);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetFanSpeed")]
        private static extern int nvmlDeviceGetFanSpeed(IntPtr device, out uint speed);
        [DllImport("nvml.dll", EntryPoint = "nvmlDeviceGetName", CharSet = CharSet.Ansi)]
        private static extern int nvmlDeviceGetName(IntPtr device, StringBuilder name, uint length);

        /// <summary>
        /// tried is set before the attempt, so a failed bind is never retried while the process
        /// runs.
        /// </summary>
        private static bool tried;
        private static bool ready;
        private static IntPtr device;
        private static string deviceName = "";
        public static bool FanSupported = true;
        public static bool FanProbed;

        // Bind once. A missing DLL is remembered too, so it is not looked for
        // again on every sample.
        private static bool Init()
        {
            if (tried) return ready;
            tried = true;
            try
            {
                if (nvmlInit_v2() != 0) return false;
                // Index 0 is the only device ever read.
                if (nvmlDeviceGetHandleByIndex_v2(0, out device) != 0) return false;
                // The name buffer holds 96 characters.
                StringBuilder name = new StringBuilder(96);
                if (nvmlDeviceGetName(device, name, (uint)name.Capacity) == 0) deviceName = name.ToString();
                ready = true;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
            return ready;
        }

        // Temperature and fan speed of the first card. The temperature is the
        // GPU die.
        public static bool Read(out string name, out uint temp, out uint fan)
        {
            // Set before Init so the out value always holds a string, even when binding fails.
            name = deviceName;
            temp = 0;
            fan = 0;
            if (!Init()) return false;
            name = deviceName;
            nvmlDeviceGetTemperature(device, 0, out temp);
            // While the fan gauge is off, the fan is probed only once.
            if (Settings.ModFan || !FanProbed)
            {
                FanSupported = nvmlDeviceGetFanSpeed(device, out fan) == 0;
                FanProbed = true;
            }
            // True whenever the library is bound. Callers judge the readings by a zero temperature
            // and by FanSupported.
            return true;
        }

        // Does this card report fan speed at all? Laptop dGPUs answer with a
        // driver error, so the answer is asked once and remembered.
        public static bool ProbeFan()
        {
            // The answer is cached, and a library that will not bind counts as no fan.
            if (FanProbed) return FanSupported;
            if (!Init()) { FanSupported = false; FanProbed = true; return false; }
            uint f;
            FanSupported = nvmlDeviceGetFanSpeed(device, out f) == 0;
            FanProbed = true;
            return FanSupported;
        }
    }
}
