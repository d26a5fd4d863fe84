/*
 * Holds the current snapshot for each provider and refreshes both from a WinForms timer every ten
 * seconds. The fetches run on a thread-pool thread, and results are published on the UI thread
 * through the control passed to Start. The busy flag lets only one refresh run at a time, so ticks
 * that arrive meanwhile are dropped. Each tick decides per provider whether to call the API, based
 * on time since its last call, and Changed fires once the new snapshots are stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace IStateBar {
    /// <summary>Keeps both services' usage up to date on a background thread.</summary>
    internal class UsageStore {
        public ProviderSnapshot Claude = Providers.Initial("claude");
        public ProviderSnapshot Codex = Providers.Initial("codex");
        public DateTime? LastRefresh;
        public event EventHandler Changed;

        Control invoker;
        System.Windows.Forms.Timer timer;
        int busy;
        DateTime lastClaudeApi = DateTime.MinValue;
        DateTime lastCodexApi = DateTime.MinValue;
        const int TickSeconds = 10;
        const int ClaudeApiSeconds = 30;
        const int CodexApiSecondsRunning = 30;
        const int CodexApiSecondsIdle = 120;

        public bool Busy { get { return busy == 1; } }

        public ProviderSnapshot[] All { get { return new[] { Claude, Codex }; } }

        /// <summary>The providers the user asked to see, falling back to both when neither is installed.</summary>
        public List<ProviderSnapshot> Shown {
            get {
                if (!Settings.ModAI) return new List<ProviderSnapshot>();
                var shown = new List<ProviderSnapshot>();
                foreach (ProviderSnapshot p in All)
                    if (p.State != ProviderState.NotInstalled) shown.Add(p);
                if (shown.Count == 0) shown.AddRange(All);
                // A provider with no open app drops out on its own; if that removes
                // everything, keep the full set rather than showing nothing.
                if (Settings.OnlyRunning) {
                    List<ProviderSnapshot> running = shown.FindAll(delegate(ProviderSnapshot p) {
                        return Presence.IsOpen(p.Id);
                    });
                    if (running.Count > 0) return running;
                }
                return shown;
            }
        }

        /// <summary>
        /// Start must run before RefreshNow, because every tick posts its result through invoker.
        /// </summary>
        public void Start(Control uiInvoker) {
            this.invoker = uiInvoker;
            timer = new System.Windows.Forms.Timer { Interval = TickSeconds * 1000 };
            timer.Tick += delegate { Tick(false); };
            timer.Start();
            Tick(true);
        }

        public void RefreshNow() { Tick(true); }

        void Tick(bool force) {
            if (Interlocked.CompareExchange(ref busy, 1, 0) != 0) return;
            DateTime now = DateTime.UtcNow;
            // A forced tick lowers the API gap to 20 s for claude and 10 s for codex. Otherwise
            // codex waits 30 s while its app is open and 120 s when it is not, so an unforced tick
            // 45 s after the last call skips an idle codex.
            int claudeInterval = force ? 20 : ClaudeApiSeconds;
            int codexInterval = force ? TickSeconds : (Presence.IsOpen("codex") ? CodexApiSecondsRunning : CodexApiSecondsIdle);
            bool claudeApi = (now - lastClaudeApi).TotalSeconds >= claudeInterval;
            bool codexApi = (now - lastCodexApi).TotalSeconds >= codexInterval;
            // The times are stamped before the fetch, so a call that fails still counts toward the
            // interval.
            if (claudeApi) lastClaudeApi = now;
            if (codexApi) lastCodexApi = now;
            ProviderSnapshot claude = Claude, codex = Codex;
            if (force) Raise(); // show the "loading" state immediately
            ThreadPool.QueueUserWorkItem(delegate {
                ProviderSnapshot nextClaude = Providers.FetchClaude(claude, claudeApi);
                ProviderSnapshot nextCodex = codexApi ? Providers.FetchCodex(codex) : codex;
                try {
                    invoker.BeginInvoke(new Action(delegate {
                        Claude = nextClaude;
                        Codex = nextCodex;
                        LastRefresh = DateTime.Now;
                        // busy is cleared on the UI thread only after the new snapshots are
                        // stored; if BeginInvoke throws, the catch clears it so refreshing cannot
                        // stall.
                        busy = 0;
                        Raise();
                    }));
                } catch { busy = 0; }
            });
        }

        void Raise() {
            var handler = Changed;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
