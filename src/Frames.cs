using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace IStateBar {
    /// <summary>
    /// One frame clock for every animation: the strip's glide, the panel's expand and collapse,
    /// a dropdown unfolding. The timer only runs while something is registered.
    /// </summary>
    internal static class Frames {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly List<Action> actions = new List<Action>();
        private static Timer timer;

        /// <summary>Seconds on a monotonic clock, for durations only.</summary>
        public static double Now { get { return clock.Elapsed.TotalSeconds; } }

        /// <summary>Registering the same action again does nothing.</summary>
        public static void Start(Action action) {
            if (actions.Contains(action)) return;
            actions.Add(action);
            if (timer == null) {
                // 15 ms is the finest a WinForms timer ticks, near enough to 60 frames a second.
                timer = new Timer { Interval = 15 };
                timer.Tick += delegate { Tick(); };
            }
            timer.Start();
        }

        public static void Stop(Action action) {
            actions.Remove(action);
            if (actions.Count == 0 && timer != null) timer.Stop();
        }

        private static void Tick() {
            // A copy, because an action may stop itself or start another while it runs.
            foreach (Action a in actions.ToArray()) a();
        }
    }
}
