/*
 * Runs Preview.Render into a sandbox folder and checks that every expected picture was written and
 * is not blank, judged by its count of distinct colours. It also checks that the motion frames
 * grow from the block page's height to the full page's. The second test checks that L follows the
 * UI culture while Settings.Language is -1 and follows the chosen language once one is set.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class PreviewTests {
        // Distinct colours in a picture: a blank or one-colour shot has one or two.
        static int Colours(string path) {
            // Only every second pixel in each direction is read, a quarter of the picture, which
            // is enough to tell a drawn picture from an empty one.
            HashSet<int> seen = new HashSet<int>();
            // Opening a missing file throws, so a picture that was never written fails the test as
            // well.
            using (Bitmap b = new Bitmap(path))
                for (int y = 0; y < b.Height; y += 2)
                    for (int x = 0; x < b.Width; x += 2) seen.Add(b.GetPixel(x, y).ToArgb());
            return seen.Count;
        }

        [Fact]
        public void PreviewWritesEveryPictureDrawn() {
            string dir = Sandbox.Dir("preview");
            try { Preview.Render(dir); }
            finally { Sandbox.Defaults(); }

            List<string> names = new List<string>();
            foreach (string theme in new[] { "dark", "light", "win11-dark", "win11-light" }) {
                // Each theme adds 3 strip, 4 panel and 4 motion names, which is 11; four themes
                // give 44, and the three languages add 6 more, for 50 pictures in all.
                foreach (string tag in new[] { "", "-compact", "-float" }) names.Add("strip-" + theme + tag);
                foreach (string page in new[] { "", "-settings", "-focus-claude", "-focus-ram" }) names.Add("panel-" + theme + page);
                foreach (string u in new[] { "0", "15", "35", "100" }) names.Add("motion-" + theme + "-" + u);
            }
            foreach (string lang in new[] { "2", "3", "7" }) { names.Add("lang-" + lang); names.Add("lang-" + lang + "-settings"); }
            foreach (string name in names)
                Assert.True(Colours(Path.Combine(dir, name + ".png")) > 8, name + " is blank");
            // The timing file must hold exactly four lines.
            Assert.Equal(4, File.ReadAllLines(Path.Combine(dir, "motion-timing.txt")).Length);

            // The motion frames run from the block page's height to the full page's.
            using (Bitmap first = new Bitmap(Path.Combine(dir, "motion-dark-0.png")))
            using (Bitmap block = new Bitmap(Path.Combine(dir, "panel-dark-focus-ram.png")))
            using (Bitmap last = new Bitmap(Path.Combine(dir, "motion-dark-100.png")))
            using (Bitmap full = new Bitmap(Path.Combine(dir, "panel-dark.png"))) {
                Assert.True(first.Height < last.Height);
                // The first frame may be up to 40 px shorter than the block page, and the last
                // frame up to 60 px shorter than the full page.
                Assert.InRange(first.Height, block.Height - 40, block.Height);
                Assert.InRange(last.Height, full.Height - 60, full.Height);
            }
        }

        [Fact]
        public void LanguageFollowsTheSystemUntilChosen() {
            // The culture is restored in the finally block, because the thread's UI culture
            // outlives this test.
            CultureInfo was = Thread.CurrentThread.CurrentUICulture;
            try {
                Settings.Language = -1;
                string[] systems = { "zh-CN", "zh-HK", "en-GB", "ja-JP", "ko-KR", "es-MX", "fr-CA", "de-AT", "ru-RU" };
                string[] exit = { "退出", "結束", "Exit", "終了", "종료", "Salir", "Quitter", "Beenden", "Выход" };
                for (int i = 0; i < systems.Length; i++) {
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(systems[i]);
                    // The position in systems is the language number: zh-CN is 0, zh-HK is 1, and
                    // so on up to ru-RU as 8; exit holds the matching word for each.
                    Assert.Equal(i, L.Current);
                    Assert.Equal(exit[i], L.T("退出"));
                }
                // A culture without its own language falls back to English.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
                Assert.Equal("Exit", L.T("退出"));
                // An explicit choice wins over the culture, so pt-BR with Language 8 gives the
                // Russian text.
                Settings.Language = 8;
                Assert.Equal("Выход", L.T("退出"));
                // The label is translated first, and LabelArg is then filled into its {0}.
                Assert.Equal("Лимит на 5 ч", new LimitWindow { Label = "{0} 小时额度", LabelArg = 5 }.Text);
            } finally {
                Thread.CurrentThread.CurrentUICulture = was;
                Settings.Language = -1;
            }
        }
    }
}
