using System;

namespace IStateBar {
    /// <summary>
    /// The texts a quota window is shown with: its value, its bar, the countdown to its reset,
    /// when that reset falls, and how old a reading is.
    /// </summary>
    internal static class Format {
        /// <summary>
        /// Whole percent left, or used when Settings.ShowUsed; "--" without a window. Callers add
        /// the % sign where there is room for it.
        /// </summary>
        public static string Percent(LimitWindow w) {
            if (w == null) return "--";
            return ((int)Math.Round(Shown(w))).ToString();
        }

        /// <summary>The bar fill, 0-100, in the same sense as Percent.</summary>
        public static double Shown(LimitWindow w) {
            if (w == null) return 0;
            return Settings.ShowUsed ? Math.Max(0, Math.Min(100, w.UsedPercent)) : w.Remaining;
        }

        /// <summary>
        /// Time left until the window resets. Empty when the service gave no reset time, because
        /// nothing has been used in the window yet.
        /// </summary>
        public static string Countdown(LimitWindow w) {
            if (w == null || !w.ResetsAt.HasValue) return "";
            TimeSpan left = w.ResetsAt.Value - DateTime.Now;
            // The numbers on screen predate the reset until the next fetch replaces them.
            if (left <= TimeSpan.Zero) return L.T("已重置");
            return Duration(left);
        }

        /// <summary>
        /// Two units at most, so it fits a block's corner: 3d4h, 2h05m, 17m, 40s.
        /// </summary>
        public static string Duration(TimeSpan span) {
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            if (span.TotalDays >= 1) return (int)span.TotalDays + "d" + span.Hours + "h";
            if (span.TotalHours >= 1) return (int)span.TotalHours + "h" + span.Minutes.ToString("00") + "m";
            if (span.TotalMinutes >= 1) return (int)span.TotalMinutes + "m";
            // Rounded up, so a wait that has not quite ended never reads 0s.
            return (int)Math.Ceiling(span.TotalSeconds) + "s";
        }

        /// <summary>How long ago a reading was taken; empty without one.</summary>
        public static string Age(DateTime? at) {
            if (!at.HasValue) return "";
            double seconds = (DateTime.Now - at.Value).TotalSeconds;
            // A server clock slightly ahead of this one gives a negative age, which is also "now".
            if (seconds < 10) return L.T("刚刚");
            if (seconds < 60) return L.F("{0} 秒前", (int)seconds);
            if (seconds < 3600) return L.F("{0} 分钟前", (int)(seconds / 60));
            return L.F("{0} 小时前", (int)(seconds / 3600));
        }

        /// <summary>
        /// When the window resets: today, tomorrow, a weekday within the week, else a date.
        /// </summary>
        public static string ResetAt(LimitWindow w) {
            if (w == null) return "";
            if (!w.ResetsAt.HasValue) return L.T("尚未开始计时");
            DateTime at = w.ResetsAt.Value;
            // Countdown already says "reset"; the time it happened is of no further use.
            if (at <= DateTime.Now) return "";
            string day;
            if (at.Date == DateTime.Today) day = L.T("今天");
            else if (at.Date == DateTime.Today.AddDays(1)) day = L.T("明天");
            else if (at.Date < DateTime.Today.AddDays(7)) day = L.Weekday(at.DayOfWeek);
            else day = at.ToString("M/d", L.Culture);
            return L.F("{0} {1} 重置", day, at.ToString("HH:mm"));
        }
    }
}
