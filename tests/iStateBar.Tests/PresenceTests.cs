using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class PresenceTests {
        readonly List<Process> started = new List<Process>();

        // A stand-in process with the given image name: a copy of a system program.
        Process Run(string folder, string name, string program, string args) {
            string path = Path.Combine(Sandbox.Dir(folder), name);
            if (!File.Exists(path)) File.Copy(program, path);
            Process p = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false });
            started.Add(p);
            return p;
        }

        // Presence rescans at most every 3 s.
        static void NextScan() { Thread.Sleep(3100); }

        [Fact]
        public void OnlyRunningAssistantsAreShown() {
            try {
                // The desktop app without a window, and the CLI it started: neither is open. Both
                // end on their own once the child's few seconds are up.
                string cli = Path.Combine(Sandbox.Dir("cli"), "claude.exe");
                if (!File.Exists(cli)) File.Copy("/bin/sleep", cli);
                Run("AnthropicClaude", "claude.exe", "/bin/sh", "-c \"'" + cli + "' 8; :\"");
                NextScan();
                Assert.False(Presence.IsOpen("claude"));

                Process claude = Run("cli", "claude.exe", "/bin/sleep", "60");
                Run("cli", "codex.exe", "/bin/sleep", "60");
                NextScan();
                Assert.True(Presence.IsOpen("claude"));
                Assert.True(Presence.IsOpen("codex"));

                UsageStore store = new UsageStore();
                store.Claude.State = ProviderState.Ok;
                store.Codex.State = ProviderState.Ok;
                Settings.OnlyRunning = true;
                Assert.Equal(2, store.Shown.Count);
                claude.Kill();
                claude.WaitForExit();
                NextScan();
                Assert.Equal(new[] { "codex" }, store.Shown.ConvertAll(p => p.Id).ToArray());
            } finally {
                Settings.OnlyRunning = false;
                foreach (Process p in started) { try { p.Kill(); } catch (InvalidOperationException) { } }
            }
        }
    }
}
