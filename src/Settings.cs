using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace IStateBar {
    /// <summary>
    /// Every choice the user makes, kept as key=value lines in settings.ini beside the log, so
    /// it survives a restart and can be read or deleted by hand.
    /// </summary>
    internal static class Settings {
        public static int Language = -1;        // index into L.Names; out of range follows the system
        public static string FontUi = "";       // empty picks a font automatically
        public static string FontNum = "";
        public static int Style;                // 0 tech blocks, 1 the Win11 look
        public static bool Compact;
        public static bool Floating;
        /// <summary>int.MinValue marks a floating position that was never set.</summary>
        public static int FloatX = int.MinValue, FloatY = int.MinValue;
        // The appearance section's values start as Reset leaves them.
        public static int Thickness;            // bar thickness in px, 2-8
        public static int Density;              // 1-5 sparse to dense, 6 continuous
        public static int AccentIndex;          // index into Presets; -1 is CustomColor
        public static Color CustomColor;
        public static bool ModAI = true, ModRam = true, ModVram, ModCpu = true, ModGpu, ModTemp, ModFan, ModDisk = true;
        public static bool OnlyRunning;
        public static bool ShowUsed;
        public static bool AutoStartDecided;

        public static readonly string[] StyleNames = { "科技方块", "Win11" };

        public static readonly AccentPreset[] Presets = {
            new AccentPreset("蓝", 0x4C9AFF, 0x0A64D6),
            new AccentPreset("青", 0x2DD4BF, 0x0B8A7E),
            new AccentPreset("绿", 0x5BD16B, 0x1E8E3E),
            new AccentPreset("紫", 0xA78BFA, 0x7048E8),
            new AccentPreset("橙", 0xFFA94D, 0xD9680B),
            new AccentPreset("粉", 0xF783AC, 0xD6336C),
        };

        // Per block: a preset index, or -1 for that block's own custom colour.
        private static readonly Dictionary<string, int> blockAccent = new Dictionary<string, int>();
        private static readonly Dictionary<string, Color> blockCustom = new Dictionary<string, Color>();
        // Block ids left to right as the user dragged them.
        private static readonly List<string> order = new List<string>();

        // Bar segments relative to the count a bar is drawn for, per density step.
        private static readonly double[] densityScale = { 0.5, 0.75, 1, 1.5, 2 };

        static Settings() {
            Reset();
        }

        private static string FilePath {
            get { return Path.Combine(Log.Folder, "settings.ini"); }
        }

        public static bool Fluent { get { return Style == 1; } }

        /// <summary>
        /// How many segments a bar designed with n gets. One segment is a solid bar, which the
        /// Win11 look always uses.
        /// </summary>
        public static int Segments(int n) {
            if (Fluent || Density >= 6) return 1;
            return Math.Max(2, (int)Math.Round(n * densityScale[Math.Max(1, Density) - 1]));
        }

        /// <summary>The default accent for a light or a dark background.</summary>
        public static Color Accent(bool light) {
            if (AccentIndex < 0 || AccentIndex >= Presets.Length) return CustomColor;
            return light ? Presets[AccentIndex].Light : Presets[AccentIndex].Dark;
        }

        /// <summary>-2 when the block follows the default accent, -1 custom, else a preset.</summary>
        public static int BlockAccent(string id) {
            int n;
            return blockAccent.TryGetValue(id, out n) ? n : -2;
        }

        public static Color BlockCustom(string id) {
            Color c;
            return blockCustom.TryGetValue(id, out c) ? c : CustomColor;
        }

        /// <summary>-2 goes back to the default accent; -1 takes custom as the block's own colour.</summary>
        public static void SetBlockAccent(string id, int index, Color custom = default(Color)) {
            if (index == -2) blockAccent.Remove(id);
            else blockAccent[id] = index;
            if (index == -1) blockCustom[id] = custom;
        }

        /// <summary>Blocks never dragged sort after the ordered ones, in their built-in order.</summary>
        public static int OrderIndex(string id) {
            int n = order.IndexOf(id);
            return n >= 0 ? n : int.MaxValue;
        }

        /// <summary>
        /// Takes the shown blocks' new order. Blocks hidden right now keep their place after
        /// them, so turning a module back on does not lose it.
        /// </summary>
        public static void Reorder(List<string> ids) {
            List<string> hidden = order.FindAll(id => !ids.Contains(id));
            order.Clear();
            order.AddRange(ids);
            order.AddRange(hidden);
        }

        /// <summary>The look the appearance section offers, back to how it came.</summary>
        public static void Reset() {
            Style = 0;
            Compact = false;
            Thickness = 4;
            Density = 3;
            AccentIndex = 0;
            CustomColor = Palette.Hex(0x3FA7FF);
            blockAccent.Clear();
            blockCustom.Clear();
            order.Clear();
            ShowUsed = false;
            OnlyRunning = false;
        }

        public static void Load() {
            try {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath, Encoding.UTF8)) {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    // A value that does not parse leaves the default in place.
                    try { Apply(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim()); }
                    catch (FormatException) { }
                    catch (OverflowException) { }
                }
            } catch (Exception e) { Log.Write("settings load", e); }
        }

        private static void Apply(string key, string value) {
            if (key.StartsWith("block.")) {
                string id = key.Substring(6);
                if (value.StartsWith("#")) SetBlockAccent(id, -1, ParseColor(value));
                else SetBlockAccent(id, Clamp(Int(value), -2, Presets.Length - 1));
                return;
            }
            switch (key) {
                case "language":
                    // One this build doesn't have follows the system, as -1 does.
                    Language = Int(value);
                    if (Language < 0 || Language >= L.Names.Length) Language = -1;
                    break;
                case "font.ui": FontUi = value; break;
                case "font.num": FontNum = value; break;
                case "style": Style = Clamp(Int(value), 0, StyleNames.Length - 1); break;
                case "compact": Compact = Bool(value); break;
                case "floating": Floating = Bool(value); break;
                case "float.x": FloatX = Int(value); break;
                case "float.y": FloatY = Int(value); break;
                case "thickness": Thickness = Clamp(Int(value), 2, 8); break;
                case "density": Density = Clamp(Int(value), 1, 6); break;
                case "accent": AccentIndex = Clamp(Int(value), -1, Presets.Length - 1); break;
                case "accent.custom": CustomColor = ParseColor(value); break;
                case "mod.ai": ModAI = Bool(value); break;
                case "mod.ram": ModRam = Bool(value); break;
                case "mod.vram": ModVram = Bool(value); break;
                case "mod.cpu": ModCpu = Bool(value); break;
                case "mod.gpu": ModGpu = Bool(value); break;
                case "mod.temp": ModTemp = Bool(value); break;
                case "mod.fan": ModFan = Bool(value); break;
                case "mod.disk": ModDisk = Bool(value); break;
                case "onlyrunning": OnlyRunning = Bool(value); break;
                case "showused": ShowUsed = Bool(value); break;
                case "autostart.decided": AutoStartDecided = Bool(value); break;
                case "order":
                    order.Clear();
                    foreach (string id in value.Split(',')) if (id.Length > 0) order.Add(id);
                    break;
            }
        }

        public static void Save() {
            StringBuilder sb = new StringBuilder();
            Action<string, object> put = (k, v) => sb.Append(k).Append('=').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append("\r\n");
            put("language", Language);
            put("font.ui", FontUi);
            put("font.num", FontNum);
            put("style", Style);
            put("compact", Compact);
            put("floating", Floating);
            put("float.x", FloatX);
            put("float.y", FloatY);
            put("thickness", Thickness);
            put("density", Density);
            put("accent", AccentIndex);
            put("accent.custom", ColorText(CustomColor));
            put("mod.ai", ModAI);
            put("mod.ram", ModRam);
            put("mod.vram", ModVram);
            put("mod.cpu", ModCpu);
            put("mod.gpu", ModGpu);
            put("mod.temp", ModTemp);
            put("mod.fan", ModFan);
            put("mod.disk", ModDisk);
            put("onlyrunning", OnlyRunning);
            put("showused", ShowUsed);
            put("autostart.decided", AutoStartDecided);
            put("order", string.Join(",", order.ToArray()));
            foreach (KeyValuePair<string, int> kv in blockAccent)
                put("block." + kv.Key, kv.Value == -1 ? ColorText(BlockCustom(kv.Key)) : kv.Value.ToString());
            try {
                Directory.CreateDirectory(Log.Folder);
                File.WriteAllText(FilePath, sb.ToString());
            } catch (Exception e) { Log.Write("settings save", e); }
        }

        private static int Int(string s) { return int.Parse(s, CultureInfo.InvariantCulture); }

        private static bool Bool(string s) { return bool.Parse(s); }

        private static int Clamp(int v, int min, int max) { return Math.Max(min, Math.Min(max, v)); }

        private static string ColorText(Color c) { return "#" + (c.ToArgb() & 0xFFFFFF).ToString("X6"); }

        private static Color ParseColor(string s) {
            return Palette.Hex(int.Parse(s.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
        }
    }
}
