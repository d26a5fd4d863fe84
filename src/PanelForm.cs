using System;
using System.Drawing;
using System.Windows.Forms;

namespace IStateBar {

    // The flyout: PanelPainter's page pushed as a layered window beside the strip. It answers
    // every hit the painter lays out and closes when it loses activation, like the shell's own
    // flyouts.
    internal class PanelForm : Form {

        private const int WS_EX_TOPMOST = 0x00000008;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_LAYERED = 0x00080000;
        // Expand and collapse take this long; the fade is done at 60% of it.
        private const double PageSeconds = 0.28;
        private const double MenuSeconds = 0.16;

        private readonly AppHost host;
        private readonly PanelPainter painter;
        private Rectangle anchor;
        private int[] frame;            // the last pushed pixels, reused by the next frame
        private string sliding;         // the slider being dragged, if any
        private bool picking;           // a colour dialog has the focus; that is no reason to close

        private PanelFrame.Surface fromPage, toPage;
        private Palette pagePalette;    // the look the two pages were painted in
        private double pageStart, menuStart;
        private readonly Action pageFrame, menuFrame;

        public DateTime HiddenAt { get; private set; }

        // The block the page was opened for; null for the full page.
        public string ShownFocus { get { return painter.Focus; } }

        public bool ShowingOneBlock { get { return painter.Focus != null && !painter.ShowAppearance; } }

        public PanelForm(AppHost host, UsageStore store) {
            this.host = host;
            // The outline is PanelFrame's, so it looks the same at rest and while animating.
            painter = new PanelPainter { Store = store, Framed = false };
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "iStateBar";
            Size = new Size(1, 1);
            HiddenAt = DateTime.MinValue;
            pageFrame = PageFrame;
            menuFrame = MenuFrame;
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams p = base.CreateParams;
                p.ExStyle |= WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                return p;
            }
        }

        // Opens the page for focus (a block id, or null for everything) next to anchor.
        public void ShowNear(Rectangle anchor, string focus) {
            StopMotion();
            this.anchor = anchor;
            painter.Focus = focus;
            painter.Origin = focus;
            painter.ShowAppearance = false;
            painter.Menu = null;
            painter.EditingColor = null;
            painter.Hover = null;
            painter.AutoStart = host.AutoStart;
            // Shown before the first push: a layered window shows nothing until it has pixels.
            if (!Visible) Show();
            Render();
            Activate();
        }

        public void Reanchor(Rectangle anchor) {
            this.anchor = anchor;
            if (Visible && !Moving) Render();
        }

        // New provider data always repaints; a gauge sample only when the page shows gauges.
        public void Reflow(bool dataChanged) {
            if (!Visible || Moving) return;
            if (!dataChanged && (painter.ShowAppearance || !SystemMonitor.Enabled().Exists(m => painter.Focus == null || m.Id == painter.Focus)))
                return;
            Render();
        }

        protected override void OnDeactivate(EventArgs e) {
            base.OnDeactivate(e);
            if (!picking) Hide();
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            if (Visible) return;
            HiddenAt = DateTime.Now;
            StopMotion();
            sliding = null;
        }

        // Expand or collapse is under way; the frames own the window until it ends.
        private bool Moving { get { return fromPage != null; } }

        private void StopMotion() {
            Frames.Stop(pageFrame);
            Frames.Stop(menuFrame);
            fromPage = toPage = null;
            painter.MenuReveal = 1;
        }

        // Paints the page as it stands; the painter's hits then describe this page.
        private PanelFrame.Surface PaintPage(Palette pal, float s) {
            int height;
            using (Bitmap probe = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(probe)) height = painter.Compose(g, pal, s, false);
            using (Bitmap bmp = new Bitmap((int)Math.Round(PanelPainter.Width * s), height, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(bmp)) painter.Compose(g, pal, s, true);
                return PanelFrame.Surface.Of(bmp);
            }
        }

        private void Render() {
            if (!IsHandleCreated) return;
            float s = Theme.Scale;
            Palette pal = Palette.Create(Theme.TaskbarLight());
            PanelFrame.Surface page = PaintPage(pal, s);
            int w, h;
            frame = PanelFrame.Compose(page, page, new Size(page.Width, page.Height), 1, true, pal, s, frame, out w, out h);
            Push(w, h);
        }

        private void Push(int w, int h) {
            using (Bitmap bmp = PanelFrame.ToBitmap(frame, w, h))
                Native.PushLayered(this, bmp, Place(new Size(w, h)), 255);
            Native.KeepOnTop(Handle);
        }

        // Above the anchor, centred on it, inside the working area; below it when there is no
        // room above (a taskbar at the top of the screen).
        private Point Place(Size size) {
            Rectangle work = Screen.FromRectangle(anchor).WorkingArea;
            int gap = (int)Math.Round(8 * Theme.Scale);
            int x = anchor.Left + anchor.Width / 2 - size.Width / 2;
            int y = anchor.Top - gap - size.Height;
            if (y < work.Top) y = anchor.Bottom + gap;
            x = Math.Max(work.Left, Math.Min(work.Right - size.Width, x));
            y = Math.Max(work.Top, Math.Min(work.Bottom - size.Height, y));
            return new Point(x, y);
        }

        // Between the block page and the full page: both are painted once, then the frames
        // blend them while the height eases over.
        private void Animate(string focus) {
            // The palette is kept for the frames, which would otherwise read the theme from the
            // registry sixty times a second.
            pagePalette = Palette.Create(Theme.TaskbarLight());
            painter.Hover = null;
            painter.Menu = null;
            fromPage = PaintPage(pagePalette, Theme.Scale);
            painter.Focus = focus;
            toPage = PaintPage(pagePalette, Theme.Scale);
            pageStart = Frames.Now;
            Frames.Start(pageFrame);
        }

        private void PageFrame() {
            if (fromPage == null) { Frames.Stop(pageFrame); return; }
            double u = Math.Min(1, (Frames.Now - pageStart) / PageSeconds);
            double eased = 1 - Math.Pow(1 - u, 5);
            int height = (int)Math.Round(fromPage.Height + (toPage.Height - fromPage.Height) * eased);
            int w, h;
            frame = PanelFrame.Compose(toPage, fromPage, new Size(toPage.Width, height), Math.Min(1d, u / 0.6), true,
                pagePalette, Theme.Scale, frame, out w, out h);
            Push(w, h);
            if (u < 1) return;
            Frames.Stop(pageFrame);
            fromPage = toPage = null;
            Render();
        }

        private void OpenMenu(string menu) {
            if (painter.Menu == menu) { painter.Menu = null; Render(); return; }
            painter.Menu = menu;
            painter.MenuReveal = 0;
            menuStart = Frames.Now;
            Frames.Start(menuFrame);
            Render();
        }

        private void MenuFrame() {
            double u = Math.Min(1, (Frames.Now - menuStart) / MenuSeconds);
            painter.MenuReveal = 1 - Math.Pow(1 - u, 3);
            if (u >= 1) Frames.Stop(menuFrame);
            Render();
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (sliding != null) { Slide(e.X); return; }
            string hit = painter.HitAt(e.Location);
            if (hit == painter.Hover) return;
            painter.Hover = hit;
            if (!Moving) Render();
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (painter.Hover == null || sliding != null) return;
            painter.Hover = null;
            if (!Moving) Render();
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || Moving) return;
            string hit = painter.HitAt(e.Location);
            if (hit == null || !hit.StartsWith("slider:")) return;
            sliding = hit.Substring(7);
            Capture = true;
            Slide(e.X);
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            if (sliding != null) {
                sliding = null;
                Capture = false;
                Settings.Save();
                return;
            }
            if (Moving) return;
            string hit = painter.HitAt(e.Location);
            if (hit != null) Act(hit);
        }

        // A slider follows the pointer step by step; the strip redraws with every step.
        private void Slide(int x) {
            PanelPainter.SliderInfo info;
            if (!painter.SliderTracks.TryGetValue(sliding, out info)) return;
            int step = (int)Math.Round((x - info.Track.Left) / (double)Math.Max(1, info.Track.Width) * info.Steps);
            step = Math.Max(0, Math.Min(info.Steps, step));
            if (sliding == "thick") {
                if (Settings.Thickness == 2 + step) return;
                Settings.Thickness = 2 + step;
            } else {
                if (Settings.Density == 1 + step) return;
                Settings.Density = 1 + step;
            }
            host.AppearanceChanged();
            Render();
        }

        // One hit id, as PanelPainter names it: "kind" or "kind:argument".
        internal void Act(string id) {
            int colon = id.IndexOf(':');
            string kind = colon < 0 ? id : id.Substring(0, colon);
            string arg = colon < 0 ? "" : id.Substring(colon + 1);
            switch (kind) {
                case "exit": host.Exit(); return;
                case "settings":
                    painter.ShowAppearance = !painter.ShowAppearance;
                    painter.Menu = null;
                    painter.EditingColor = null;
                    break;
                case "expand": Animate(null); return;
                case "collapse": Animate(painter.Origin); return;
                case "dot": painter.EditingColor = painter.EditingColor == arg ? null : arg; break;
                case "accent":
                    if (arg == "custom") {
                        Color? c = PickColor(Settings.CustomColor);
                        if (c == null) return;
                        Settings.CustomColor = c.Value;
                        Settings.AccentIndex = -1;
                    } else Settings.AccentIndex = int.Parse(arg);
                    Changed();
                    break;
                case "menu": OpenMenu(arg); return;
                case "pick": Pick(arg); break;
                case "menuclose": painter.Menu = null; break;
                case "autostart":
                    host.AutoStart = !host.AutoStart;
                    painter.AutoStart = host.AutoStart;
                    break;
                case "mod": Module(arg); Changed(); break;
                case "style": Settings.Style = int.Parse(arg); Changed(); break;
                // SetFloating saves, redraws the strip and moves this panel after it.
                case "place": host.SetFloating(arg == "float"); break;
                case "compact": Settings.Compact = !Settings.Compact; Changed(); break;
                case "reset": Settings.Reset(); host.SetFloating(false); break;
                case "show": Settings.ShowUsed = arg == "used"; Changed(); break;
                case "onlyrunning": Settings.OnlyRunning = !Settings.OnlyRunning; Changed(); break;
                default:
                    if (!kind.StartsWith("blk.") || !BlockColor(kind.Substring(4), arg)) return;
                    Changed();
                    break;
            }
            Render();
        }

        private void Changed() {
            Settings.Save();
            host.AppearanceChanged();
        }

        // "lang:2", "font:Segoe UI", "num:" (empty is automatic).
        private void Pick(string arg) {
            int colon = arg.IndexOf(':');
            string menu = arg.Substring(0, colon), value = arg.Substring(colon + 1);
            if (menu == "lang") Settings.Language = int.Parse(value);
            else if (menu == "font") Settings.FontUi = value;
            else Settings.FontNum = value;
            painter.Menu = null;
            Changed();
        }

        private void Module(string name) {
            switch (name) {
                case "ai": Settings.ModAI = !Settings.ModAI; break;
                case "ram": Settings.ModRam = !Settings.ModRam; break;
                case "vram": Settings.ModVram = !Settings.ModVram; break;
                case "cpu": Settings.ModCpu = !Settings.ModCpu; break;
                case "gpu": Settings.ModGpu = !Settings.ModGpu; break;
                case "temp": Settings.ModTemp = !Settings.ModTemp; break;
                case "fan": Settings.ModFan = !Settings.ModFan; break;
                case "disk": Settings.ModDisk = !Settings.ModDisk; break;
            }
        }

        // Returns false when a custom colour was asked for and the dialog was cancelled.
        private bool BlockColor(string block, string which) {
            if (which == "default") Settings.SetBlockAccent(block, -2);
            else if (which == "custom") {
                Color? c = PickColor(Settings.BlockCustom(block));
                if (c == null) return false;
                Settings.SetBlockAccent(block, -1, c.Value);
            } else Settings.SetBlockAccent(block, int.Parse(which));
            return true;
        }

        private Color? PickColor(Color start) {
            picking = true;
            try {
                using (ColorDialog dialog = new ColorDialog { Color = start, FullOpen = true })
                    return dialog.ShowDialog(this) == DialogResult.OK ? dialog.Color : (Color?)null;
            } finally {
                picking = false;
                Activate();
            }
        }
    }
}
