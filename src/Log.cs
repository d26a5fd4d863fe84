/*
 * Appends timestamped lines to log.txt under the local application data folder. A lock serialises
 * writers, and the empty catch swallows any error so logging cannot throw into a caller.
 */
using System;
using System.IO;

namespace IStateBar {
    internal static class Log {
        static readonly object gate = new object();

        public static string Folder {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "iStateBarAI"); }
        }

        public static void Write(string source, Exception ex) {
            Write(source + ": " + ex);
        }

        public static void Write(string line) {
            try {
                lock (gate) {
                    Directory.CreateDirectory(Folder);
                    string path = Path.Combine(Folder, "log.txt");
                    // Past 512 KB the file is deleted and restarted, which caps its size at the
                    // cost of losing the older lines.
                    if (File.Exists(path) && new FileInfo(path).Length > 512 * 1024)
                        File.Delete(path);
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
                }
            } catch { }
        }
    }
}
