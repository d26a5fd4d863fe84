using System.Drawing;

namespace IStateBar {
    /// <summary>
    /// The colours of one look (tech blocks or Win11, from Settings.Style) on one background
    /// (the taskbar's light or dark theme). Made anew per paint, so a settings change shows at
    /// once.
    /// </summary>
    internal class Palette {
        public bool Light;
        public Color Accent, Text, Dim, Faint, Bad, Warn, Chip, Control, Track, Hover;
        public Color PanelBg, PanelBorder, Footer, ThumbRing;
        private Color good;

        public static Color Hex(int rgb) {
            return Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }

        public static Palette Create(bool light) {
            Palette p = new Palette { Light = light, Accent = Settings.Accent(light) };
            if (Settings.Fluent) {
                // Win11's neutral greys, with its own status colours.
                if (light) p.Set(0x1A1A1A, 0x5F5F5F, 0xBDBDBD, 0xC42B1C, 0x9D5D00, 0x0F7B0F,
                    0xF9F9F9, 0xFBFBFB, 0xD1D1D1, 0xEAEAEA, 0xF3F3F3, 0xE0E0E0, 0xEBEBEB, 0xFFFFFF);
                else p.Set(0xFFFFFF, 0xA6A6A6, 0x5D5D5D, 0xFF99A4, 0xFCE100, 0x6CCB5F,
                    0x2B2B2B, 0x2D2D2D, 0x454545, 0x383838, 0x202020, 0x3A3A3A, 0x1C1C1C, 0x454545);
            } else {
                // Tech blocks: slightly blue-tinted slate, harder borders.
                if (light) p.Set(0x1B1F24, 0x5E6670, 0xB4BAC2, 0xD93A3A, 0xC47A00, 0x1E9E50,
                    0xFFFFFF, 0xFFFFFF, 0xDDE1E6, 0xE9ECF0, 0xF6F7F9, 0xD3D8DE, 0xEDEFF2, 0xFFFFFF);
                else p.Set(0xF0F0F0, 0x9DA3AB, 0x5C6169, 0xFF5C5C, 0xF7B84B, 0x4CD07D,
                    0x262A30, 0x2E333A, 0x3A4048, 0x2F343B, 0x1C1F24, 0x3A3F47, 0x191C20, 0x2E333A);
            }
            return p;
        }

        private void Set(int text, int dim, int faint, int bad, int warn, int ok, int chip, int control,
            int track, int hover, int panelBg, int panelBorder, int footer, int thumbRing) {
            Text = Hex(text); Dim = Hex(dim); Faint = Hex(faint);
            Bad = Hex(bad); Warn = Hex(warn); good = Hex(ok);
            Chip = Hex(chip); Control = Hex(control); Track = Hex(track); Hover = Hex(hover);
            PanelBg = Hex(panelBg); PanelBorder = Hex(panelBorder); Footer = Hex(footer); ThumbRing = Hex(thumbRing);
        }

        /// <summary>A block's own colour when the user gave it one, else the default accent.</summary>
        public Color AccentOf(string id) {
            int index = Settings.BlockAccent(id);
            if (index == -1) return Settings.BlockCustom(id);
            if (index >= 0 && index < Settings.Presets.Length)
                return Light ? Settings.Presets[index].Light : Settings.Presets[index].Dark;
            return Accent;
        }

        /// <summary>Quota under 20% left is red whatever colour the block has.</summary>
        public Color Level(double remaining, string id) {
            return remaining < 20 ? Bad : AccentOf(id);
        }

        /// <summary>A gauge's colour by its own thresholds, Bad checked first as the painters do.</summary>
        public Color Load(Metric m) {
            if (!m.Available) return Faint;
            if (m.Percent >= m.Bad) return Bad;
            if (m.Percent >= m.Warn) return Warn;
            return AccentOf(m.Id);
        }

        public Color StateColor(ProviderSnapshot p) {
            switch (p.State) {
                case ProviderState.Ok: return p.Exhausted ? Bad : good;
                case ProviderState.Loading: return Dim;
                case ProviderState.NotInstalled: return Faint;
                case ProviderState.NeedsLogin:
                case ProviderState.Expired:
                case ProviderState.RateLimited: return Warn;
                case ProviderState.Stale: return Dim;
                default: return Bad;
            }
        }
    }
}
