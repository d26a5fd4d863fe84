/*
 * Holds one provider's latest usage state as plain mutable fields and derives display values from
 * them. Copy is a shallow clone, so its LimitWindow objects are shared with the original. Headline
 * prefers the short window and falls back to the long one. Exhausted is true only when the state
 * is Ok and the headline has nothing remaining.
 */
using System;

namespace IStateBar {
    internal class ProviderSnapshot {
        public string Id;
        public string Name;
        public string FullName;
        public string Plan;
        public string Message;
        public ProviderState State;
        public LimitWindow Short;
        public LimitWindow Long;
        public DateTime? FetchedAt;
        public string Source;

        public ProviderSnapshot Copy() {
            return (ProviderSnapshot)MemberwiseClone();
        }

        public LimitWindow Headline {
            get { return Short ?? Long; }
        }

        public bool Exhausted {
            get {
                LimitWindow headline = Headline;
                return State == ProviderState.Ok && headline != null && headline.Remaining <= 0;
            }
        }

        public string StatusText {
            get {
                switch (State) {
                    case ProviderState.Ok: return L.T(Exhausted ? "已用完" : "正常");
                    case ProviderState.Loading: return L.T("读取中");
                    case ProviderState.NotInstalled: return L.T("未安装");
                    case ProviderState.NeedsLogin: return L.T("需要登录");
                    case ProviderState.Expired: return L.T("令牌过期");
                    case ProviderState.RateLimited: return L.T("稍后重试");
                    default: return L.T("读取失败");
                }
            }
        }

        public string ShortStatus {
            get {
                switch (State) {
                    case ProviderState.NotInstalled: return L.T("未装");
                    case ProviderState.NeedsLogin: return L.T("登录");
                    case ProviderState.Expired: return L.T("过期");
                    case ProviderState.RateLimited: return L.T("限流");
                    case ProviderState.Error: return L.T("错误");
                    // Loading, Ok and any unlisted state show an ellipsis here, while StatusText
                    // sends unlisted states to its failure text.
                    default: return "…";
                }
            }
        }
    }
}
