/*
 * Lays out and draws the strip's blocks, one for each shown provider snapshot and one for each
 * enabled system metric. Items builds the ordered list. WidthOf sizes each block in unscaled
 * units, and Slots turns those widths plus gaps into left edges that start after Lead. Measure and
 * Paint both rely on the same widths, so the window size and the drawing always agree. Unscaled
 * values are multiplied by the scale s and rounded through R only at draw time. Each item goes to
 * one of three layouts: dual meter, single metric, or provider with two limit rows.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Generic;
using System.Linq;

namespace IStateBar {

    internal static class StripPainter {

        public const float BlockHeight = 38f;
        public const float GripWidth = 12f;

        /// <summary>
        /// Read from Settings on every access, so a Compact toggle changes gaps, paddings and
        /// widths on the very next layout.
        /// </summary>
        private static bool Compact { get { return Settings.Compact; } }
        public static float Gap { get { return Compact ? 3f : 6f; } }
        private static float PadL { get { return Compact ? 7f : 10f; } }
        private static float PadR { get { return Compact ? 6f : 8f; } }

        // Floating mode leads with the drag grip.
        public static float Lead { get { return Settings.Floating ? 15f : 0f; } }

        public static List<object> Items(UsageStore store) {
            List<object> all = new List<object>();
            foreach (ProviderSnapshot p in store.Shown) all.Add(p);
            foreach (Metric m in SystemMonitor.Enabled()) all.Add(m);
            // LINQ OrderBy is stable, so items with the same order index keep their build order:
            // providers first, then metrics.
            return all.OrderBy(i => Settings.OrderIndex(IdOf(i))).ToList();
        }

        public static string IdOf(object item) {
            Metric m = item as Metric;
            // Any item that is not a Metric is cast to ProviderSnapshot, so an item of another
            // type throws InvalidCastException here.
            return m != null ? m.Id : ((ProviderSnapshot)item).Id;
        }

        // Width proportions per block, out of BlockHeight.
        private static float WidthOf(object item) {
            Metric m = item as Metric;
            if (m != null) {
                // Dual-meter metrics and providers share the widest size, since both stack a
                // header over two rows. A metric with a unit gets extra room for the unit text.
                if (m.HasSub) return Compact ? 112f : 138f;
                if (m.Unit.Length > 0) return Compact ? 90f : 112f;
                return Compact ? 78f : 96f;
            }
            return Compact ? 112f : 138f;
        }

        public static Size Measure(IList<object> items, float s, int height) {
            float w = 0f;
            foreach (object i in items) w += WidthOf(i) + Gap;
            // Adds width plus gap for each item, then takes one trailing gap back off. For
            // example, two non-compact providers, not floating, at s = 1.5 give (288 - 6) × 1.5 =
            // 423. An empty, non-floating list would come out negative and is clamped to 0.
            return new Size(Math.Max(0, R((Lead + w - Gap) * s)), height);
        }

        // {left, width} per block, unscaled: shared by the painter and the reorder math.
        public static List<KeyValuePair<float, float>> Slots(IList<object> items) {
            List<KeyValuePair<float, float>> slots = new List<KeyValuePair<float, float>>();
            float x = Lead;
            // Each left edge follows the previous one plus its width and Gap. For example,
            // floating and compact with unitless metrics gives 15, then 15 + 78 + 3 = 96.
            foreach (object i in items) { slots.Add(new KeyValuePair<float, float>(x, WidthOf(i))); x += WidthOf(i) + Gap; }
            return slots;
        }

        // dragId/dragLeft give a block being dragged its cursor-following position; shownLeft
        // gives every other block's (possibly gliding) position.
        public static void Paint(Graphics g, Size size, IList<object> items, Palette pal, float s, string dragId = null, float dragLeft = 0f, IDictionary<string, float> shownLeft = null) {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            // Centres the fixed-height block vertically inside whatever height the window was
            // given.
            int top = (size.Height - R(BlockHeight * s)) / 2;
            if (Settings.Floating) Grip(g, new Rectangle(0, top, R(GripWidth * s), R(BlockHeight * s)), pal, s);

            List<KeyValuePair<float, float>> laid = Slots(items);
            object dragItem = null;
            for (int n = 0; n < items.Count; n++) {
                string idn = IdOf(items[n]);
                // The dragged block leaves only a dashed outline in its slot. It is drawn for real
                // after the loop.
                if (dragId != null && idn == dragId) {
                    Rectangle r = new Rectangle(R(laid[n].Key * s), top, R(laid[n].Value * s), R(BlockHeight * s));
                    dragItem = items[n];
                    using (Pen dash = new Pen(pal.Faint, Math.Max(1, R(s))) { DashStyle = DashStyle.Dash })
                        g.DrawRectangle(dash, r.X, r.Y, r.Width - 1, r.Height - 1);
                    continue;
                }
                float left;
                // A block with no glide entry is drawn straight at its slot.
                if (shownLeft == null || !shownLeft.TryGetValue(idn, out left)) left = laid[n].Key;
                PaintItem(g, new Rectangle(R(left * s), top, R(laid[n].Value * s), R(BlockHeight * s)), items[n], pal, s);
            }
            // Drawn last so it sits on top of any neighbour it overlaps. It is placed at dragLeft
            // rather than at its slot.
            if (dragItem != null) {
                Rectangle r = new Rectangle(R(dragLeft * s), top, R(WidthOf(dragItem) * s), R(BlockHeight * s));
                PaintItem(g, r, dragItem, pal, s);
                Draw.Frame(g, pal.Accent, r);
            }
        }

        // A thin handle on the strip's leading edge.
        private static void Grip(Graphics g, Rectangle r, Palette pal, float s) {
            Draw.Fill(g, pal.Chip, r);
            // Ten dots in five rows of two, spaced 5 units apart vertically. Each dot is at least
            // 2 px so it stays visible at small scales.
            int d = Math.Max(2, R(2f * s));
            float cx = r.Left + r.Width / 2f;
            for (int row = -2; row <= 2; row++)
                for (int col = 0; col < 2; col++)
                    Draw.Fill(g, pal.Dim, new RectangleF(R(cx + (col == 0 ? -3.5f : 1.5f) * s),
                        R(r.Top + r.Height / 2f + row * 5 * s - 1f * s), d, d));
        }

        // Accent rail on the left edge. Fluent mode rounds the whole block and drops the rail.
        private static void Chrome(Graphics g, Rectangle r, Color accent, Palette pal, float s) {
            // Fluent mode returns early, so no accent rail is drawn.
            if (Settings.Fluent) { Draw.Round(g, pal.Chip, r, 5f * s); return; }
            Draw.Fill(g, pal.Chip, r);
            Draw.Fill(g, accent, new RectangleF(r.Left, r.Top, Math.Max(2, R(2f * s)), r.Height));
        }

        private static void PaintItem(Graphics g, Rectangle r, object item, Palette pal, float s) {
            Metric m = item as Metric;
            if (m != null && m.HasSub) DualBlock(g, r, m, pal, s);
            else if (m != null) MetricBlock(g, r, m, pal, s);
            else Block(g, r, (ProviderSnapshot)item, pal, s);
        }

        // VRAM: two stacked meters under one header.
        private static void DualBlock(Graphics g, Rectangle r, Metric m, Palette pal, float s) {
            Chrome(g, r, pal.AccentOf(m.Id), pal, s);
            float x0 = r.Left + PadL * s, x1 = r.Right - PadR * s;
            float cy = r.Top + r.Height / 2f;
            float row1 = cy - 12.5f * s, row2 = cy + 0.5f * s, row3 = cy + 13f * s;
            Draw.Spaced(g, m.Name, Fonts.Sans(11f * s, true), pal.Text, x0, row1, 1f * s);
            Color l1 = pal.Load(m);
            // Bad is tested before Warn. With Warn 70 and Bad 90, a value of 85 gets the Warn
            // colour and 95 gets Bad.
            Color vc1 = !m.Available ? pal.Faint : m.Percent >= m.Bad ? pal.Bad : m.Percent >= m.Warn ? pal.Warn : pal.Text;
            DualRow(g, m.RowLabel, m.Available ? m.Value : "--", m.Available ? m.Percent : 0, l1, vc1, x0, x1, row2, pal, s);
            // The sub row shows live data only when both the main and the sub reading are
            // available. Otherwise it shows "--" and an empty bar.
            bool live = m.Available && m.SubAvailable;
            DualRow(g, m.SubLabel, live ? m.SubValue : "--", live ? m.SubPercent : 0, pal.AccentOf(m.Id), live ? pal.Text : pal.Faint, x0, x1, row3, pal, s);
        }

        private static void DualRow(Graphics g, string label, string value, double percent, Color barColor, Color valueColor, float x0, float x1, float cy, Palette pal, float s) {
            // The label column is the larger of 25 units and Draw.Text's returned value plus 4
            // units. Short labels therefore start their bars at the same x.
            float lx = Math.Max(25f * s, Draw.Text(g, label, Fonts.Mono(11f * s, false), pal.Dim, x0, cy) + 4f * s);
            // Bar thickness is never below 1 px at any scale.
            float h = Math.Max(1f, (float)Math.Round(Settings.Thickness * s));
            // The bar stops 36 units short of the right edge, which leaves space for the
            // right-aligned value.
            float bw = x1 - 36f * s - (x0 + lx);
            RectangleF bar = new RectangleF(x0 + lx, cy - h / 2f, bw, h);
            Draw.Segments(g, bar, Settings.Segments(10), Math.Max(1f, (float)Math.Round(1.5f * s)),
                percent, barColor, pal.Track);
            Draw.Text(g, value, Fonts.Mono(11f * s, true), valueColor, x1, cy, 1);
        }

        // GPU/cores: the header/value/meter layout, no reset countdown.
        private static void MetricBlock(Graphics g, Rectangle r, Metric m, Palette pal, float s) {
            Chrome(g, r, pal.AccentOf(m.Id), pal, s);
            float x0 = r.Left + PadL * s, x1 = r.Right - PadR * s;
            float cy = r.Top + r.Height / 2f;
            float row1 = cy - 6.5f * s, row2 = cy + 7f * s;
            Draw.Spaced(g, m.Name, Fonts.Sans(11f * s, true), pal.Text, x0, row1, (Compact ? 0.5f : 1.0f) * s);
            Color vc = !m.Available ? pal.Faint : m.Percent >= m.Bad ? pal.Bad : m.Percent >= m.Warn ? pal.Warn : pal.Text;
            float right = x1;
            // The unit is drawn right-aligned first. Its returned extent plus a small gap moves
            // the value's right edge leftward, so the two don't overlap.
            if (m.Available && m.Unit.Length > 0)
                right -= Draw.Text(g, m.Unit, Fonts.Mono((Compact ? 9f : 10f) * s, false), pal.Dim, x1, row1 + 1.5f * s, 1)
                    + (Compact ? 1.5f : 2.5f) * s;
            Draw.Text(g, m.Available ? m.Value : "--", Fonts.Mono((Compact ? 13f : 14f) * s, true), vc, right, row1, 1);
            Color bc = pal.Load(m);
            float h = Math.Max(1f, (float)Math.Round(Settings.Thickness * s));
            RectangleF bar = new RectangleF(x0, row2 + 1f * s - h / 2f, x1 - x0, h);
            Draw.Segments(g, bar, Settings.Segments(10), Math.Max(1f, (float)Math.Round(1.5f * s)),
                m.Available ? m.Percent : 0, bc, pal.Track);
        }

        private static void Block(Graphics g, Rectangle r, ProviderSnapshot p, Palette pal, float s) {
            Chrome(g, r, pal.AccentOf(p.Id), pal, s);
            float x0 = r.Left + PadL * s, x1 = r.Right - PadR * s;
            float cy = r.Top + r.Height / 2f;
            float row1 = cy - 12.5f * s, row2 = cy + 0.5f * s, row3 = cy + 13f * s;

            Draw.Spaced(g, p.Name, Fonts.Sans(11f * s, true), pal.Text, x0, row1, 1f * s);
            LimitWindow head = p.Headline;
            string corner;
            Color cornerColor;
            // The reset countdown shows when the snapshot is Ok, or Stale but still holding a
            // headline. Any other state shows the short status in its state colour.
            if (p.State == ProviderState.Ok || (p.State == ProviderState.Stale && p.Headline != null)) {
                corner = Format.Countdown(head);
                // The countdown turns to the Bad colour once the headline window has under 20
                // remaining.
                cornerColor = head != null && head.Remaining < 20 ? pal.Bad : pal.Dim;
            } else {
                corner = p.ShortStatus;
                cornerColor = pal.StateColor(p);
            }
            // If the first character is above 0x2E80, the sans font is used instead of mono. An
            // empty string uses mono.
            Draw.Text(g, corner, corner.Length > 0 && corner[0] > 0x2E80 ? Fonts.Sans(11f * s, false) : Fonts.Mono(11f * s, false),
                cornerColor, x1, row1, 1);

            // The short row falls back to the "5H" key when there is no short window. The long row
            // is always "7D".
            Row(g, p.Short, p.Short != null ? p.Short.Key : "5H", x0, x1, row2, pal, s, p.Id);
            Row(g, p.Long, "7D", x0, x1, row3, pal, s, p.Id);
        }

        private static void Row(Graphics g, LimitWindow w, string key, float x0, float x1, float cy, Palette pal, float s, string id) {
            Draw.Text(g, key, Fonts.Mono(11f * s, false), pal.Dim, x0, cy);
            // A missing window counts as 0 remaining, and its value is drawn in the faint colour.
            double left = w == null ? 0 : w.Remaining;
            float h = Math.Max(1f, (float)Math.Round(Settings.Thickness * s));
            // The bar runs from 21 units past x0 to 27 units before x1, between the key and the
            // percentage.
            RectangleF bar = new RectangleF(x0 + 21f * s, cy - h / 2f, x1 - 27f * s - (x0 + 21f * s), h);
            Draw.Segments(g, bar, Settings.Segments(10), Math.Max(1f, (float)Math.Round(1.5f * s)), Format.Shown(w), pal.Level(left, id), pal.Track);
            Color vc = w == null ? pal.Faint : left < 20 ? pal.Bad : pal.Text;
            Draw.Text(g, Format.Percent(w), Fonts.Mono(11f * s, true), vc, x1, cy, 1);
        }

        /// <summary>
        /// Math.Round defaults to rounding half to even, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public static int R(float v) { return (int)Math.Round(v); }
    }
}
