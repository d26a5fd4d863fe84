/*
 * Checks that Settings survives a round trip through settings.ini in Log.Folder: every choice is
 * set, saved, reset to defaults and loaded back. The second test checks that reordering keeps
 * blocks left out of the new list, and that bad lines in the file leave their defaults. Both tests
 * end by saving defaults, so the file does not carry their choices into later tests in the
 * collection.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class SettingsTests {
        [Fact]
        public void ChoicesSurviveARestart() {
            Sandbox.Defaults();
            Settings.Language = 7;
            Settings.FontNum = "DejaVu Sans Mono";
            // Style 1 is read back through the Fluent flag.
            Settings.Style = 1;
            Settings.Floating = true;
            Settings.FloatX = -120;
            Settings.FloatY = 300;
            Settings.Thickness = 6;
            Settings.Density = 5;
            // AccentIndex −1 selects CustomColor, so Accent(false) must return 0x123456 once alpha
            // is masked off.
            Settings.AccentIndex = -1;
            Settings.CustomColor = Color.FromArgb(255, 0x12, 0x34, 0x56);
            Settings.ModGpu = true;
            Settings.ModDisk = false;
            Settings.ShowUsed = true;
            Settings.SetBlockAccent("ram", 3);
            // A block index of −1 with a colour gives that block its own custom colour, read back
            // through BlockCustom.
            Settings.SetBlockAccent("cpu", -1, Color.FromArgb(255, 0xAB, 0xCD, 0xEF));
            Settings.Reorder(new List<string> { "cpu", "claude", "ram" });
            Settings.Save();

            // A fresh start: everything back to defaults, then read from the file.
            Sandbox.Defaults();
            Settings.Load();

            Assert.Equal(7, Settings.Language);
            Assert.Equal("DejaVu Sans Mono", Settings.FontNum);
            Assert.True(Settings.Fluent);
            Assert.True(Settings.Floating);
            Assert.Equal(-120, Settings.FloatX);
            Assert.Equal(300, Settings.FloatY);
            Assert.Equal(6, Settings.Thickness);
            Assert.Equal(5, Settings.Density);
            Assert.Equal(0x123456, Settings.Accent(false).ToArgb() & 0xFFFFFF);
            Assert.True(Settings.ModGpu);
            Assert.False(Settings.ModDisk);
            Assert.True(Settings.ShowUsed);
            Assert.Equal(3, Settings.BlockAccent("ram"));
            Assert.Equal(-1, Settings.BlockAccent("cpu"));
            Assert.Equal(0xABCDEF, Settings.BlockCustom("cpu").ToArgb() & 0xFFFFFF);
            // A block never given an accent reads −2, the default.
            Assert.Equal(-2, Settings.BlockAccent("disk"));
            Assert.True(Settings.OrderIndex("cpu") < Settings.OrderIndex("claude"));
            Assert.True(Settings.OrderIndex("claude") < Settings.OrderIndex("ram"));
            // A block missing from the saved order gets int.MaxValue and sorts last.
            Assert.Equal(int.MaxValue, Settings.OrderIndex("disk"));
            Sandbox.Defaults();
            Settings.Save();
        }

        [Fact]
        public void ReorderKeepsHiddenBlocksAndBadLinesKeepDefaults() {
            Settings.Reset();
            Settings.Reorder(new List<string> { "ram", "disk", "claude" });
            // disk is switched off now; the rest is dragged around it.
            Settings.Reorder(new List<string> { "claude", "ram" });
            Assert.True(Settings.OrderIndex("claude") < Settings.OrderIndex("ram"));
            Assert.True(Settings.OrderIndex("ram") < Settings.OrderIndex("disk"));
            Assert.NotEqual(int.MaxValue, Settings.OrderIndex("disk"));

            // A value that is not a number, a density of 99, a language of 9 and a line with no
            // '=' are each ignored, while style=1 is still applied.
            File.WriteAllText(Path.Combine(Log.Folder, "settings.ini"), "thickness=wide\r\ndensity=99\r\nstyle=1\r\nlanguage=9\r\nnonsense\r\n");
            Settings.Reset();
            Settings.Load();
            // Thickness 4 and density 6 are the defaults the bad lines left in place.
            Assert.Equal(4, Settings.Thickness);
            Assert.Equal(6, Settings.Density);
            // At the default density, 10 gives 1 segment; at density 1 it gives 5.
            Assert.Equal(1, Settings.Segments(10));
            Assert.Equal(1, Settings.Style);
            Assert.Equal(-1, Settings.Language);
            Settings.Reset();
            Settings.Density = 1;
            Assert.Equal(5, Settings.Segments(10));
            Settings.Reset();
            Settings.Save();
        }
    }
}
