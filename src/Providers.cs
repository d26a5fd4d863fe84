/*
 * Fetches subscription usage for the two providers. Each call starts from a copy of the previous
 * snapshot, so a failure keeps the last windows and plan and changes only State and Message. The
 * claude token comes from .credentials.json, and DesktopCache data replaces the result when that
 * result is not Ok or the capture is newer. The codex token comes from auth.json. Both paths check
 * local preconditions before any request, back off after HTTP 429, and finish through Succeed or
 * Fail. Backoff deadlines and strike counts are static, so they persist across calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace IStateBar {
    internal static class Providers {
        const string ClaudeUrl = "https://api.anthropic.com/api/oauth/usage?cedar_ember=1";
        const string CodexUrl = "https://chatgpt.com/backend-api/wham/usage";

        static DateTime claudeRetryUtc = DateTime.MinValue;
        static DateTime codexRetryUtc = DateTime.MinValue;
        static int claudeStrikes, codexStrikes;

        public static ProviderSnapshot Initial(string id) {
            var s = new ProviderSnapshot { Id = id, State = ProviderState.Loading };
            if (id == "claude") { s.Name = "CLAUDE"; s.FullName = "Claude Code"; }
            else { s.Name = "CODEX"; s.FullName = "Codex"; }
            return s;
        }

        /// <summary>
        /// An environment override is returned verbatim without checking that it exists; otherwise
        /// the folder sits under the user profile.
        /// </summary>
        static string ConfigDir(string envName, string folder) {
            string custom = Environment.GetEnvironmentVariable(envName);
            if (!string.IsNullOrEmpty(custom)) return custom;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), folder);
        }

        /// <summary>
        /// With callApi false no request is made, and the copy of prev changes only if the desktop
        /// cache applies.
        /// </summary>
        public static ProviderSnapshot FetchClaude(ProviderSnapshot prev, bool callApi) {
            ProviderSnapshot s = callApi ? FetchClaudeApi(prev) : prev.Copy();
            try {
                DesktopCache.Reading read = DesktopCache.Read();
                // The cache wins when the snapshot is not Ok, has no FetchedAt, or was fetched
                // before the capture time.
                if (read != null && (s.State != ProviderState.Ok || !s.FetchedAt.HasValue || read.CapturedAt > s.FetchedAt.Value)) {
                    s.Short = ClaudeWindow(Json.Obj(read.Json, "five_hour"), "5H", "当前会话");
                    s.Long = ClaudeWindow(Json.Obj(read.Json, "seven_day"), "7D", "每周额度");
                    s.State = ProviderState.Ok;
                    s.Message = null;
                    s.FetchedAt = read.CapturedAt;
                    s.Source = "Claude 桌面版";
                }
            } catch (Exception e) { Log.Write("desktop cache", e); }
            return s;
        }

        static ProviderSnapshot FetchClaudeApi(ProviderSnapshot prev) {
            ProviderSnapshot s = prev.Copy();
            try {
                string credentialsPath = Path.Combine(ConfigDir("CLAUDE_CONFIG_DIR", ".claude"), ".credentials.json");
                // A missing credentials file maps to NotInstalled, which UsageStore.Shown uses to
                // leave the provider out.
                if (!File.Exists(credentialsPath))
                    return Fail(s, ProviderState.NotInstalled, L.T("没有找到 Claude Code 的登录信息"));

                object root = Json.Parse(File.ReadAllText(credentialsPath));
                var oauth = Json.Obj(root, "claudeAiOauth");
                string token = Json.Str(oauth, "accessToken");
                if (string.IsNullOrEmpty(token))
                    return Fail(s, ProviderState.NeedsLogin, L.T("Claude Code 未登录，运行 claude 登录后即可显示"));

                string subscription = Json.Str(oauth, "subscriptionType");
                if (!string.IsNullOrEmpty(subscription)) s.Plan = subscription.ToUpperInvariant();

                double? expires = Json.Num(oauth, "expiresAt");
                // expiresAt is read as milliseconds since the Unix epoch, hence the division; e.g.
                // 90000 becomes 90 seconds.
                if (expires.HasValue && FromUnix(expires.Value / 1000.0) < DateTime.UtcNow)
                    return Fail(s, ProviderState.Expired, L.T("令牌已过期，使用一次 Claude Code 即可自动续期"));
                // While a backoff deadline is pending no request is sent, and the message shows
                // the time left.
                if (DateTime.UtcNow < claudeRetryUtc)
                    return Fail(s, ProviderState.RateLimited, L.F("请求过于频繁，{0}后重试", Until(claudeRetryUtc)));

                int status; double retry;
                var headers = new Dictionary<string, string> {
                    { "Authorization", "Bearer " + token },
                    { "anthropic-beta", "oauth-2025-04-20" },
                };
                string body = Http.Get(ClaudeUrl, headers, out status, out retry);
                if (status == 401 || status == 403)
                    return Fail(s, ProviderState.NeedsLogin, L.T("登录已失效，请在 Claude Code 中重新登录"));
                if (status == 429) {
                    claudeStrikes++;
                    // The wait is the larger of Retry-After and 60·2^min(strikes,5): 120 s after
                    // the first 429, 240 s after the second, and 1920 s from the fifth on.
                    double wait = Math.Max(retry, 60 * Math.Pow(2, Math.Min(claudeStrikes, 5)));
                    claudeRetryUtc = DateTime.UtcNow.AddSeconds(wait);
                    return Fail(s, ProviderState.RateLimited, L.F("请求过于频繁，{0}后重试", Until(claudeRetryUtc)));
                }
                if (status < 200 || status >= 300)
                    return Fail(s, ProviderState.Error, L.F("服务器返回 {0}", status));
                // Strikes reset only after a 2xx, so the backoff keeps growing across consecutive
                // 429s.
                claudeStrikes = 0;

                object usage = Json.Parse(body);
                s.Short = ClaudeWindow(Json.Obj(usage, "five_hour"), "5H", "当前会话");
                s.Long = ClaudeWindow(Json.Obj(usage, "seven_day"), "7D", "每周额度");
                return Succeed(s);
            } catch (Exception e) {
                Log.Write("claude", e);
                return Fail(s, ProviderState.Error, Describe(e));
            }
        }

        static LimitWindow ClaudeWindow(Dictionary<string, object> window, string key, string label) {
            var w = new LimitWindow { Key = key, Label = label };
            if (window == null) return w;
            // A missing utilization counts as 0 percent used, and a missing or unparseable
            // resets_at leaves ResetsAt unset.
            w.UsedPercent = Json.Num(window, "utilization") ?? 0;
            var reset = Json.Str(window, "resets_at");
            DateTime when;
            // A string with no zone parses as Unspecified, which ToLocalTime treats as UTC.
            if (!string.IsNullOrEmpty(reset) && DateTime.TryParse(reset, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out when))
                w.ResetsAt = when.ToLocalTime();
            return w;
        }

        public static ProviderSnapshot FetchCodex(ProviderSnapshot prev) {
            ProviderSnapshot s = prev.Copy();
            try {
                string authPath = Path.Combine(ConfigDir("CODEX_HOME", ".codex"), "auth.json");
                if (!File.Exists(authPath))
                    return Fail(s, ProviderState.NotInstalled, L.T("没有找到 Codex 的登录信息"));

                object root = Json.Parse(File.ReadAllText(authPath));
                var tokens = Json.Obj(root, "tokens");
                string token = Json.Str(tokens, "access_token");
                string account = Json.Str(tokens, "account_id");
                // Without an access token the result is NeedsLogin either way; OPENAI_API_KEY only
                // picks the message.
                if (string.IsNullOrEmpty(token)) {
                    // An API key has no subscription limits — do not pretend otherwise.
                    string key = Json.Str(root, "OPENAI_API_KEY");
                    return Fail(s, ProviderState.NeedsLogin, string.IsNullOrEmpty(key)
                        ? L.T("Codex 未登录，运行 codex login 后即可显示")
                        : L.T("Codex 正在使用 API Key，没有订阅额度可显示"));
                }
                if (DateTime.UtcNow < codexRetryUtc)
                    return Fail(s, ProviderState.RateLimited, L.F("请求过于频繁，{0}后重试", Until(codexRetryUtc)));

                int status; double retry;
                var headers = new Dictionary<string, string> {
                    { "Authorization", "Bearer " + token },
                    { "Cache-Control", "no-cache, no-store" },
                };
                // The account header is sent only when auth.json carries an account_id.
                if (!string.IsNullOrEmpty(account)) headers["ChatGPT-Account-Id"] = account;
                string body = Http.Get(CodexUrl, headers, out status, out retry);
                if (status == 401 || status == 403)
                    return Fail(s, ProviderState.NeedsLogin, L.T("登录已失效，运行 codex login 重新登录"));
                if (status == 429) {
                    codexStrikes++;
                    // Doubles per consecutive 429 like the claude path, 120 s up to 1920 s, unless
                    // Retry-After is longer.
                    double wait = Math.Max(60, Math.Max(retry, 60 * Math.Pow(2, Math.Min(codexStrikes, 5))));
                    codexRetryUtc = DateTime.UtcNow.AddSeconds(wait);
                    return Fail(s, ProviderState.RateLimited, L.F("请求过于频繁，{0}后重试", Until(codexRetryUtc)));
                }
                if (status < 200 || status >= 300)
                    return Fail(s, ProviderState.Error, L.F("服务器返回 {0}", status));
                codexStrikes = 0;

                object usage = Json.Parse(body);
                var limit = Json.Obj(usage, "rate_limit");
                // Both windows are cleared first so that one missing from this response does not
                // carry over from the previous snapshot.
                s.Short = null;
                s.Long = null;
                foreach (string key in new[] { "primary_window", "secondary_window" }) {
                    LimitWindow w = CodexWindow(Json.Obj(limit, key), key == "secondary_window");
                    if (w == null) continue;
                    // Each slot keeps its first match: a 7D window fills Long and any other key
                    // fills Short, so a second short window is dropped.
                    if (w.Key == "7D") { if (s.Long == null) s.Long = w; }
                    else if (s.Short == null) s.Short = w;
                }
                string plan = Json.Str(usage, "plan_type");
                if (!string.IsNullOrEmpty(plan)) s.Plan = plan.ToUpperInvariant();
                return Succeed(s);
            } catch (Exception e) {
                Log.Write("codex", e);
                return Fail(s, ProviderState.Error, Describe(e));
            }
        }

        static LimitWindow CodexWindow(Dictionary<string, object> window, bool secondary) {
            if (window == null) return null;
            double? used = Json.Num(window, "used_percent");
            if (used == null) return null;
            var w = new LimitWindow { UsedPercent = used.Value };
            double? resetAt = Json.Num(window, "reset_at");
            double? after = Json.Num(window, "reset_after_seconds");
            if (resetAt != null) w.ResetsAt = FromUnix(resetAt.Value).ToLocalTime();
            else if (after != null) w.ResetsAt = DateTime.Now.AddSeconds(after.Value);

            // 518400 seconds is six days. E.g. 18000 s rounds to 5 hours and gives key 5H, 86400 s
            // gives 24 hours and key 1D, and a primary window with no length falls back to 5H.
            double seconds = Json.Num(window, "limit_window_seconds") ?? 0;
            // A window of six days or more, or one with no declared length
            // in the secondary slot, is the weekly one.
            if (seconds >= 518400 || (seconds <= 0 && secondary)) {
                w.Key = "7D"; w.Label = "每周额度";
            } else {
                int hours = seconds > 0 ? (int)Math.Round(seconds / 3600.0) : 5;
                w.Key = hours >= 24 ? (hours / 24) + "D" : hours + "H";
                // In this branch Label is a {0} pattern and LabelArg holds its number.
                w.Label = hours >= 24 ? "{0} 天额度" : "{0} 小时额度";
                w.LabelArg = hours >= 24 ? hours / 24 : hours;
            }
            return w;
        }

        static ProviderSnapshot Succeed(ProviderSnapshot s) {
            s.State = ProviderState.Ok;
            s.Message = null;
            // FetchedAt is local time, and FetchClaude compares it with the desktop capture time.
            s.FetchedAt = DateTime.Now;
            s.Source = "官方接口";
            return s;
        }

        /// <summary>
        /// Short, Long, Plan and FetchedAt are left as copied, so the last good values stay in the
        /// snapshot beside the error.
        /// </summary>
        static ProviderSnapshot Fail(ProviderSnapshot s, ProviderState state, string message) {
            s.State = state;
            s.Message = message;
            return s;
        }

        static DateTime FromUnix(double seconds) {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        static string Until(DateTime utc) {
            return Format.Duration(utc - DateTime.UtcNow);
        }

        static string Describe(Exception ex) {
            var we = ex as System.Net.WebException;
            if (we != null) {
                if (we.Status == System.Net.WebExceptionStatus.Timeout) return L.T("连接超时，检查网络或代理");
                if (we.Status == System.Net.WebExceptionStatus.NameResolutionFailure) return L.T("无法解析域名，检查网络或代理");
                return L.F("网络错误：{0}", we.Status);
            }
            // Other messages are cut to 60 characters plus an ellipsis; e.g. a 75-character
            // message keeps its first 60.
            string text = ex.Message ?? ex.GetType().Name;
            return text.Length > 60 ? text.Substring(0, 60) + "…" : text;
        }
    }
}
