using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;

namespace IStateBar {
    /// <summary>
    /// The interface, number and icon fonts. Each size is made once and kept, because the
    /// strip and the panel ask for the same few fonts on every frame.
    /// </summary>
    internal static class Fonts {
        public static readonly string[] UiChoices = {
            "Microsoft YaHei UI", "Microsoft JhengHei UI", "Yu Gothic UI", "Malgun Gothic",
            "Segoe UI", "Segoe UI Variable Text", "Arial", "Tahoma", "Verdana",
            "Noto Sans", "Noto Sans SC", "Source Han Sans SC", "DejaVu Sans"
        };

        public static readonly string[] NumberChoices = {
            "Cascadia Mono", "Cascadia Code", "Consolas", "JetBrains Mono", "Bahnschrift",
            "Lucida Console", "Courier New", "Noto Sans Mono", "DejaVu Sans Mono"
        };

        private static readonly Dictionary<string, Font> made = new Dictionary<string, Font>();
        private static HashSet<string> installed;

        public static bool Installed(string family) {
            if (installed == null) {
                installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (InstalledFontCollection fonts = new InstalledFontCollection())
                    foreach (FontFamily f in fonts.Families) installed.Add(f.Name);
            }
            return installed.Contains(family);
        }

        /// <summary>
        /// The automatic interface font: the system's UI face for the language, so kana and
        /// hangul are not drawn with Chinese glyph shapes.
        /// </summary>
        public static string SansName {
            get {
                string[] wanted;
                switch (L.Current) {
                    case 0: wanted = new[] { "Microsoft YaHei UI", "Microsoft YaHei" }; break;
                    case 1: wanted = new[] { "Microsoft JhengHei UI", "Microsoft JhengHei" }; break;
                    case 3: wanted = new[] { "Yu Gothic UI", "Meiryo UI" }; break;
                    case 4: wanted = new[] { "Malgun Gothic" }; break;
                    default: wanted = new[] { "Segoe UI Variable Text", "Segoe UI" }; break;
                }
                return First(wanted) ?? FontFamily.GenericSansSerif.Name;
            }
        }

        public static string MonoName {
            get { return First(new[] { "Cascadia Mono", "Consolas" }) ?? FontFamily.GenericMonospace.Name; }
        }

        // The first installed family, or null; the fallback is only looked up when needed.
        private static string First(string[] families) {
            foreach (string f in families) if (Installed(f)) return f;
            return null;
        }

        public static Font Sans(float size, bool bold) {
            return Make(Settings.FontUi.Length > 0 && Installed(Settings.FontUi) ? Settings.FontUi : SansName, size, bold);
        }

        public static Font Mono(float size, bool bold) {
            return Make(Settings.FontNum.Length > 0 && Installed(Settings.FontNum) ? Settings.FontNum : MonoName, size, bold);
        }

        /// <summary>The \uE7xx glyphs: Windows 11's icon font, else Windows 10's.</summary>
        public static Font Icons(float size) {
            return Make(First(new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" }) ?? SansName, size, false);
        }

        public static Font Of(string family, float size) {
            return Make(family, size, false);
        }

        // Sizes are in pixels: the painters already multiplied them by the DPI scale.
        private static Font Make(string family, float size, bool bold) {
            string key = family + "|" + size + "|" + bold;
            Font font;
            if (!made.TryGetValue(key, out font)) {
                font = new Font(family, Math.Max(1f, size), bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                made[key] = font;
            }
            return font;
        }
    }
}
