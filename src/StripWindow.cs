using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;

namespace IStateBar {

    // The strip: a borderless topmost window drawn straight from StripPainter.
    internal class StripWindow : Form {

        private const int WS_EX_TOPMOST = 0x00000008;
        private const int WS_EX_TOOLWINDOW = 0x00000080;
        private const int WS_EX_LAYERED = 0x00080000;
        private const int WS_EX_NOACTIVATE = 0x08000000;
        private const int SW_SHOWNOACTIVATE = 4;

        private readonly UsageStore store;
        private readonly ContextMenuStrip menu;
        /// <summary>
        /// This timer drives Watch every 500 ms.
        /// </summary>
        private readonly Timer watch = new Timer { Interval = 500 };
        private Rectangle bounds;
        private DateTime lastSample = DateTime.MinValue;
        private DateTime lastRender = DateTime.MinValue;

        public event EventHandler Clicked;

        public Rectangle StripBounds { get { return bounds; } }
        private bool light;
        private bool fullscreen;
        private bool hiddenEmpty;

        // A block's position gliding toward its current slot, keyed by block id.
        private readonly Dictionary<string, float> shownLeft = new Dictionary<string, float>();

        public StripWindow(UsageStore store, ContextMenuStrip menu) {
            this.store = store;
            this.menu = menu;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Text = "iStateBar";
            Size = new Size(1, 1);
            watch.Tick += delegate { Watch(); };
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams p = base.CreateParams;
                // WS_EX_LAYERED is needed for the per-pixel-alpha bitmap that RenderNow pushes.
                // WS_EX_TOOLWINDOW keeps the strip out of Alt+Tab.
                p.ExStyle |= WS_EX_NOACTIVATE | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TOPMOST;
                return p;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Paints once before the watch timer starts, so the first tick already has bounds to
            // compare against.
            RenderNow();
            watch.Start();
        }

        // A click on the strip must not take activation from the foreground app.
        protected override void WndProc(ref Message m) {
            if (m.Msg == Native.WM_MOUSEACTIVATE) { m.Result = (IntPtr)Native.MA_NOACTIVATE; return; }
            base.WndProc(ref m);
        }

        // Floating mode: dragging the grip moves the strip; dragging a block reorders it.
        private bool pressed;       // mouse is down on the strip, drag not committed yet
        private bool dragStarted;   // committed: from here on the gesture is a drag
        private bool moving;        // the drag is dragging the strip rather than a block
        private string dragId;      // block id being dragged
        private float grabOffset;   // units: where inside the block it was grabbed
        private float dragLeft;     // units: the dragged block's own left edge
        private Point pressScreen, moveOrigin;

        // Block ids in final left-to-right order, the dragging one already in its slot.
        private List<string> dragOrder;

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            pressed = true; dragStarted = false;
            pressScreen = Cursor.Position;
            float s = Theme.Scale;
            // Only a floating strip has a grip, and a press inside the Lead area moves the whole
            // strip.
            moving = Settings.Floating && e.X < StripPainter.Lead * s;
            dragId = null;
            if (!moving) {
                var items = StripPainter.Items(store);
                var laid = StripPainter.Slots(items);
                for (int n = 0; n < items.Count; n++)
                    if (e.X >= laid[n].Key * s && e.X < (laid[n].Key + laid[n].Value) * s) {
                        dragId = StripPainter.IdOf(items[n]);
                        // grabOffset is in units, so the block keeps its grab point under the
                        // cursor at any scale.
                        grabOffset = e.X / s - laid[n].Key;
                        dragLeft = laid[n].Key;
                        break;
                    }
            }
            moveOrigin = bounds.Location;
            // Capture keeps move and up events coming when the cursor leaves the window mid-drag.
            Capture = true;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!pressed) {
                Rectangle r;
                string hovered = BlockAt(e.X, out r);
                // Hovered fires once per newly entered block. hoveredId is still tracked when no
                // handler is attached.
                if (hovered != null && hovered != hoveredId && Hovered != null) {
                    HoveredId = hovered; HoveredRect = r;
                    Hovered(this, EventArgs.Empty);
                }
                hoveredId = hovered;
                return;
            }
            Point now = Cursor.Position;
            if (!dragStarted) {
                Size slop = SystemInformation.DragSize;
                // Drag slop is measured in screen coordinates, because the window itself may move
                // during the gesture.
                if (Math.Abs(now.X - pressScreen.X) < slop.Width && Math.Abs(now.Y - pressScreen.Y) < slop.Height) return;
                if (!moving && dragId == null) return;   // pressed between blocks
                dragStarted = true;
                if (!moving) dragOrder = StripPainter.Items(store).Select(StripPainter.IdOf).ToList();
            }
            if (moving) {
                // The float position is the start location plus the cursor's screen delta. Place
                // clamps it on the next render.
                Settings.FloatX = moveOrigin.X + now.X - pressScreen.X;
                Settings.FloatY = moveOrigin.Y + now.Y - pressScreen.Y;
                RenderNow();
                return;
            }
            float s = Theme.Scale;
            // Ordered follows dragOrder, so an index in dragOrder matches an index in laid.
            var items = Ordered(StripPainter.Items(store));
            var laid = StripPainter.Slots(items);
            int from = dragOrder.IndexOf(dragId);
            if (from < 0) return;
            float width = laid[from].Value;
            // Keeps the dragged block between Lead and the right end of the last slot.
            dragLeft = Math.Max(StripPainter.Lead, Math.Min(laid[laid.Count - 1].Key + laid[laid.Count - 1].Value - width, e.X / s - grabOffset));
            // Slot under the dragged block's center, among the others.
            float center = dragLeft + width / 2f;
            int to = 0;
            // The target index counts the other blocks whose centres lie left of the dragged
            // block's centre. If that centre passes the midpoint of one neighbour, the index moves
            // by one.
            for (int n = 0; n < items.Count; n++) if (n != from && laid[n].Key + laid[n].Value / 2f < center) to++;
            if (to != from) { dragOrder.RemoveAt(from); dragOrder.Insert(to, dragId); }
            RenderNow();
        }

        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button == MouseButtons.Right) { menu.Show(Cursor.Position); return; }
            if (e.Button != MouseButtons.Left || !pressed) return;
            pressed = false; Capture = false;
            if (dragStarted) {
                if (!moving) {
                    Settings.Reorder(dragOrder);
                    // Seeds the glide from the drop point, so the released block slides into its
                    // slot instead of jumping.
                    if (dragId != null) shownLeft[dragId] = dragLeft;
                }
                dragStarted = false; dragId = null; dragOrder = null;
                // Both strip moves and reorders are saved.
                Settings.Save();
                RenderNow();
                return;
            }
            Rectangle r;
            ClickedId = BlockAt(e.X, out r);
            // A click outside any block reports the whole strip's rectangle.
            ClickedRect = ClickedId != null ? r : bounds;
            dragId = null;
            if (Clicked != null) Clicked(this, EventArgs.Empty);
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hoveredId = null; }

        // Which visible block (gap included) is under x, its id and its on-screen rect.
        private string BlockAt(int x, out Rectangle rect) {
            rect = Rectangle.Empty;
            float s = Theme.Scale;
            var items = Ordered(StripPainter.Items(store));
            var laid = StripPainter.Slots(items);
            for (int n = 0; n < items.Count; n++)
                if (x >= laid[n].Key * s && x < (laid[n].Key + laid[n].Value + StripPainter.Gap) * s) {
                    rect = new Rectangle(bounds.Left + StripPainter.R(laid[n].Key * s), bounds.Top,
                        StripPainter.R(laid[n].Value * s), bounds.Height);
                    return StripPainter.IdOf(items[n]);
                }
            return null;
        }

        public string ClickedId { get; private set; }
        public Rectangle ClickedRect { get; private set; }

        // The block the pointer rests on, and where it sits.
        public string HoveredId { get; private set; }
        public Rectangle HoveredRect { get; private set; }
        public event EventHandler Hovered;
        private string hoveredId;

        // Where each block is drawn. A block that changes slot glides there instead of
        // jumping. While any block is still travelling, Frames keeps calling RenderNow,
        // so the glide completes even with nothing else going on.
        private Dictionary<string, float> Glide(List<object> items, int width) {
            // A new strip width snaps every block to its slot instead of gliding.
            bool fresh = width != glideWidth;            // first paint, or a new strip width
            glideWidth = width;
            double now = Frames.Now;
            // dt is capped at 0.05 s so a stalled frame cannot leap. The first frame of a glide
            // assumes 1/60 s.
            double dt = gliding ? Math.Max(0, Math.Min(0.05, now - glideAt)) : 1.0 / 60;
            // Exponential easing with a 0.07 s time constant. At dt = 1/60 each frame covers about
            // 21% of the remaining distance.
            float eased = (float)(1 - Math.Exp(-dt / 0.07));
            glideAt = now;
            var slots = StripPainter.Slots(items);
            bool travelling = false;
            for (int n = 0; n < items.Count; n++) {
                string id = StripPainter.IdOf(items[n]);
                float target = slots[n].Key, at;
                if (fresh || !shownLeft.TryGetValue(id, out at)) at = target;
                else {
                    at += (target - at) * eased;
                    // Blocks within 0.3 units of their target snap to it so the glide ends.
                    if (Math.Abs(target - at) < 0.3f) at = target; else travelling = true;
                }
                shownLeft[id] = at;
            }
            gliding = travelling;
            // A single delegate instance is kept, so Start and Stop always refer to the same one.
            if (glideFrame == null) glideFrame = RenderNow;
            if (travelling) Frames.Start(glideFrame); else Frames.Stop(glideFrame);
            return shownLeft;
        }
        private int glideWidth;
        private double glideAt;
        private bool gliding;
        private Action glideFrame;

        // The dragged order as it currently stands, for hit-testing mid-drag.
        private List<object> Ordered(List<object> items) {
            if (!dragStarted || moving || dragOrder == null) return items;
            // Ids missing from dragOrder sort to the end.
            return items.OrderBy(i => { int n = dragOrder.IndexOf(StripPainter.IdOf(i)); return n >= 0 ? n : 999; }).ToList();
        }

        // A detached strip without a valid spot of its own starts just above where it sat.
        public void Detach() {
            // int.MinValue marks a float position that was never set.
            if (Settings.FloatX == int.MinValue ||
                !SystemInformation.VirtualScreen.Contains(new Point(Settings.FloatX, Settings.FloatY))) {
                float s = Theme.Scale;
                Settings.FloatX = bounds.Left;
                Settings.FloatY = bounds.Top - StripPainter.R(64f * s);
            }
            RenderNow();
        }

        private void Watch() {
            float s = Theme.Scale;
            TaskbarInfo tb = TaskbarInfo.Locate(s);
            // Floating strips can sit off the taskbar, so judge fullscreen on where they are.
            Rectangle screen = Screen.FromRectangle(Settings.Floating && !bounds.IsEmpty ? bounds : tb.Bar).Bounds;
            bool full = Native.ForegroundIsFullscreen(screen);
            if (full != fullscreen) {
                fullscreen = full;
                // Entering or leaving fullscreen only hides or shows the strip for this tick.
                // Showing also repaints.
                if (full) Native.ShowWindow(Handle, Native.SW_HIDE);
                else { Native.ShowWindow(Handle, SW_SHOWNOACTIVATE); RenderNow(); }
                return;
            }
            if (fullscreen) return;

            // CPU/GPU/memory counters, sampled about once a second.
            bool sampled = false;
            // With the 500 ms timer, the 950 ms gate samples on every other tick.
            if ((DateTime.Now - lastSample).TotalMilliseconds >= 950) {
                lastSample = DateTime.Now;
                if (SystemMonitor.Enabled().Count > 0) { SystemMonitor.Sample(); sampled = true;
                    if (Sampled != null) Sampled(this, EventArgs.Empty); }
            }

            // Move, theme or clock change means a repaint; otherwise just hold our spot.
            if (sampled || Place(tb, s) != bounds || Theme.TaskbarLight() != light || (DateTime.Now - lastRender).TotalSeconds >= 20)
                RenderNow();
            else
                Native.KeepOnTop(Handle);
        }

        public event EventHandler Sampled;

        private Rectangle Place(TaskbarInfo tb, float s) {
            var items = StripPainter.Items(store);
            // Only a strip docked on a horizontal taskbar takes the taskbar's height. Every other
            // strip is 44 units tall.
            int height = tb.Horizontal && !Settings.Floating ? tb.Bar.Height : StripPainter.R(44f * s);
            Size sz = StripPainter.Measure(items, s, height);
            int x, y;
            if (Settings.Floating) {
                Rectangle vs = SystemInformation.VirtualScreen;
                x = Settings.FloatX == int.MinValue ? vs.Right - sz.Width - 40 : Settings.FloatX;
                y = Settings.FloatY == int.MinValue ? vs.Bottom - 200 : Settings.FloatY;
                // Keeps at least 40 units of the strip on the virtual screen horizontally, and all
                // of its height vertically.
                x = Math.Max(vs.Left - sz.Width + StripPainter.R(40f * s), Math.Min(vs.Right - StripPainter.R(40f * s), x));
                y = Math.Max(vs.Top, Math.Min(vs.Bottom - height, y));
            } else if (tb.Horizontal) {
                x = tb.RightLimit - sz.Width - StripPainter.R(6f * s);
                y = tb.Bar.Top;
            } else {
                Rectangle work = Screen.FromRectangle(tb.Bar).WorkingArea;
                // A taskbar left of the working area puts the strip on the left edge. Otherwise it
                // goes on the right.
                x = tb.Bar.Left < work.Left ? work.Left + StripPainter.R(4f * s) : work.Right - sz.Width - StripPainter.R(4f * s);
                y = work.Bottom - height - StripPainter.R(4f * s);
            }
            return new Rectangle(new Point(x, y), sz);
        }

        // Paint straight onto a 32bpp bitmap and hand it to the layered window, which gives
        // per-pixel alpha.
        public void RenderNow() {
            if (!IsHandleCreated || fullscreen) return;
            float s = Theme.Scale;
            TaskbarInfo tb = TaskbarInfo.Locate(s);
            light = Theme.TaskbarLight();
            Palette pal = Palette.Create(light);
            Rectangle want = Place(tb, s);
            var items = Ordered(StripPainter.Items(store));
            if (items.Count == 0 || want.Width <= 0) {
                // Nothing to show: vanish rather than render an empty ghost.
                Native.ShowWindow(Handle, Native.SW_HIDE);
                // bounds is still updated while hidden, so Watch's Place comparison does not
                // repaint on every tick.
                bounds = want; hiddenEmpty = true; lastRender = DateTime.Now;
                return;
            }
            if (hiddenEmpty) { hiddenEmpty = false; Native.ShowWindow(Handle, SW_SHOWNOACTIVATE); }

            using (Bitmap bmp = new Bitmap(want.Width, want.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.Clear(Color.FromArgb(1, 0, 0, 0));   // alpha 1, so empty pixels still take the mouse
                    bool dragging = dragStarted && !moving;
                    // Glide is called inside the paint, so glide positions advance exactly once
                    // per render.
                    StripPainter.Paint(g, want.Size, items, pal, s, dragging ? dragId : null, dragLeft, Glide(items, want.Width));
                }
                Native.PushLayered(this, bmp, want.Location, 255);
            }
            bounds = want;
            lastRender = DateTime.Now;
            // Topmost is reasserted after every push.
            Native.KeepOnTop(Handle);
        }
    }
}
