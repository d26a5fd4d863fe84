/*
 * Drives the real strip, tray and flyout windows. Subclasses of StripWindow and PanelForm call the
 * protected mouse handlers, and the strip helpers also move Cursor.Position, since the strip works
 * with real cursor positions. Reflection reaches private fields: the panel painter's hit list,
 * which says where each control was last drawn, the strip's watch timer, and AppHost's strip and
 * tray. Every test starts and ends on default settings, and they are saved so values stored by one
 * test do not reach the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace IStateBar.Tests {
    [Collection("app")]
    public class WindowTests : IClassFixture<UsageServer>, IDisposable {
        readonly UsageServer server;

        /// <summary>
        /// Asks the window system itself whether a handle is shown, instead of trusting the form's
        /// own Visible flag.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool IsWindowVisible(IntPtr hWnd);

        // The strip with its mouse handlers in reach, fed with real cursor positions.
        class Strip : StripWindow {
            public Strip(UsageStore store) : base(store, new ContextMenuStrip()) { }

            public void Press(int x) {
                // The press lands 10 px below the strip's top; the cursor is put at the same
                // screen point, so client and screen positions agree.
                Cursor.Position = new Point(StripBounds.Left + x, StripBounds.Top + 10);
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, 10, 0));
            }

            public void Drag(int dx, int dy) {
                Point at = Cursor.Position;
                Cursor.Position = new Point(at.X + dx, at.Y + dy);
                // The client x is worked out again from the new cursor position and the strip's
                // left edge, while y stays at 10.
                OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, at.X + dx - StripBounds.Left, 10, 0));
            }

            public void Release() {
                Point at = Cursor.Position;
                // The release happens wherever the last Drag left the cursor.
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, at.X - StripBounds.Left, 10, 0));
            }
        }

        // The flyout, with the loss of activation that a window manager would report, pressed
        // where its painter last put each control.
        class Panel : PanelForm {
            public Panel(AppHost host) : base(host, host.Store) { }

            public void LoseActivation() { OnDeactivate(EventArgs.Empty); }

            // A press at the centre of the control the panel drew with this id, released dx further.
            public void Press(string id, int dx = 0) {
                // Hits holds the bounds from the last paint, so a control has to have been drawn
                // before it can be pressed.
                PanelPainter painter = (PanelPainter)typeof(PanelForm).GetField("painter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);
                Hit hit = painter.Hits.Find(h => h.Id == id);
                Assert.True(hit != null, id + " is not on the panel");
                Rectangle r = hit.Bounds;
                // For example, bounds at (20, 100) sized 40 × 16 give a press at (40, 108).
                int x = r.Left + r.Width / 2, y = r.Top + r.Height / 2;
                OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                // A non-zero dx adds a move before the release, which sliders need in order to see
                // a drag.
                if (dx != 0) OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, x + dx, y, 0));
                OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, x + dx, y, 0));
            }
        }

        public WindowTests(UsageServer server) {
            this.server = server;
            Sandbox.Defaults();
        }

        public void Dispose() {
            Sandbox.Defaults();
            Settings.Save();
        }

        // A closed strip's 500 ms timer keeps firing into the next test's message loop; the
        // program itself ends its loop right after closing it.
        static void Stop(StripWindow strip) {
            ((Timer)typeof(StripWindow).GetField("watch", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(strip)).Stop();
        }

        static void Exit(AppHost host) {
            // AppHost keeps its strip in a private field; its timer has to be stopped before Exit.
            Stop((StripWindow)typeof(AppHost).GetField("strip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host));
            host.Exit();
        }

        static float X(string id) {
            List<object> items = StripPainter.Items(new UsageStore());
            // The slot's Key is the block's unscaled start; for example, a Key of 120 at
            // Theme.Scale 1.5 gives 180 + 10 = 190 px, which lands inside the block.
            return StripPainter.Slots(items)[items.FindIndex(i => StripPainter.IdOf(i) == id)].Key * Theme.Scale + 10;
        }

        [Fact]
        public void StripClicksReordersAndFloats() {
            using (Strip strip = new Strip(new UsageStore())) {
                strip.Show();
                // StripBounds stays empty until the strip has been laid out once.
                Assert.True(Sandbox.Pump(() => !strip.StripBounds.IsEmpty, 5));
                // Docked at the end of the taskbar along the bottom of the screen.
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                // The strip's top sits 48 px above the bottom of the primary screen.
                Assert.Equal(screen.Bottom - 48, strip.StripBounds.Top);
                Assert.True(strip.StripBounds.Right <= screen.Right);
                Assert.True(IsWindowVisible(strip.Handle));

                string clicked = null;
                strip.Clicked += delegate { clicked = strip.ClickedId; };
                strip.Press((int)X("ram"));
                strip.Release();
                Assert.Equal("ram", clicked);
                // The clicked rectangle starts at the block's slot, so the 10 px that X added is
                // taken off again.
                Assert.Equal(strip.StripBounds.Left + (int)X("ram") - 10, strip.ClickedRect.Left);

                // Claude dragged past Codex takes its place; a drag is no click.
                clicked = null;
                strip.Press((int)X("claude"));
                // The cursor moves right in two steps, 8 px and then 150 px, 158 px in all, enough
                // to carry Claude past Codex.
                strip.Drag(8, 0);
                strip.Drag(150, 0);
                strip.Release();
                Assert.Null(clicked);
                Assert.True(Settings.OrderIndex("codex") < Settings.OrderIndex("claude"));
                // The new order has been written to settings.ini by the time of the release, with
                // no Save call needed.
                Assert.Contains("order=codex,claude", File.ReadAllText(Path.Combine(Log.Folder, "settings.ini")));

                // Floating: the grip moves the whole strip, and the spot is kept.
                Settings.Floating = true;
                strip.Detach();
                Point was = strip.StripBounds.Location;
                strip.Press(5);
                strip.Drag(-20, -20);
                strip.Drag(-200, -80);
                strip.Release();
                // The two moves add up to −220 horizontally and −100 vertically.
                Assert.Equal(was.X - 220, Settings.FloatX);
                Assert.Equal(was.Y - 100, Settings.FloatY);
                Assert.Equal(new Point(was.X - 220, was.Y - 100), strip.StripBounds.Location);
                Assert.Contains("float.x=" + (was.X - 220), File.ReadAllText(Path.Combine(Log.Folder, "settings.ini")));

                // Nothing left to show: the strip goes away rather than showing an empty pill.
                Settings.ModAI = Settings.ModRam = Settings.ModCpu = Settings.ModDisk = Settings.ModVram = false;
                // With every module off there is nothing to draw, so the window must not be
                // visible.
                strip.RenderNow();
                Assert.False(IsWindowVisible(strip.Handle));
                Settings.ModRam = true;
                strip.RenderNow();
                Assert.True(IsWindowVisible(strip.Handle));
                // Stopped before the using block disposes the strip, so its timer does not fire
                // into the next test.
                Stop(strip);
            }
        }

        [Fact]
        public void TrayTogglesThePanelAndListsTheProviders() {
            // Claude has a token the server knows; Codex has only an API key, which the tray
            // reports as "Sign-in needed".
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR"), ".credentials.json"),
                "{\"claudeAiOauth\":{\"accessToken\":\"c-ok\"}}");
            File.WriteAllText(Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME"), "auth.json"), "{\"OPENAI_API_KEY\":\"sk-1\"}");
            // 30 used against a five-hour limit of 100 leaves 70%, and against 1000 for seven days
            // it leaves 97%; the tray shows the left share.
            server.Write("{\"claude\":[{\"token\":\"c-ok\",\"limits\":{\"five_hour\":100,\"seven_day\":1000},\"use\":[{\"at\":\""
                + UsageServer.At(TimeSpan.FromHours(1)) + "\",\"amount\":30}]}]}");
            Settings.Language = 2;
            AppHost host = new AppHost();
            try {
                host.TogglePanel();
                PanelForm panel = null;
                // TogglePanel creates the flyout inside AppHost, so it is found among the open
                // forms.
                foreach (Form f in Application.OpenForms) if (f is PanelForm) panel = (PanelForm)f;
                Assert.True(panel.Visible);
                // Opened from the tray, the flyout shows the full page with no block in focus.
                Assert.Null(panel.ShownFocus);
                Assert.False(panel.ShowingOneBlock);
                host.TogglePanel();
                Assert.False(panel.Visible);

                NotifyIcon tray = (NotifyIcon)typeof(AppHost).GetField("tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(host);
                // The tray text includes 5H only after the first Claude refresh, so the test polls
                // for it.
                Assert.True(Sandbox.Pump(() => tray.Text.Contains("5H"), 30));
                Assert.Equal("iStateBar\nClaude Code  5H 70%  7D 97%\nCodex  Sign-in needed", tray.Text);
            } finally {
                // Exit and the credential clean-up run even when an assertion fails.
                Exit(host);
                File.Delete(Path.Combine(Environment.GetEnvironmentVariable("CLAUDE_CONFIG_DIR"), ".credentials.json"));
                File.Delete(Path.Combine(Environment.GetEnvironmentVariable("CODEX_HOME"), "auth.json"));
            }
        }

        [Fact]
        public void PanelPagesAndSettingsApplyAndPersist() {
            AppHost host = new AppHost();
            using (Panel panel = new Panel(host)) {
                try {
                    // Opening next to the strip with "ram" shows that block's page on its own.
                    panel.ShowNear(new Rectangle(1000, 950, 120, 48), "ram");
                    Assert.True(panel.ShowingOneBlock);
                    Assert.Equal("ram", panel.ShownFocus);
                    Assert.True(Sandbox.Pump(() => panel.Height > 2, 5));
                    int blockHeight = panel.Height;

                    // The full page, and back; the height follows once the frames have run.
                    panel.Press("expand");
                    Assert.Null(panel.ShownFocus);
                    // A predicate that is never true makes Pump simply wait 0.6 s, so the height
                    // animation can finish.
                    Sandbox.Pump(() => false, 0.6);
                    Assert.True(panel.Height > blockHeight);
                    panel.Press("collapse");
                    Assert.Equal("ram", panel.ShownFocus);
                    Sandbox.Pump(() => false, 0.6);
                    Assert.Equal(blockHeight, panel.Height);
                    panel.Press("dot:ram");
                    // Picks accent 4 for ram, which is read back after the reload below.
                    panel.Press("blk.ram:4");

                    panel.Press("settings");
                    Assert.False(panel.ShowingOneBlock);
                    foreach (string id in new[] { "mod:vram", "mod:disk", "style:1", "compact", "show:used", "onlyrunning", "accent:3" })
                        panel.Press(id);
                    // Dragging the thickness slider 400 px to the right must leave Thickness at 8.
                    panel.Press("slider:thick", 400);
                    panel.Press("menu:lang");
                    panel.Press("pick:lang:3");
                    bool auto = host.AutoStart;
                    // Pressed twice so the machine's autostart setting ends where it began.
                    panel.Press("autostart");
                    Assert.NotEqual(auto, host.AutoStart);
                    panel.Press("autostart");
                    Assert.Equal(auto, host.AutoStart);
                    panel.Press("place:float");
                    Assert.True(Settings.Floating);

                    // What a restart reads back.
                    Sandbox.Defaults();
                    // Defaults followed by Load reads only what the presses wrote to the file,
                    // which proves each one was saved.
                    Settings.Load();
                    Assert.True(Settings.ModVram);
                    Assert.False(Settings.ModDisk);
                    Assert.True(Settings.Fluent);
                    Assert.True(Settings.Compact);
                    Assert.True(Settings.ShowUsed);
                    Assert.True(Settings.OnlyRunning);
                    Assert.Equal(3, Settings.AccentIndex);
                    Assert.Equal(8, Settings.Thickness);
                    Assert.Equal(4, Settings.BlockAccent("ram"));
                    Assert.Equal(3, Settings.Language);
                    Assert.True(Settings.Floating);

                    // Back on the block page, its colour returns to the default.
                    panel.Press("settings");
                    panel.Press("dot:ram");
                    panel.Press("blk.ram:default");
                    Assert.Equal(-2, Settings.BlockAccent("ram"));
                    panel.Press("settings");
                    // reset turns the switches off and sets the accent back to 0.
                    panel.Press("reset");
                    Assert.False(Settings.Fluent || Settings.Compact || Settings.ShowUsed || Settings.OnlyRunning || Settings.Floating);
                    Assert.Equal(0, Settings.AccentIndex);

                    // A click anywhere else takes the activation away and closes the flyout.
                    Assert.True(panel.Visible);
                    panel.LoseActivation();
                    Assert.False(panel.Visible);
                    // HiddenAt is stamped when the flyout hides, here within the last five
                    // seconds.
                    Assert.True((DateTime.Now - panel.HiddenAt).TotalSeconds < 5);
                } finally {
                    Exit(host);
                }
            }
        }
    }
}
