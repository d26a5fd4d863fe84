/*
 * Builds the flyout panel in one layout walk that serves both painting and hit-testing. Compose
 * runs the header, then one of three bodies (the settings sections, a single focused block, or
 * every enabled block), then the footer. Each section takes a y in design pixels and returns the y
 * below itself. Every interactive element adds its device-pixel rectangle to Hits as it is laid
 * out, and slider tracks and dropdown anchors are recorded too, so later input can be mapped back
 * to them. The helpers read the Graphics, palette, scale and paint flag that Compose stores in
 * fields, so they only make sense during a Compose call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace IStateBar
{
    // The flyout's content, laid out once and answered two kinds of question. Painting asks
    // it to draw. Mouse handling asks it what is under the pointer, by replaying the same layout.
    internal class PanelPainter
    {
        /// <summary>
        /// Right-anchored content throughout uses 316, which is Width minus Pad. At scale 1.5 the
        /// panel is R(330×1.5) = 495 device pixels wide.
        /// </summary>
        public const float Width = 330; // in design pixels, scaled for the screen's DPI
        /// <summary>
        /// Left margin for labels, bars and notes. The matching right edge is 316.
        /// </summary>
        public const float Pad = 14;
        /// <summary>
        /// Drawn at the right of each font row in that row's family, so a family can be judged by
        /// its glyphs.
        /// </summary>
        private const string Sample = "Aa 永 0123";

        /// <summary>
        /// Read in every mode: the header status uses Busy and LastRefresh when painting, and the
        /// two non-settings bodies walk All for provider blocks.
        /// </summary>
        public UsageStore Store;
        public bool ShowAppearance = false;
        public bool AutoStart    = false;
        /// <summary>
        /// Compared against hit ids such as "dot:" plus a block id or "slider:thick". A match draws
        /// that element's hover state.
        /// </summary>
        public string Hover;        // panel-local id under the cursor
        /// <summary>
        /// Holds a provider id, a metric id, or "default" for the system section. DotSwatches opens
        /// the swatch row only under the matching block.
        /// </summary>
        public string EditingColor; // which block is open for recolouring, or null
        public string Focus;        // when set, only this AI's block is shown
        /// <summary>
        /// Only tested against null. When set, the full view ends with a collapse button.
        /// </summary>
        public string Origin;
        /// <summary>
        /// Expected to be one of the keys DropRow records: "lang", "font" or "num". MenuChoices and
        /// DropMenu treat anything other than "lang" as a font list. Only "font" reads the UI font
        /// setting; anything else reads the number font.
        /// </summary>
        public string Menu;         // which dropdown is open, if any

        /// <summary>
        /// Filled in layout order by AddHit and cleared at the start of each Compose. HitAt returns
        /// the first match, so list order decides overlaps.
        /// </summary>
        public readonly List<Hit> Hits = new List<Hit>();
        // One entry per slider, filled while laying out, so a drag can be turned back into a step.
        public readonly Dictionary<string, SliderInfo> SliderTracks = new Dictionary<string, SliderInfo>();
        /// <summary>
        /// The outer frame is drawn only when this is set and the Fluent style is off.
        /// </summary>
        public bool Framed = true;
        public double MenuReveal = 1; // 0→1 while a dropdown is unfolding, else 1

        /// <summary>
        /// These four are overwritten by every Compose and read by every helper, so no helper may
        /// run outside a Compose call.
        /// </summary>
        private Graphics g;
        private Palette pal;
        private float s;       // device pixels per design pixel
        private bool paint;
        /// <summary>
        /// Dropdown anchors keyed by menu name. DropRow writes them during layout and they are
        /// never cleared, so each entry keeps the last box recorded for that key.
        /// </summary>
        private readonly Dictionary<string, Rectangle> menuBoxes = new Dictionary<string, Rectangle>();

        /// <summary>
        /// Track is in device pixels, as produced by Rect. Steps counts intervals, so 6 steps give
        /// seven positions, 0 through 6.
        /// </summary>
        public class SliderInfo
        {
            public Rectangle Track;
            public int Steps;
        }

        /// <summary>
        /// Family is null for language rows and the automatic row. When it is set, the label and
        /// the sample are drawn in that family.
        /// </summary>
        private class MenuRow
        {
            public string Id;
            public string Text;
            public string Family;
            public bool On;
        }

        // Lays the whole panel out once and answers two questions with the same answers.
        // With paint set it draws; with it clear the same walk only records where things are,
        // which is what turns a point back into a row — asking a second code path to agree
        // on positions is how a row ends up with a click region that belongs to the one above.
        // Returns the panel's total height.
        public int Compose(Graphics graphics, Palette palette, float scale, bool doPaint)
        {
            // Helpers read these fields rather than parameters, which is why each Compose must set
            // all four before laying anything out.
            g = graphics;
            pal = palette;
            s = scale;
            paint = doPaint;
            // Only Hits is reset here. SliderTracks and menuBoxes are overwritten entry by entry,
            // so an entry not laid out in this pass keeps its earlier rectangle.
            Hits.Clear();
            g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
            g.SmoothingMode = SmoothingMode.None;

            if (paint) g.Clear(pal.PanelBg);

            // y stays in design pixels until the end. Each section adds its own spacing and
            // returns the y below itself, so the call order is the vertical order.
            float y = Header();
            // The three bodies are mutually exclusive: settings, a single focused block, or every
            // enabled block.
            if (ShowAppearance)
            {
                y = General(y);
                y = Modules(y);
                y = Appearance(y);
            }
            else if (Focus != null)
            {
                // Only the provider whose Id equals Focus is laid out. The system metrics are
                // filtered by the same id, and if none matches, SystemSection gets an empty list
                // and adds nothing.
                foreach (ProviderSnapshot p in Store.All) if (p.Id == Focus) y = Provider(p, y);
                List<Metric> visible = SystemMonitor.Enabled();
                y = SystemSection(y, visible.Where(m => m.Id == Focus).ToList());
                y = Toggle("expand", L.T("展开"), "\uE70D", y);
            }
            else
            {
                // Provider blocks depend on the AI module switch only in this full view. The
                // focused view above lays out the matching provider regardless.
                if (Settings.ModAI) foreach (ProviderSnapshot p in Store.All) y = Provider(p, y);
                y = SystemSection(y, SystemMonitor.Enabled());
                if (Origin != null) y = Toggle("collapse", L.T("收起"), "\uE70E", y);
            }
            y = Footer(y);

            // The final design y is converted once. For example, y = 400.4 at scale 1.5 gives
            // R(600.6) = 601 device pixels, and the frame and the dropdown's flip test both use
            // this figure.
            int height = R(y * s);
            if (paint && Framed && !Settings.Fluent)
                Draw.Frame(g, pal.PanelBorder, new Rectangle(0, 0, R(Width * s), height));
            // The dropdown comes last so it paints over the sections and its hits can go ahead of
            // theirs. It runs only in the settings view, the only body that calls DropRow.
            if (ShowAppearance && Menu != null) DropMenu(height);
            return height;
        }

        // The entries of the open dropdown: languages, or the installed fonts on offer.
        private List<MenuRow> MenuChoices()
        {
            List<MenuRow> rows = new List<MenuRow>();
            // The first row means "follow the system" and shows the name of the language
            // L.FromSystem picks. Its id carries -1, matching the Settings.Language < 0 test used
            // for On.
            if (Menu == "lang")
            {
                rows.Add(new MenuRow { Id = "pick:lang:-1", Text = L.T("跟随系统") + " · " + L.Names[L.FromSystem()], On = Settings.Language < 0 });
                for (int i = 0; i < L.Names.Length; i++)
                    rows.Add(new MenuRow { Id = "pick:lang:" + i, Text = L.Names[i], On = Settings.Language == i });
                return rows;
            }
            // Every menu other than "lang" arrives here. The first row has an empty family after
            // the colon and is on when the stored family is empty.
            bool ui = Menu == "font";
            string current = ui ? Settings.FontUi : Settings.FontNum;
            rows.Add(new MenuRow { Id = "pick:" + Menu + ":", Text = L.T("自动"), On = current.Length == 0 });
            // Families that are not installed are left out, so the list can be shorter than the
            // candidate list.
            foreach (string family in ui ? Fonts.UiChoices : Fonts.NumberChoices)
                if (Fonts.Installed(family))
                    rows.Add(new MenuRow { Id = "pick:" + Menu + ":" + family, Text = family, Family = family, On = current == family });
            return rows;
        }

        // A drop shadow, a panel fill and a one-pixel frame, built out of the same recorded
        // rectangles the rows use.
        private void DropMenu(int panelHeight)
        {
            Rectangle anchor;
            // Without an anchor, nothing is drawn and no hits are added.
            if (!menuBoxes.TryGetValue(Menu, out anchor)) return;

            List<MenuRow> rows = MenuChoices();
            // Font lists span the content width with taller rows so the sample fits; the language
            // list takes its anchor's left edge and width.
            bool fonts = Menu != "lang";
            float rowH = fonts ? 34 : 28;
            int left = fonts ? R(X(Pad)) : anchor.Left;
            int width = fonts ? R(302 * s) : anchor.Width;
            // Adds 4 design pixels of padding above and below the rows. Five font rows give
            // (5×34+8) = 178 design pixels.
            int height = R((rows.Count * rowH + 8) * s);
            int top = anchor.Bottom + R(4 * s);
            // When there isn't room below the anchor, open upward.
            if (top + height > panelHeight - R(8 * s))
                top = Math.Max(R(8 * s), anchor.Top - R(4 * s) - height);
            Rectangle box = new Rectangle(left, top, width, height);

            List<Hit> hits = new List<Hit>();
            // Row rectangles are inset 4 design pixels inside the box and stacked rowH apart. The
            // paint loop reads them back by index, so hits[i] must stay aligned with rows[i].
            for (int i = 0; i < rows.Count; i++)
                hits.Add(new Hit { Id = rows[i].Id, Bounds = new Rectangle(
                    box.Left + R(4 * s), box.Top + R((4 + i * rowH) * s),
                    box.Width - R(8 * s), R(rowH * s)) });
            // A click anywhere off the list closes it.
            hits.Add(new Hit { Id = "menuclose", Bounds = new Rectangle(0, 0, R(Width * s), Math.Max(panelHeight, box.Bottom)) });
            // Inserting at index 0 puts the menu rows and the closer ahead of every panel hit.
            // While a menu is open, every point inside the panel resolves to a menu row or
            // "menuclose".
            Hits.InsertRange(0, hits);
            if (!paint) return;

            // The Clip getter returns a copy of the region, which is put back and then disposed
            // after drawing.
            Region was = g.Clip;
            if (MenuReveal < 1)
            {
                // The clip grows from the side nearest the anchor. With a 178-pixel box at scale 1
                // and MenuReveal 0.5, it is round(186×0.5) = 93 pixels tall; the extra 8 reaches 4
                // pixels past each edge of the box.
                int shown = (int)Math.Round((box.Height + 8 * s) * MenuReveal);
                // A list that opened downward has its top below the anchor's top, so it unfolds
                // downward from just above the box. Otherwise it unfolds upward from just below
                // it.
                bool below = top > anchor.Top;
                g.SetClip(below
                    ? new Rectangle(0, box.Top - R(4*s), R(Width*s), shown)
                    : new Rectangle(0, box.Bottom + R(4*s) - shown, R(Width*s), shown));
            }

            // Popover shadows are drawn the same way on both styles: soft rounded plates
            // under the panel, each one a little wider and lower.
            float radius = Settings.Fluent ? 8f*s : 0f;
            // Three plates, inflated by 1, 2 and 3 design pixels and shifted down 2. Being
            // translucent, their overlaps stack, darkest nearest the box; the plate drawn next
            // covers their middles.
            for (int w = 1; w <= 3; w++)
            {
                Rectangle glow = Rectangle.Inflate(box, R(w * s), R(w * s));
                glow.Offset(0, R(2*s));
                Draw.Box(g, Color.FromArgb(pal.Light ? 10 : 28, 0, 0, 0), glow, radius + w*s);
            }
            Color plate = pal.Light ? Palette.Hex(0xFFFFFF)
                        : (Settings.Fluent ? Palette.Hex(0x2C2C2C)
                                           : Palette.Hex(0x2B2B2B));
            Draw.Box(g, plate, box, radius);
            Draw.BoxFrame(g, pal.PanelBorder, box, radius);

            for (int i = 0; i < rows.Count; i++)
            {
                MenuRow row = rows[i];
                Rectangle r = hits[i].Bounds;
                // The chosen row is tinted 7% toward the text colour whether hovered or not.
                // pal.Hover applies only to unchosen rows under the cursor.
                if (Hover == row.Id || row.On)
                    Draw.Box(g, row.On ? Blend(plate, pal.Text, .07f) : pal.Hover, r, 4f * s);
                // The chosen entry carries a short accent bar at its left edge.
                if (row.On)
                    Draw.Box(g, pal.Accent, new RectangleF(r.Left + R(2 * s), r.Top + r.Height / 2f - 8 * s, R(3 * s), 16 * s), 1.5f * s);
                // Labels start 12 design pixels into the row, centred on its middle. Font rows
                // draw the label in their own family and add the sample 10 in from the right.
                float cy = r.Top + r.Height / 2f;
                Font font = row.Family != null ? Fonts.Of(row.Family, 13f * s) : Fonts.Sans(12f * s, false);
                Draw.Text(g, row.Text, font, pal.Text, r.Left + 12 * s, cy, 0);
                if (row.Family != null)
                    Draw.Text(g, Sample, Fonts.Of(row.Family, 14f * s), pal.Dim, r.Right - 10 * s, cy, 1);
            }

            g.Clip = was;
            was.Dispose();
        }

        // --- primitives ---------------------------------------------------

        private void HoverFill(Rectangle r)
        {
            Draw.Box(g, pal.Hover, r, 4 * s);
        }

        // A centred text button spanning the panel's content width, with a glyph after the label.
        private float Toggle(string id, string text, string glyph, float y)
        {
            // A toggle takes 38 design pixels in all: 4 above, the 30-pixel button, then 4 more
            // before the divider.
            y += 4;
            Rectangle btn = Rect(10f, y, 310f, 30f);
            AddHit(id, btn);
            if (paint)
            {
                if (Hover == id) HoverFill(btn);
                Font font = Fonts.Sans(12f * s, false);
                float cy = btn.Top + btn.Height / 2f;
                // Label and glyph are centred as one group. w is the label width plus 18 design
                // pixels, the label starts at gx, and the glyph is right-anchored at gx + w,
                // inside those last 18 pixels.
                float w = Draw.Measure(g, text, font).Width + 18 * s;
                float gx = btn.Left + (btn.Width - w) / 2;
                Draw.Text(g, text,  font,                 pal.Accent, gx,     cy, 0);
                Draw.Text(g, glyph, Fonts.Icons(10f * s), pal.Accent, gx + w, cy, 1);
            }
            y += 34;
            if (paint) Line(y);
            return y;
        }

        // The coloured dot at the left of a block's header, with a hit of its own so a click
        // on it opens that block's colour swatches.
        private void Dot(string id, Color color, float cy, float size)
        {
            string hot = "dot:" + id;
            // The hit is a 20-design-pixel square around the dot's centre at x 19, larger than the
            // 9- or 11-pixel dot itself.
            Rectangle hit = Rect(9, cy - 10, 20, 20);
            AddHit(hot, hit);
            if (!paint) return;

            float r = size / 2;
            // Each edge is rounded to whole device pixels so the square stays crisp at fractional
            // scales.
            RectangleF it = new RectangleF(R(X(19 - r)), R(Y(cy - r)), R(size * s), R(size * s));
            if (Hover == hot || EditingColor == id)
            {
                RectangleF ring = RectangleF.Inflate(it, R(3 * s), R(3 * s));
                // The ring is drawn in the text colour while this block's editor is open, and dim
                // on plain hover. The classic rectangle is one pixel smaller because a GDI+ pen
                // rectangle covers width + 1 pixels.
                Color ringColor = EditingColor == id ? pal.Text : pal.Dim;
                if (Settings.Fluent)
                    Draw.RoundFrame(g, ringColor, ring, 4 * s, Math.Max(1, R(1.5f * s)));
                else
                    using (Pen p = new Pen(ringColor, Math.Max(1, R(1.5f * s))))
                        g.DrawRectangle(p, ring.X, ring.Y, ring.Width - 1, ring.Height - 1);
            }
            Draw.Box(g, color, it, 2.5f * s);
        }

        // The swatch row under a block whose colour is being edited.
        private float DotSwatches(string id, float y)
        {
            // Only the block being edited grows. Every other block returns y unchanged, so opening
            // an editor pushes the blocks below it down.
            if (EditingColor != id) return y;
            y += 2;
            // The system section's "default" id edits the global accent with no default swatch.
            // Other blocks use a "blk." prefix and offer a default swatch drawn in the global
            // accent.
            y = id == "default"
                ? Swatches("accent", Settings.AccentIndex, Settings.CustomColor, false, y)
                : Swatches("blk." + id, Settings.BlockAccent(id), Settings.BlockCustom(id), true, y);
            return y + 2;
        }

        private float Header()
        {
            // The header always takes 44 design pixels, painting or not, so positions below it
            // agree between the two kinds of pass.
            float h = 44;
            if (paint)
            {
                Draw.Box(g, pal.Accent, Rect(Pad, h / 2 - 7, 3, 14), 1.5f * s);
                Draw.Text(g, "iStateBar", Fonts.Sans(14f * s, true), pal.Text, X(25), Y(h / 2), 0);
                // Busy takes precedence over the last refresh time. With neither, an empty status
                // is drawn.
                string status = Store.Busy ? L.T("刷新中…")
                    : Store.LastRefresh.HasValue ? L.F("更新于 {0}", Store.LastRefresh.Value.ToString("HH:mm:ss"))
                    : "";
                Draw.Text(g, status, Fonts.Sans(11f * s, false), pal.Dim, X(316), Y(h / 2), 1);
                Line(h);
            }
            return h;
        }

        private float Provider(ProviderSnapshot p, float y)
        {
            // Block spacing in design pixels: a 12 gap, a 28 header row, optional swatches, an
            // optional 20 note line, two quota windows, then 2 before the divider.
            y += 12;
            Dot(p.Id, pal.AccentOf(p.Id), y + 10, 11);
            if (paint)
            {
                float cy = y + 10;
                // The width Draw.Text returns places the plan tag 8 design pixels after the name.
                float nameW = Draw.Text(g, p.FullName, Fonts.Sans(13f * s, true), pal.Text, X(32), Y(cy), 0);
                if (!string.IsNullOrEmpty(p.Plan))
                {
                    Font mono = Fonts.Mono(11f * s, false);
                    float planW = Draw.Measure(g, p.Plan, mono).Width + 8 * s;
                    float planX = X(32) + nameW + 8 * s;
                    Rectangle tag = new Rectangle(R(planX), R(Y(cy) - 8 * s), R(planW), R(16 * s));
                    Draw.BoxFrame(g, pal.PanelBorder, tag, 3 * s);
                    Draw.Text(g, p.Plan, mono, pal.Dim, planX + planW / 2, Y(cy), 2);
                }
                Color state = pal.StateColor(p);
                string status = p.StatusText;
                // An exhausted provider also shows the countdown until its headline window
                // recovers.
                if (p.Exhausted) status = status + " · " + L.F("{0} 后恢复", Format.Countdown(p.Headline));
                float statusW = Draw.Text(g, status, Fonts.Sans(11f * s, false), state, X(316), Y(cy), 1);
                // The 6-pixel status dot starts 11 design pixels before the status text's left
                // edge, so its right edge sits 5 short of the text.
                Draw.Box(g, state, new RectangleF(X(316) - statusW - 11 * s, Y(cy) - 3 * s, 6 * s, 6 * s), 3 * s);
            }
            y += 28;
            y = DotSwatches(p.Id, y);

            string note = null;
            Color noteColor = pal.Dim;
            // A provider not in the Ok state, with a message, shows that message in its state
            // colour. An Ok provider with a fetch time shows source and age. Any other case adds
            // no line and no height.
            if (p.State != ProviderState.Ok && !string.IsNullOrEmpty(p.Message))
            {
                note = p.Message;
                noteColor = pal.StateColor(p);
            }
            else if (p.State == ProviderState.Ok && p.FetchedAt.HasValue)
                note = L.F("来源：{0} · {1}更新", L.T(p.Source), Format.Age(p.FetchedAt));
            if (note != null)
            {
                if (paint) Draw.Text(g, note, Fonts.Sans(11f * s, false), noteColor, X(Pad), Y(y + 6), 0);
                y += 20;
            }

            // The short window falls back to a session label and key "5H". A null window still
            // takes full height and shows "--", so blocks keep their shape while data is missing.
            y = Window(p.Short, p.Short != null ? p.Short.Text : L.T("当前会话"), p.Short != null ? p.Short.Key : "5H", y, p.Id);
            y = Window(p.Long, L.T("每周额度"), "7D", y, p.Id);
            y += 2;
            if (paint) Line(y);
            return y;
        }

        // One quota window: label and key, percentage, bar, reset time and countdown.
        private float Window(LimitWindow w, string label, string key, float y, string id)
        {
            // Remaining feeds only the colour choice here. The value text and the bar fill come
            // from Format.
            double remaining = w == null ? 0 : w.Remaining;
            // Bars are two pixels thicker than the setting, with a minimum of 4. Thickness 3 gives
            // 5; thickness 1 gives max(4, 3) = 4.
            int bar = Math.Max(4, Settings.Thickness + 2);
            if (paint)
            {
                float cy = y + 9;
                float labelW = Draw.Text(g, label, Fonts.Sans(12f * s, false), pal.Text, X(Pad), Y(cy), 0);
                Draw.Text(g, key, Fonts.Mono(11f * s, false), pal.Dim, X(Pad) + labelW + 6 * s, Y(cy), 0);
                string value = w == null ? "--" : Format.Percent(w) + "%";
                float valueW = Draw.Text(g, value, Fonts.Mono(15f * s, true),
                    w == null ? pal.Faint : pal.Level(remaining, id), X(316), Y(cy), 1);
                Draw.Text(g, L.T(Settings.ShowUsed ? "已用" : "剩余"), Fonts.Sans(11f * s, false), pal.Dim,
                    X(316) - valueW - 5 * s, Y(cy), 1);
                Draw.Segments(g, Rect(Pad, y + 22, 302, bar), Settings.Segments(32), Math.Max(1, R(2 * s)),
                    Format.Shown(w), pal.Level(remaining, id), pal.Track);
                // The foot line is centred 11 below the bar. With a 5-pixel bar the whole window
                // spans 22 + 5 + 30 = 57 design pixels.
                float foot = y + 22 + bar + 11;
                Draw.Text(g, Format.ResetAt(w), Fonts.Sans(11f * s, false), pal.Dim, X(Pad), Y(foot), 0);
                Draw.Text(g, Format.Countdown(w), Fonts.Mono(11f * s, false), pal.Dim, X(316), Y(foot), 1);
            }
            return y + 22 + bar + 30;
        }

        private float SystemSection(float y, List<Metric> list)
        {
            // An empty list adds no header, no divider and no height.
            if (list.Count == 0) return y;
            y += 12;
            // The section's own dot edits the shared default colour under the id "default". It
            // also switches the right-hand caption while those swatches are open.
            Dot("default", pal.Accent, y + 10, 11);
            if (paint)
            {
                float cy = y + 10;
                Draw.Text(g, L.T("系统"), Fonts.Sans(13f * s, true), pal.Text, X(32), Y(cy), 0);
                Draw.Text(g, L.T(EditingColor == "default" ? "默认颜色" : "每秒更新"), Fonts.Sans(11f * s, false), pal.Dim, X(316), Y(cy), 1);
            }
            y += 28;
            y = DotSwatches("default", y);

            int bar = Math.Max(4, Settings.Thickness + 2);
            foreach (Metric m in list)
            {
                // Each metric has its own smaller dot keyed by its id, so metrics can be
                // recoloured individually.
                Dot(m.Id, pal.AccentOf(m.Id), y + 9, 9);
                if (paint)
                {
                    float cy = y + 9;
                    Draw.Text(g, m.HasSub ? L.F("{0}显存", L.T(m.Title)) : L.T(m.Title),
                        Fonts.Sans(12f * s, false), pal.Text, X(32), Y(cy), 0);
                    Draw.Text(g, m.Available ? m.Headline : "--", Fonts.Mono(15f * s, true), pal.Load(m), X(316), Y(cy), 1);
                    Draw.Segments(g, Rect(Pad, y + 22, 302, bar), Settings.Segments(32), Math.Max(1, R(2 * s)),
                        m.Available ? m.Percent : 0, pal.Load(m), pal.Track);
                }
                // A metric with a sub-reading gets a second row: 22 + bar + 12 is added first,
                // then the detail line and the closing 22 + bar + 30 follow that row. With a
                // 5-pixel bar, such a metric takes 39 + 57 = 96 design pixels.
                if (m.HasSub)
                {
                    y += 22 + bar + 12;
                    if (paint)
                    {
                        float cy = y + 9;
                        // The sub value shows only when both the metric and its sub-reading are
                        // available. Otherwise the row shows "--" in the faint colour with an
                        // empty bar.
                        bool has = m.Available && m.SubAvailable;
                        Draw.Text(g, L.F("{0}核心占用", L.T(m.Title)), Fonts.Sans(12f * s, false), pal.Text, X(32), Y(cy), 0);
                        Draw.Text(g, has ? m.SubHeadline : "--", Fonts.Mono(15f * s, true),
                            has ? pal.AccentOf(m.Id) : pal.Faint, X(316), Y(cy), 1);
                        Draw.Segments(g, Rect(Pad, y + 22, 302, bar), Settings.Segments(32), Math.Max(1, R(2 * s)),
                            has ? m.SubPercent : 0, pal.AccentOf(m.Id), pal.Track);
                    }
                }
                // When there is no detail text, a loading note is drawn in its place.
                if (paint)
                    Draw.Text(g, m.Detail ?? L.T("读取中…"), Fonts.Sans(11f * s, false), pal.Dim, X(Pad), Y(y + 22 + bar + 11), 0);
                y += 22 + bar + 30;
                y = DotSwatches(m.Id, y);
            }
            y += 2;
            if (paint) Line(y);
            return y;
        }

        private float General(float y)
        {
            y += 12;
            if (paint) Draw.Text(g, L.T("通用"), Fonts.Sans(12f * s, true), pal.Text,
                X(Pad), Y(y + 8), 0);
            y += 26;
            // Each dropdown shows its current value. A system-following language shows the name
            // from L.Current, and an empty font setting shows "automatic" plus the family in use.
            y = DropRow("menu:lang", "语言",
                Settings.Language < 0 ? L.T("跟随系统") + " · " + L.Names[L.Current] : L.Names[Settings.Language], y);
            y = DropRow("menu:font", "界面字体",
                Settings.FontUi.Length == 0 ? L.T("自动") + " · " + Fonts.SansName : Settings.FontUi, y);
            y = DropRow("menu:num", "数字字体",
                Settings.FontNum.Length == 0 ? L.T("自动") + " · " + Fonts.MonoName : Settings.FontNum, y);
            y = CheckRow("autostart", "开机启动", AutoStart, "", y);
            y += 10;
            if (paint) Line(y);
            return y;
        }

        private float DropRow(string id, string label, string value, float y)
        {
            // The box is 170 design pixels wide and ends at the right edge, 316.
            float W = 170;
            Rectangle box = Rect(316 - W, y, W, 24);
            AddHit(id, box);
            // Substring(5) strips "menu:", leaving the key that Menu and menuBoxes use. Ids passed
            // here must keep that five-character prefix.
            bool open = Menu == id.Substring(5);
            menuBoxes[id.Substring(5)] = box;

            if (paint)
            {
                Draw.Text(g, L.T(label), Fonts.Sans(12f * s, false), pal.Text, X(Pad), Y(y + 12), 0);

                if (Settings.Fluent)
                    Draw.Round(g, Hover == id ? Blend(pal.Control, pal.Text, .08f) : pal.Control, box, 4*s);
                else if (Hover == id) HoverFill(box);
                Draw.BoxFrame(g, open ? pal.Accent : pal.PanelBorder, box, 4*s);

                // The value is clipped short of the chevron so a long name never runs under it.
                float cy = box.Top + box.Height / 2f;
                Region was = g.Clip;
                // The rightmost 22 design pixels are kept clear for the chevron, which is anchored
                // 8 in from the box's right edge.
                g.SetClip(new Rectangle(box.Left, box.Top, box.Width - R(22 * s), box.Height));
                Draw.Text(g, value, Fonts.Sans(11f * s, false), pal.Text, box.Left + 8*s, cy, 0);
                g.Clip = was;
                was.Dispose();
                Draw.Text(g, "\uE70D", Fonts.Icons(9f * s), pal.Dim, box.Right - 8*s, cy, 1);
            }
            return y + 30;
        }

        private float Modules(float y)
        {
            y += 12;
            if (paint) Draw.Text(g, L.T("显示模块"), Fonts.Sans(12f * s, true), pal.Text,
                X(Pad), Y(y + 8), 0);
            y += 24;
            // The four arrays are read by the same index and must keep the same order. The loop
            // runs over ids, so the other three must be at least as long.
            string[] ids = { "mod:ai", "mod:ram", "mod:vram", "mod:cpu", "mod:gpu", "mod:temp", "mod:fan", "mod:disk" };
            string[] names = { "AI 额度", "内存 RAM", "独显（显存 + 占用）", "CPU 占用", "GPU 占用（最忙的卡）", "GPU 温度", "GPU 风扇", "硬盘剩余空间" };
            bool[] on = { Settings.ModAI, Settings.ModRam, Settings.ModVram, Settings.ModCpu, Settings.ModGpu, Settings.ModTemp, Settings.ModFan, Settings.ModDisk };
            // The fan note changes once Nvml has probed and reported no fan support.
            string[] notes =
            {
                "Claude · Codex",
                "",
                "独立显卡，不唤醒独显",
                "", "",
                "会唤醒笔记本独显",
                Nvml.FanProbed && !Nvml.FanSupported ? "本机不支持" : "仅限 NVIDIA 台式显卡",
                "本机所有硬盘合计"
            };
            for (int i = 0; i < ids.Length; i++)
            {
                // Each module row is a single 24-pixel hit across the content width, so a click
                // anywhere on the row lands on that module's id.
                Rectangle box = Rect(10, y, 310, 24);
                AddHit(ids[i], box);
                if (paint)
                {
                    if (Hover == ids[i]) HoverFill(box);
                    CheckBox(new Rectangle(R(X(Pad)), R(Y(y + 12) - 6 * s), R(12 * s), R(12 * s)), on[i]);
                    Draw.Text(g, L.T(names[i]), Fonts.Sans(12f * s, false), pal.Text, X(34), Y(y + 12), 0);
                    if (notes[i].Length > 0)
                        Draw.Text(g, L.T(notes[i]), Fonts.Sans(11f * s, false), pal.Dim, X(316), Y(y + 12), 1);
                }
                y += 24;
            }
            y += 10;
            if (paint) Line(y);
            return y;
        }

        // The appearance column: theme, placement, compact, thickness, density, colours,
        // value display.
        private float Appearance(float y)
        {
            y += 12;
            if (paint) Draw.Text(g, L.T("外观"), Fonts.Sans(12f * s, true), pal.Text, X(Pad), Y(y + 8), 0);
            Font small = Fonts.Sans(11f * s, false);
            float resetW = Draw.Measure(g, L.T("恢复默认"), small).Width;
            // The reset hit extends 6 design pixels past each side of the right-aligned text and
            // is 16 tall starting at y, centring it on the text at y + 8.
            Rectangle reset = new Rectangle(R(X(316) - resetW - 6 * s), R(Y(y)), R(resetW + 12 * s), R(16 * s));
            AddHit("reset", reset);
            if (paint)
            {
                if (Hover == "reset") HoverFill(reset);
                Draw.Text(g, L.T("恢复默认"), small, pal.Accent, X(316), Y(y + 8), 1);
            }
            y += 26;
            // Segment widths differ per row to fit their labels. Each Choice ends at 316 whatever
            // its count.
            y = Choice("主题", new[] { "style:0", "style:1" }, Settings.StyleNames, Settings.Style, 76f, y);
            y = Choice("任务栏条位置", new[] { "place:bar", "place:float" }, new[] { "任务栏里", "桌面悬浮" }, Settings.Floating ? 1 : 0, 64f, y);
            y = CheckRow("compact", "紧凑模式", Settings.Compact, "", y);
            if (paint) Draw.Text(g, L.T(Settings.Floating
                ? "拖动板块调整左右顺序，拖左侧把手移动位置"
                : "在任务栏上直接拖动板块，可以调整左右顺序"), Fonts.Sans(11f * s, false), pal.Dim, X(Pad), Y(y + 6), 0);
            y += 22;
            // The thumb position is Thickness − 2 on six steps, so a thickness of 5 puts the thumb
            // at step 3.
            y = Slider("thick", Settings.Fluent ? "进度条粗细" : "分段条粗细",
                Settings.Thickness + " px", Settings.Thickness - 2, 6, y);
            // The density slider appears only outside the Fluent style. Its position is Density −
            // 1 on five steps, and a density of 6 or more reads as continuous.
            if (!Settings.Fluent)
                y = Slider("density", "分段密度", Settings.Density >= 6
                    ? L.T("连续") : L.F("{0} 格", Settings.Segments(10)),
                    Settings.Density - 1, 5, y);
            if (paint)
            {
                Draw.Text(g, L.T("预览"), Fonts.Sans(11f * s, false), pal.Dim, X(Pad), Y(y + 6), 0);
                // The preview uses the plain thickness, not the two-pixel-thicker bar of the
                // blocks, and shows a fixed value of 62.
                int h = Math.Max(1, R(Settings.Thickness * s));
                RectangleF preview = new RectangleF(X(50), Y(y + 6) - h / 2f, 236 * s, h);
                Draw.Segments(g, preview, Settings.Segments(10), Math.Max(1, R(1.5f * s)), 62, pal.Accent, pal.Track);
                Draw.Text(g, "62", Fonts.Mono(11f * s, true), pal.Text, X(316), Y(y + 6), 1);
            }
            y += 24;
            if (paint)
            {
                Draw.Text(g, L.T("默认颜色"), Fonts.Sans(12f * s, false), pal.Text, X(Pad), Y(y + 8), 0);
                // A negative accent index means a custom colour; any other value indexes Presets.
                string note = L.T(Settings.AccentIndex < 0 ? "自定义" : Settings.Presets[Settings.AccentIndex].Name);
                Draw.Text(g, note, Fonts.Sans(11f * s, false), pal.Dim, X(316), Y(y + 8), 1);
            }
            y += 24;
            y = Swatches("accent", Settings.AccentIndex, Settings.CustomColor, false, y);
            if (paint)
            {
                Draw.Text(g, L.T("单个板块换色：点主页上各标题前的色块"), Fonts.Sans(11f * s, false), pal.Dim, X(Pad), Y(y + 4), 0);
                Draw.Text(g, L.T("AI 额度低于 20% 时一律显示红色"), Fonts.Sans(11f * s, false), pal.Dim, X(Pad), Y(y + 22), 0);
            }
            // Covers the two hint lines drawn at y + 4 and y + 22.
            y += 40;
            y = Choice("数值显示", new[] { "show:left", "show:used" }, new[] { "剩余", "已用" }, Settings.ShowUsed ? 1 : 0, 56f, y);
            y = CheckRow("onlyrunning", "只显示正在运行的 AI", Settings.OnlyRunning, "", y);
            y += 12;
            if (paint) Line(y);
            return y;
        }

        // A row of segmented buttons, right-aligned, one of them selected.
        private float Choice(string label, string[] ids, string[] labels, int selected, float segW, float y)
        {
            if (paint) Draw.Text(g, L.T(label), Fonts.Sans(12f * s, false), pal.Text, X(Pad), Y(y + 11), 0);
            float gap = Settings.Fluent ? 4 : 0;
            // Example with two 76-pixel segments: Fluent's 4-pixel gap gives x0 = 316 − 152 − 4 =
            // 160, so the segments sit at 160 and 240. The classic style has no gap, so adjacent
            // segments share a border.
            float x0 = 316 - segW * ids.Length - gap * (ids.Length - 1);
            for (int i = 0; i < ids.Length; i++)
            {
                Rectangle seg = Rect(x0 + i * (segW + gap), y, segW, 22);
                AddHit(ids[i], seg);

                if (paint)
                {
                    bool sel = i == selected;
                    if (Settings.Fluent)
                    {
                        // Active fills accent and reads pressed; inactive gets a faint
                        // fill on hover so the two states are never the same weight.
                        Draw.Round(g, sel ? pal.Accent : Hover == ids[i] ? Blend(pal.Control, pal.Text, .08f) : pal.Control, seg, 4*s);
                        if (!sel) Draw.RoundFrame(g, pal.PanelBorder, seg, 4f*s, 1);
                    }
                    else
                    {
                        if (sel) Draw.Fill(g, pal.Accent, seg);
                        else if (Hover == ids[i]) HoverFill(seg);
                        Draw.Frame(g, sel ? pal.Accent : pal.PanelBorder, seg);
                    }
                    // Selected text uses Contrast of the accent so it reads against the filled
                    // segment.
                    Draw.Text(g, L.T(labels[i]), Fonts.Sans(11f * s, false),
                        sel ? Contrast(pal.Accent) : pal.Dim,
                        seg.Left + seg.Width / 2f, seg.Top + seg.Height / 2f, 2);
                }
            }
            return y + 30;
        }

        // Toggle row: checkbox + label + optional note.
        private float CheckRow(string id, string label, bool on, string note, float y)
        {
            Rectangle box = Rect(10f, y, 310f, 24);
            AddHit(id, box);
            if (paint)
            {
                if (Hover == id) HoverFill(box);
                CheckBox(new Rectangle(R(X(Pad)), R(Y(y + 12) - 6 * s), R(12 * s), R(12 * s)), on);
                Draw.Text(g, L.T(label), Fonts.Sans(12f*s, false), pal.Text, X(34), Y(y + 12), 0);
                if (note.Length > 0)
                    Draw.Text(g, note, Fonts.Sans(11f*s, false), pal.Dim, X(316), Y(y + 12), 1);
            }
            return y + 24;
        }

        // Mixes a toward b by amount, opaque.
        private static Color Blend(Color a, Color b, float amount)
        {
            // Each channel is interpolated and truncated: 40 toward 240 by 0.08 gives 40 + 16 =
            // 56. Alpha is forced opaque whatever the inputs carry.
            return Color.FromArgb(255,
                (int)(a.R + (b.R - a.R) * amount),
                (int)(a.G + (b.G - a.G) * amount),
                (int)(a.B + (b.B - a.B) * amount));
        }

        // A labelled slider with its value on the right; the track is recorded in SliderTracks
        // so a drag can be mapped back to a step.
        private float Slider(string id, string label, string valueText, int value, int steps, float y)
        {
            if (paint)
            {
                Draw.Text(g, L.T(label), Fonts.Sans(12f * s, false), pal.Text, X(Pad), Y(y + 8), 0);
                Draw.Text(g, valueText, Fonts.Sans(11f * s, false), pal.Dim, X(316), Y(y + 8), 1);
            }
            y += 22;
            // The track runs from 19 to 311 design pixels and is 2 tall. The hit is a 20-pixel
            // band across the content width, so the thumb can be grabbed above and below the line.
            Rectangle track = Rect(19, y + 7, 292, 2);
            // Stored in device pixels with the step count, so a drag position can be turned back
            // into a step.
            SliderTracks[id] = new SliderInfo { Track = track, Steps = steps };
            AddHit("slider:" + id, Rect(10, y - 2, 310, 20));
            if (paint && Settings.Fluent)
            {
                // The thumb sits at value/steps along the track. Steps 6 and value 3 at scale 1
                // give 19 + 146 = 165.
                float tx = track.Left + (float)value / steps * track.Width;
                float cy = track.Top + track.Height / 2f;
                int rail = Math.Max(2, R(4 * s));
                Draw.Round(g, pal.Track, new RectangleF(track.Left, cy - rail / 2f, track.Width, rail), rail / 2f);
                Draw.Round(g, pal.Accent, new RectangleF(track.Left, cy - rail / 2f, tx - track.Left, rail), rail / 2f);
                float outer = 10 * s;
                // The inner dot's radius grows from 5.5 to 7 design pixels on hover, inside a
                // 10-pixel ring.
                float inner = (Hover == "slider:" + id ? 7f : 5.5f) * s;
                Draw.Round(g, pal.ThumbRing, new RectangleF(tx - outer, cy - outer, outer * 2, outer * 2), outer);
                Draw.Round(g, pal.Accent, new RectangleF(tx - inner, cy - inner, inner * 2, inner * 2), inner);
            }
            else if (paint)
            {
                float tx = track.Left + (float)value / steps * track.Width;
                Draw.Fill(g, pal.Track, track);
                Draw.Fill(g, pal.Accent, new RectangleF(track.Left, track.Top, tx - track.Left, track.Height));
                // One tick per position, steps + 1 in all, from the left end to the right end.
                for (int i = 0; i <= steps; i++)
                {
                    float tick = track.Left + (float)(track.Width * i) / steps;
                    Draw.Fill(g, pal.Faint, new RectangleF(R(tick), track.Bottom + R(4 * s), Math.Max(1, R(s)), R(3 * s)));
                }
                RectangleF thumb = new RectangleF(R(tx - 5 * s), R(Y(y)), R(10 * s), R(16 * s));
                // In the classic style, hover recolours the thumb with the text colour instead of
                // enlarging it.
                Draw.Fill(g, Hover == "slider:" + id ? pal.Text : pal.Accent, thumb);
            }
            return y + 26;
        }

        // The preset swatches, plus a trailing custom swatch showing the stored colour, and a
        // leading default swatch when offerDefault is set.
        // selected = index of selected preset, or -1 for custom, -2 for default.
        private float Swatches(string prefix, int selected, Color custom, bool offerDefault, float y)
        {
            const float size = 22f;
            // With the extra default swatch, the gap shrinks from 9 to 7 design pixels.
            float gap = offerDefault ? 7 : 9;
            float x = 16;
            int from = offerDefault ? -1 : 0;
            // Runs from -1 (only when offerDefault is set) through Presets.Length inclusive. -1 is
            // the default swatch, Presets.Length the custom one, and every index between is a
            // preset.
            for (int index = from; index <= Settings.Presets.Length; index++)
            {
                bool isDefault = index == -1;
                bool isCustom = index == Settings.Presets.Length;
                string id = prefix + ":" + (isDefault ? "default" : isCustom ? "custom" : index.ToString());
                Rectangle r = Rect(x, y, size, size);
                AddHit(id, r);
                if (paint)
                {
                    // The selected argument maps to swatches as -2 for default, -1 for custom,
                    // otherwise a preset index.
                    bool chosen = isDefault ? selected == -2 : isCustom ? selected == -1 : selected == index;
                    float inset = 4 * s;
                    if (chosen || Hover == id)
                    {
                        Rectangle zoom = Rectangle.Inflate(r, R(3 * s), R(3 * s));
                        Color ring = chosen ? pal.Text : pal.Faint;
                        if (Settings.Fluent) Draw.RoundFrame(g, ring, zoom, 6 * s, Math.Max(1, R(1.5f * s)));
                        else using (Pen p = new Pen(ring, Math.Max(1, R(1.5f * s))))
                            g.DrawRectangle(p, zoom.X, zoom.Y, zoom.Width - 1, zoom.Height - 1);
                    }

                    if (isDefault)
                    {
                        Draw.BoxFrame(g, pal.Faint, r, inset);
                        // The default swatch is an outline holding a smaller square, inset 6
                        // design pixels, in the global accent for the light or dark palette.
                        Draw.Box(g, Settings.Accent(pal.Light), Rectangle.Inflate(r, -R(6 * s), -R(6 * s)), 2 * s);
                    }
                    else if (isCustom)
                    {
                        // The custom swatch fills with the stored colour only while selected;
                        // otherwise it is an outline. The plus glyph takes Contrast of that colour
                        // when filled.
                        if (selected == -1) Draw.Box(g, custom, r, inset);
                        else Draw.BoxFrame(g, pal.Faint, r, inset);
                        Draw.Text(g, "\uE710", Fonts.Icons(11f * s),
                            selected == -1 ? Contrast(custom) : pal.Dim, r.Left + r.Width / 2f, r.Top + r.Height / 2f, 2);
                    }
                    else Draw.Box(g, pal.Light ? Settings.Presets[index].Light : Settings.Presets[index].Dark, r, inset);
                }
                x += size + gap;
            }
            // A swatch row takes 34 design pixels: the 22-pixel swatches plus 12 below.
            return y + size + 12;
        }

        private void CheckBox(Rectangle box, bool on)
        {
            // A ticked box is a filled accent square with a check glyph in the contrasting colour.
            // An unticked box is only a dim outline.
            if (on)
            {
                Draw.Box(g, pal.Accent, box, 3 * s);
                Draw.Text(g, "\uE73E", Fonts.Icons(9f * s), Contrast(pal.Accent),
                    box.Left + box.Width / 2f, box.Top + box.Height / 2f, 2);
                return;
            }
            Draw.BoxFrame(g, pal.Dim, box, 3 * s);
        }

        // The footer strip: exit and open-settings icon buttons, right-aligned.
        private float Footer(float y)
        {
            // In Fluent, the footer band is filled 52 design pixels tall from the footer's top,
            // before the buttons are drawn on it.
            if (paint && Settings.Fluent)
                Draw.Fill(g, pal.Footer, new RectangleF(0, R(y * s), R(Width * s), R(52 * s)));
            y += 8;
            float h = 28;
            float right = 320;
            // Buttons are placed right to left, each call returning the left edge of the one it
            // placed. Exit ends at 320; settings ends at 320 − 28 − 4 = 288.
            right = FooterIcon("exit", "\uE7E8", right, y, h, false);
            // The settings button stays highlighted while the settings view is shown.
            FooterIcon("settings", "\uE713", right - 4, y, h, ShowAppearance);
            // The footer adds 44 design pixels: 8 above, 28 of buttons, 8 below.
            return y + h + 8;
        }

        private float FooterIcon(string id, string icon, float right, float y, float h, bool active)
        {
            Rectangle box = Rect(right - h, y, h, h);
            AddHit(id, box);
            if (paint)
            {
                if (Hover == id || active) HoverFill(box);
                Draw.Text(g, icon, Fonts.Icons(14f * s), active ? pal.Accent : pal.Dim,
                    box.Left + box.Width / 2f, box.Top + box.Height / 2f, 2);
            }
            return right - h;
        }

        public string HitAt(Point p)
        {
            // Linear scan in list order. The first rectangle containing the point wins, and null
            // means no hit covers it.
            foreach (Hit h in Hits)
                if (h.Bounds.Contains(p)) return h.Id;
            return null;
        }

        private void AddHit(string id, Rectangle r)
        {
            Hits.Add(new Hit { Id = id, Bounds = r });
        }

        private void Line(float y)
        {
            // The divider is at least one device pixel thick at any scale and spans the full panel
            // width.
            Draw.Fill(g, pal.PanelBorder, new RectangleF(0, R(y * s), R(Width * s), Math.Max(1, R(s))));
        }

        /// <summary>
        /// X and Y compute the same product, converting a design coordinate to device pixels
        /// without rounding.
        /// </summary>
        private float X(float v) { return v * s; }

        private float Y(float v) { return v * s; }

        /// <summary>
        /// Each of x, y, w and h is rounded on its own, so the right edge R(x·s) + R(w·s) can
        /// differ by a pixel from R((x + w)·s).
        /// </summary>
        private Rectangle Rect(float x, float y, float w, float h)
        {
            return new Rectangle(R(x * s), R(y * s), R(w * s), R(h * s));
        }

        /// <summary>
        /// Math.Round rounds halves to even, so R(2.5) is 2 and R(3.5) is 4.
        /// </summary>
        private static int R(float v) { return (int)Math.Round(v); }

        // Near-black on light colours, white on dark ones.
        private static Color Contrast(Color c)
        {
            // Weighted luma of the three channels. Pure red scores about 76 and gets white; yellow
            // scores about 226 and gets near-black.
            double luma = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
            return luma > 150 ? Color.FromArgb(20, 20, 20) : Color.White;
        }
    }
}
