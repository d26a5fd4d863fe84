/*
 * As an xUnit class fixture, the constructor walks up from the test output to the folder holding
 * stubs/UsageServer, builds the server if its release dll is missing and writes an empty accounts
 * file. It then starts the server and blocks until its first output line, which gives the port,
 * trusts its CA with cert-sync, and sets HTTPS_PROXY. Tests change the answers only through Write.
 * Dispose clears the proxy variable and kills the server.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace IStateBar.Tests {
    /// <summary>
    /// Runs stubs/UsageServer for a test class: the two usage services, reached the way the
    /// program reaches them, through HTTPS_PROXY and a CA this process trusts (cert-sync into
    /// the sandbox's XDG_CONFIG_HOME).
    /// </summary>
    public class UsageServer : IDisposable {
        readonly Process process;
        readonly string data;
        public readonly string Proxy;

        public UsageServer() {
            string repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(repo, "stubs", "UsageServer"))) repo = Path.GetDirectoryName(repo);
            string project = Path.Combine(repo, "stubs", "UsageServer");
            string dll = Path.Combine(project, "bin", "Release", "net10.0", "UsageServer.dll");
            if (!File.Exists(dll)) Run("dotnet", "build -c Release \"" + project + "\"");
            string dir = Sandbox.Dir("usage-server");
            data = Path.Combine(dir, "accounts.json");
            // The accounts file exists before the server starts reading it.
            Write("{}");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" --data \"" + data + "\" --dir \"" + dir + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            // stderr is drained and discarded, so a full pipe cannot stall the server.
            process.ErrorDataReceived += delegate { };
            process.BeginErrorReadLine();
            string line = process.StandardOutput.ReadLine();   // listening 127.0.0.1:<port>
            // If cert-sync exits non-zero, Run throws and the whole fixture fails before any test
            // runs.
            Run("cert-sync", "--user \"" + Path.Combine(dir, "ca.pem") + "\"");
            Proxy = "http://127.0.0.1:" + line.Substring(line.LastIndexOf(':') + 1);
            Environment.SetEnvironmentVariable("HTTPS_PROXY", Proxy);
        }

        /// <summary>The accounts file, swapped in whole so the server never reads half of it.</summary>
        public void Write(string json) {
            // The full text is written to a side file first; the old file is removed because
            // File.Move does not replace an existing target.
            File.WriteAllText(data + ".new", json);
            if (File.Exists(data)) File.Delete(data);
            File.Move(data + ".new", data);
        }

        /// <summary>
        /// A UTC time with a trailing Z, to the second, taken the given span before now.
        /// </summary>
        public static string At(TimeSpan ago) { return (DateTime.UtcNow - ago).ToString("yyyy-MM-ddTHH:mm:ssZ"); }

        static void Run(string file, string args) {
            using (Process p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true })) {
                // stdout is read to the end before waiting, so the child never blocks on a full
                // pipe.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " " + args + " exited " + p.ExitCode);
            }
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("HTTPS_PROXY", null);
            // Kill throws InvalidOperationException if the server has already exited, and that is
            // ignored.
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }
}
