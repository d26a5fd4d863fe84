/*
 * Decides from a process snapshot whether the claude and codex tools are each in use, and caches
 * the answer in two static flags for three seconds so frequent IsOpen calls share one scan. Scan
 * reads the process table and the set of windowed pids, and fetches image paths on demand. A
 * desktop-app process counts only if it owns a window, while a command-line process counts only if
 * no ancestor is the matching desktop app. Any failure is logged and keeps the previous flags.
 */
using System;
using System.Collections.Generic;

namespace IStateBar {
    /// <summary>Whether each assistant appears to be in use.</summary>
    internal static class Presence {
        static DateTime scannedAt = DateTime.MinValue;
        static bool claude, codex;

        public static bool IsOpen(string id) {
            Scan();
            // Any id other than "claude" reads the codex flag.
            return id == "claude" ? claude : codex;
        }

        /// <summary>The desktop app lives either in WindowsApps or in an AnthropicClaude folder.</summary>
        static bool IsClaudeDesktop(string path) {
            if (path == null) return false;
            return path.IndexOf("\\WindowsApps\\Claude_", StringComparison.OrdinalIgnoreCase) >= 0
                || path.IndexOf("\\AnthropicClaude\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static bool IsCodexDesktop(string exe, string path) {
            return exe == "chatgpt.exe" && path != null && path.IndexOf("Codex", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        static void Scan() {
            if ((DateTime.UtcNow - scannedAt).TotalSeconds < 3) return;
            // The timestamp is set before scanning, so a scan that throws still holds off the next
            // attempt for three seconds.
            scannedAt = DateTime.UtcNow;
            try {
                Dictionary<int, Native.ProcessEntry> table = Native.Processes();
                var windowed = Native.WindowedProcesses();
                var paths = new Dictionary<int, string>();
                // Image paths are memoised per scan because several ancestor walks can ask about
                // the same pid.
                Func<int, string> pathOf = delegate(int pid) {
                    string p;
                    if (!paths.TryGetValue(pid, out p)) { p = Native.ImagePath(pid); paths[pid] = p; }
                    return p;
                };
                Func<Native.ProcessEntry, bool> isClaudeDesktop = delegate(Native.ProcessEntry e) {
                    return e.Exe == "claude.exe" && IsClaudeDesktop(pathOf(e.Pid));
                };
                Func<Native.ProcessEntry, bool> isCodexDesktop = delegate(Native.ProcessEntry e) {
                    return IsCodexDesktop(e.Exe, pathOf(e.Pid));
                };
                // A command-line process started by the desktop app does not count on its own.
                Func<Native.ProcessEntry, Func<Native.ProcessEntry, bool>, bool> descendsFrom = delegate(Native.ProcessEntry e, Func<Native.ProcessEntry, bool> isDesktop) {
                    var seen = new HashSet<int>();
                    int at = e.Parent;
                    // Pids of 4 and below end the walk, and the seen set stops it if parent links
                    // ever form a cycle.
                    while (at > 4 && seen.Add(at)) {
                        Native.ProcessEntry up;
                        if (!table.TryGetValue(at, out up)) break;
                        if (isDesktop(up)) return true;
                        at = up.Parent;
                    }
                    return false;
                };
                bool claudeOpen = false, codexOpen = false;
                foreach (Native.ProcessEntry entry in table.Values) {
                    // Once a flag is true, later entries of that kind are skipped; while it is
                    // false, a later entry can still set it.
                    if (entry.Exe == "claude.exe" && !claudeOpen) {
                        if (isClaudeDesktop(entry)) claudeOpen = windowed.Contains(entry.Pid);
                        else claudeOpen = !descendsFrom(entry, isClaudeDesktop);
                    } else if (entry.Exe == "chatgpt.exe" && !codexOpen) {
                        if (isCodexDesktop(entry) && windowed.Contains(entry.Pid)) codexOpen = true;
                    } else if (entry.Exe == "codex.exe" && !codexOpen) {
                        codexOpen = !descendsFrom(entry, isCodexDesktop);
                    }
                }
                claude = claudeOpen;
                codex = codexOpen;
            } catch (Exception e) { Log.Write("presence", e); }
        }
    }
}
