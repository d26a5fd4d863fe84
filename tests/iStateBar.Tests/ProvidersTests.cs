/*
 * Checks how Claude and Codex usage is fetched. Each test writes credential files into the folders
 * named by CLAUDE_CONFIG_DIR and CODEX_HOME and tells the shared UsageServer, through its accounts
 * file, which tokens, limits and use events to answer with. Results are read in English. Dispose
 * sets the proxy back, clears the static 429 retry times through reflection and deletes both
 * credential files, so every test starts signed out. Inside ClaudeFailureStates the steps rely on
 * one another's files and server answers, so their order matters.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class ProvidersTests : IClassFixture<UsageServer>, IDisposable {
        readonly UsageServer server;
        /// <summary>
        /// These are read once, when the class is first used; both variables must be set by then,
        /// because a missing one makes Path.Combine throw.
        /// </summary>
        static readonly string ClaudeFile = Path.Combine(Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR"), ".credentials.json");
        static readonly string CodexFile = Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME"), "auth.json");
        /// <summary>
        /// Milliseconds since the Unix epoch, one day ahead, which is the unit expiresAt takes
        /// here; the 1000 used later lies far in the past.
        /// </summary>
        static readonly long Future = (long)(DateTime.UtcNow.AddDays(1) - new DateTime(1970, 1, 1)).TotalMilliseconds;

        public ProvidersTests(UsageServer server) {
            this.server = server;
            Settings.Language = 2;
        }

        public void Dispose() {
            Settings.Language = -1;
            // A test that fails while the proxy points elsewhere would otherwise leave the bad
            // address for the next test.
            Environment.SetEnvironmentVariable("HTTPS_PROXY", server.Proxy);
            // The 429 backoff is shared by every later fetch in this process.
            foreach (string f in new[] { "claudeRetryUtc", "codexRetryUtc" })
                typeof(Providers).GetField(f, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.MinValue);
            File.Delete(ClaudeFile);
            File.Delete(CodexFile);
        }

        /// <summary>
        /// The oauth object goes under claudeAiOauth, which is where FetchClaude looks for the
        /// token.
        /// </summary>
        static void Claude(string oauth) { File.WriteAllText(ClaudeFile, "{\"claudeAiOauth\":" + oauth + "}"); }

        void Accounts(string claude, string codex) {
            // The server reads one list of accounts for each provider; an empty string leaves that
            // list empty.
            server.Write("{\"claude\":[" + claude + "],\"codex\":[" + codex + "]}");
        }

        /// <summary>
        /// USES is a marker that is replaced with the use events from Uses() before the account is
        /// written.
        /// </summary>
        const string ClaudeOk = "{\"token\":\"c-ok\",\"limits\":{\"five_hour\":100,\"seven_day\":1000},\"use\":[USES]}";

        static string Uses() {
            // 30 units used one hour ago and 200 used three days ago: against five_hour 100 that
            // gives 30% with a reset about 4 h out (shown as 3h59m), and against seven_day 1000 it
            // gives 230 / 1000 = 23% with a reset about 96 h out.
            return "{\"at\":\"" + UsageServer.At(TimeSpan.FromHours(1)) + "\",\"amount\":30},{\"at\":\"" + UsageServer.At(TimeSpan.FromDays(3)) + "\",\"amount\":200}";
        }

        [Fact]
        public void ClaudeQuotaThroughTheStore() {
            Claude("{\"accessToken\":\"c-ok\",\"subscriptionType\":\"max\",\"expiresAt\":" + Future + "}");
            Accounts(ClaudeOk.Replace("USES", Uses()), "");
            UsageStore store = new UsageStore();
            int changed = 0;
            store.Changed += delegate { changed++; };
            using (Form invoker = new Form()) {
                // BeginInvoke needs a window handle behind the invoker.
                IntPtr handle = invoker.Handle;
                store.Start(invoker);
                // Start works in the background, so the test polls until the first refresh has
                // stamped LastRefresh.
                Assert.True(Sandbox.Pump(() => store.LastRefresh.HasValue, 30));
            }
            ProviderSnapshot s = store.Claude;
            Assert.Equal(ProviderState.Ok, s.State);
            Assert.Equal("MAX", s.Plan);
            Assert.Equal("5H", s.Short.Key);
            Assert.Equal(30, s.Short.UsedPercent);
            // The left share is 100 − 30 = 70.
            Assert.Equal("70", Format.Percent(s.Short));
            Assert.Equal("3h59m", Format.Countdown(s.Short));
            Assert.Equal("7D", s.Long.Key);
            Assert.Equal(23, s.Long.UsedPercent);
            Assert.InRange((s.Long.ResetsAt.Value - DateTime.Now).TotalHours, 95.9, 96.1);
            Assert.Equal("Official API", L.T(s.Source));
            // Not installed here, so Codex drops out and the strip shows Claude alone.
            Assert.Equal(ProviderState.NotInstalled, store.Codex.State);
            Assert.Equal(new[] { "claude" }, store.Shown.ConvertAll(p => p.Id).ToArray());
            // At least two Changed events are raised between Start and the end of the first
            // refresh.
            Assert.True(changed >= 2);
        }

        [Fact]
        public void ClaudeFailureStates() {
            ProviderSnapshot start = Providers.Initial("claude");
            // With no credentials file at all, Claude counts as not installed.
            Assert.Equal(ProviderState.NotInstalled, Providers.FetchClaude(start, true).State);

            // A file without an accessToken means Claude is installed but signed out.
            Claude("{\"subscriptionType\":\"pro\"}");
            ProviderSnapshot s = Providers.FetchClaude(start, true);
            Assert.Equal(ProviderState.NeedsLogin, s.State);
            Assert.Equal(L.T("Claude Code 未登录，运行 claude 登录后即可显示"), s.Message);

            Claude("{\"accessToken\":\"c-old\",\"expiresAt\":1000}");
            Assert.Equal(ProviderState.Expired, Providers.FetchClaude(start, true).State);

            Claude("{\"accessToken\":\"c-ok\",\"subscriptionType\":\"pro\",\"expiresAt\":" + Future + "}");
            // The server only knows the token c-other, so the c-ok request is refused and reported
            // as a login that has lapsed.
            Accounts("{\"token\":\"c-other\"}", "");
            s = Providers.FetchClaude(start, true);
            Assert.Equal(ProviderState.NeedsLogin, s.State);
            Assert.Equal(L.T("登录已失效，请在 Claude Code 中重新登录"), s.Message);

            Accounts(ClaudeOk.Replace("USES", Uses()), "");
            ProviderSnapshot ok = Providers.FetchClaude(start, true);
            Assert.Equal(ProviderState.Ok, ok.State);

            // A failure keeps the last numbers on screen under the new state.
            Accounts(ClaudeOk.Replace("USES", Uses()).Replace("}]}", "}],\"status\":500}"), "");
            // Passing ok as the previous snapshot is what carries its 30% over into the error
            // state.
            s = Providers.FetchClaude(ok, true);
            Assert.Equal(ProviderState.Error, s.State);
            Assert.Equal("Server returned 500", s.Message);
            Assert.Equal(30, s.Short.UsedPercent);
            Assert.False(s.Exhausted);

            // A proxy on loopback port 9 where the connection fails, which turns into the "Network
            // error:" message.
            Environment.SetEnvironmentVariable("HTTPS_PROXY", "http://127.0.0.1:9");
            s = Providers.FetchClaude(ok, true);
            Assert.Equal(ProviderState.Error, s.State);
            Assert.StartsWith("Network error:", s.Message);
            Environment.SetEnvironmentVariable("HTTPS_PROXY", server.Proxy);

            // A request inside the account's allowance after the last answer is refused; the
            // backoff that follows sends nothing, so even an account that would answer stays
            // limited.
            Accounts(ClaudeOk.Replace("USES", Uses()).Replace("}]}", "}],\"minInterval\":600}"), "");
            s = Providers.FetchClaude(ok, true);
            Assert.Equal(ProviderState.RateLimited, s.State);
            Assert.Equal("Too many requests; retry in 9m", s.Message);
            Accounts(ClaudeOk.Replace("USES", Uses()), "");
            // The server would answer now, but the stored Claude retry time stops the request from
            // being sent.
            Assert.Equal(ProviderState.RateLimited, Providers.FetchClaude(ok, true).State);
        }

        [Fact]
        public void CodexWindowsPlanAndStates() {
            ProviderSnapshot start = Providers.Initial("codex");
            // With no auth.json, Codex counts as not installed.
            Assert.Equal(ProviderState.NotInstalled, Providers.FetchCodex(start).State);

            // An API key with null tokens has no subscription to show, which gets its own sign-in
            // message.
            File.WriteAllText(CodexFile, "{\"OPENAI_API_KEY\":\"sk-x\",\"tokens\":null}");
            ProviderSnapshot s = Providers.FetchCodex(start);
            Assert.Equal(ProviderState.NeedsLogin, s.State);
            Assert.Equal(L.T("Codex 正在使用 API Key，没有订阅额度可显示"), s.Message);
            File.WriteAllText(CodexFile, "{}");
            Assert.Equal(L.T("Codex 未登录，运行 codex login 后即可显示"), Providers.FetchCodex(start).Message);

            // The weekly window comes first here; the windows are told apart by length.
            File.WriteAllText(CodexFile, "{\"tokens\":{\"access_token\":\"x-ok\",\"account_id\":\"acct-1\"}}");
            // primarySeconds 604800 is 7 days and secondarySeconds 18000 is 5 hours, so the second
            // window becomes Short: 30 / 100 = 30%, and the first becomes Long: 230 / 1000 = 23%.
            Accounts("", "{\"token\":\"x-ok\",\"account\":\"acct-1\",\"plan\":\"plus\",\"limits\":{\"primary\":1000,\"secondary\":100},"
                + "\"primarySeconds\":604800,\"secondarySeconds\":18000,\"resetStyle\":\"after\",\"use\":[" + Uses() + "]}");
            s = Providers.FetchCodex(start);
            Assert.Equal(ProviderState.Ok, s.State);
            Assert.Equal("PLUS", s.Plan);
            Assert.Equal("5H", s.Short.Key);
            Assert.Equal("5-hour limit", s.Short.Text);
            Assert.Equal(30, s.Short.UsedPercent);
            Assert.Equal("3h59m", Format.Countdown(s.Short));
            Assert.Equal("7D", s.Long.Key);
            Assert.Equal(23, s.Long.UsedPercent);

            // The server does not know acct-2, so the same token is refused; passing s keeps the
            // earlier plan in the new snapshot.
            File.WriteAllText(CodexFile, "{\"tokens\":{\"access_token\":\"x-ok\",\"account_id\":\"acct-2\"}}");
            s = Providers.FetchCodex(s);
            Assert.Equal(ProviderState.NeedsLogin, s.State);
            Assert.Equal(L.T("登录已失效，运行 codex login 重新登录"), s.Message);
            Assert.Equal("PLUS", s.Plan);
        }
    }
}
