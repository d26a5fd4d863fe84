using System;

namespace IStateBar {
    /// <summary>One quota window of a service, such as the five-hour session or the week.</summary>
    internal class LimitWindow {
        public string Key;          // short tag on the strip: "5H", "7D", "1D"
        public string Label;        // translation key; a format string when LabelArg is set
        public int? LabelArg;
        public double UsedPercent;  // 0-100, as the service reports it
        public DateTime? ResetsAt;  // local time; unset when the service gave none

        /// <summary>What is left, clamped to 0-100 because services overshoot when a limit is passed.</summary>
        public double Remaining {
            get { return Math.Max(0, Math.Min(100, 100 - UsedPercent)); }
        }

        public string Text {
            get { return LabelArg.HasValue ? L.F(Label, LabelArg.Value) : L.T(Label); }
        }
    }
}
