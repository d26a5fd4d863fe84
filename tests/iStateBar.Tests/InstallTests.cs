/*
 * Starts a copy of the program under mono, as if it had just been downloaded, with HOME and the
 * data, config, Claude and Codex folders all pointed into a sandbox. It then checks that this
 * first start installs a copy into the data folder, records the autostart decision in
 * settings.ini, registers the installed path in the Mono registry's Run key and leaves that copy
 * running. Installed finds the copy through /proc, so the finally block can kill it even when an
 * assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class InstallTests {
        [Fact]
        public void FirstStartInstallsTheCopyWhichRunsWithAutostart() {
            string home = Sandbox.Dir("install-home");
            string download = Path.Combine(Sandbox.Dir("Downloads"), "iStateBarAI.exe");
            // The assembly that holds Settings is the program itself, so copying it to Downloads
            // gives the launcher to run.
            File.Copy(typeof(Settings).Assembly.Location, download, true);
            // UseShellExecute must be false for the EnvironmentVariables changes below to reach
            // the child process.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + download + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            start.EnvironmentVariables["CLAUDE_CONFIG_DIR"] = Path.Combine(home, "claude");
            start.EnvironmentVariables["CODEX_HOME"] = Path.Combine(home, "codex");
            string app = Path.Combine(home, "data", "iStateBarAI", "app", "iStateBarAI.exe");
            string settings = Path.Combine(home, "data", "iStateBarAI", "settings.ini");
            // Mono keeps the CurrentUser registry as XML files under HOME/.mono, with lowercase
            // key folders; the Run values must name the installed path.
            string run = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run", "values.xml");
            try {
                // The downloaded copy installs, hands over and leaves.
                using (Process launcher = Process.Start(start)) Assert.True(launcher.WaitForExit(60000));
                Assert.True(File.Exists(app));
                // The settings file is written by the installed copy, not by the launcher, so the
                // test polls for it instead of reading it at once.
                Assert.True(Sandbox.Pump(() => File.Exists(settings) && File.ReadAllText(settings).Contains("autostart.decided=True"), 60));
                Assert.Contains(app, File.ReadAllText(run));
                Assert.NotNull(Installed(app));
            } finally {
                Process copy = Installed(app);
                // Killed even on failure, so a stray copy does not keep running into later tests.
                if (copy != null) copy.Kill();
            }
        }

        // The running installed copy, found by its command line.
        static Process Installed(string app) {
            // Every numeric entry in /proc is a process; its cmdline file holds the arguments
            // separated by NULs.
            foreach (string dir in Directory.GetDirectories("/proc")) {
                int pid;
                if (!int.TryParse(Path.GetFileName(dir), out pid)) continue;
                try {
                    // The copy is started with the backslash of its folder name still in the path.
                    if (File.ReadAllText(Path.Combine(dir, "cmdline")).Replace('\\', '/').Split('\0').Contains(app)) return Process.GetProcessById(pid);
                } catch (IOException) { } catch (UnauthorizedAccessException) { } catch (ArgumentException) { }
            }
            return null;
        }
    }
}
