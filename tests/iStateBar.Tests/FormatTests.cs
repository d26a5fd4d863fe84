/*
 * Checks the text Format produces for shares, countdowns, reset times, durations and ages. The
 * constructor switches to the English strings and the "left" view. Dispose sets Language back to
 * -1 so later tests follow the system culture again, and turns ShowUsed off.
 */
using System;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class FormatTests : IDisposable {
        public FormatTests() { Settings.Language = 2; Settings.ShowUsed = false; }

        public void Dispose() { Settings.Language = -1; Settings.ShowUsed = false; }

        [Fact]
        public void ValueFollowsLeftOrUsed() {
            LimitWindow w = new LimitWindow { UsedPercent = 73.4 };
            // The left share is 100 − 73.4 = 26.6, which Percent rounds to "27"; Shown returns the
            // unrounded 26.6.
            Assert.Equal("27", Format.Percent(w));
            Assert.Equal(26.6, Format.Shown(w), 3);
            Settings.ShowUsed = true;
            Assert.Equal("73", Format.Percent(w));
            Assert.Equal(73.4, Format.Shown(w), 3);
            // Overshoot past the limit reads as nothing left, not a negative share.
            Settings.ShowUsed = false;
            // 100 − 120 would give −20; the share is clamped to 0.
            Assert.Equal("0", Format.Percent(new LimitWindow { UsedPercent = 120 }));
            Assert.Equal("--", Format.Percent(null));
            Assert.Equal(0, Format.Shown(null));
        }

        [Fact]
        public void ResetTexts() {
            LimitWindow notStarted = new LimitWindow { UsedPercent = 0 };
            // A window with nothing used and no reset time counts as not started, so it has no
            // countdown.
            Assert.Equal("", Format.Countdown(notStarted));
            Assert.Equal("Not started yet", Format.ResetAt(notStarted));

            LimitWindow passed = new LimitWindow { UsedPercent = 50, ResetsAt = DateTime.Now.AddMinutes(-1) };
            Assert.Equal("reset", Format.Countdown(passed));
            Assert.Equal("", Format.ResetAt(passed));

            LimitWindow soon = new LimitWindow { UsedPercent = 50, ResetsAt = DateTime.Now.AddHours(2).AddMinutes(5).AddSeconds(30) };
            // About 2 h 5 min 30 s is shown as "2h05m": seconds are dropped and minutes are padded
            // to two digits, so the few milliseconds that pass before the call cannot change the
            // text.
            Assert.Equal("2h05m", Format.Countdown(soon));
            DateTime at = soon.ResetsAt.Value;
            // Two hours from now can fall after midnight, so the expected day word is worked out
            // from the reset time itself.
            string day = at.Date == DateTime.Today ? "Today" : "Tomorrow";
            Assert.Equal("Resets " + day + " " + at.ToString("HH:mm"), Format.ResetAt(soon));

            DateTime later = DateTime.Today.AddDays(3).AddHours(9);
            // A reset three days away is named by its weekday in the current language, followed by
            // the clock time.
            Assert.Equal("Resets " + L.Weekday(later.DayOfWeek) + " 09:00", Format.ResetAt(new LimitWindow { ResetsAt = later }));
            Settings.Language = 0;
            // Switching Language to 0 changes the same countdown to that language's text right
            // away, with no reload needed.
            Assert.Equal("已重置", Format.Countdown(passed));
        }

        [Fact]
        public void DurationsAndAges() {
            // 76.5 h is 3 days and 4.5 hours; only the two largest units are shown, and the half
            // hour is dropped.
            Assert.Equal("3d4h", Format.Duration(TimeSpan.FromHours(76.5)));
            Assert.Equal("17m", Format.Duration(TimeSpan.FromMinutes(17.9)));
            // A positive span under a second reads "1s", while a negative span is clamped to "0s".
            Assert.Equal("1s", Format.Duration(TimeSpan.FromSeconds(0.2)));
            Assert.Equal("0s", Format.Duration(TimeSpan.FromSeconds(-5)));

            Assert.Equal("", Format.Age(null));
            // A time slightly in the future still reads as "just now".
            Assert.Equal("just now", Format.Age(DateTime.Now.AddSeconds(5)));
            Assert.Equal("42s ago", Format.Age(DateTime.Now.AddSeconds(-42)));
            // 5.5 minutes rounds down to "5 min ago", and 3.2 hours rounds down to "3 h ago".
            Assert.Equal("5 min ago", Format.Age(DateTime.Now.AddMinutes(-5.5)));
            Assert.Equal("3 h ago", Format.Age(DateTime.Now.AddHours(-3.2)));
        }
    }
}
