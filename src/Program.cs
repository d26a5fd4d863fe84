using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace IStateBar {
  static class Program {
    [STAThread]
    static void Main(string[] args) {
      // Old .NET defaults to TLS 1.0; ask for TLS 1.2 and 1.3.
      try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)(3072 | 12288); }
      catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Settings.Load();
      // Preview is handled before the single-instance mutex, so it can render while a live strip
      // is running. It renders with whatever Settings.Load just read.
      if (args.Length >= 2 && args[0] == "--preview") { Preview.Render(args[1]); return; }
      // Run from a double-clicked copy elsewhere (Downloads, a zip) -> install to
      // AppData, point autostart there, and hand over. The installed copy skips this.
      if (args.Length == 0 && Install()) return;
      bool first;
      // The mutex is held for the whole Application.Run by the using block. A second launch sees
      // first == false and exits without showing anything.
      using (new System.Threading.Mutex(true, @"iStateBarAI.Windows.SingleInstance", out first)) {
        if (!first) return;                      // already running
        Application.Run(new AppHost());
      }
    }

    static bool Install() {
      try {
        string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"iStateBarAI\app");
        string dst = System.IO.Path.Combine(dir, @"iStateBarAI.exe");
        string src = System.IO.Path.GetFullPath(Application.ExecutablePath);
        // The installed copy compares equal here and returns false, so it runs normally instead of
        // reinstalling itself in a loop.
        if (string.Equals(src, System.IO.Path.GetFullPath(dst), StringComparison.OrdinalIgnoreCase)) return false;
        System.IO.Directory.CreateDirectory(dir);

        // Only replace the installed copy if it's idle. A running one can't be
        // overwritten and keeps its version until the next launch anyway.
        foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(@"iStateBarAI")) {
          try {
            // The current process can share the name, for example when launched from a copy named
            // the same, so it must never be killed here.
            if (p.Id == System.Diagnostics.Process.GetCurrentProcess().Id) continue;
            string path;
            // Reading MainModule throws for processes this one can't inspect, such as elevated
            // ones. Those are skipped rather than aborting the install.
            try { path = p.MainModule.FileName; } catch { continue; }
            if (!string.Equals(path, dst, StringComparison.OrdinalIgnoreCase)) continue;
            p.Kill();
            // The wait is bounded at 3 s. If the file is still locked after that, File.Copy
            // throws, the outer catch logs it, and this copy carries on running itself.
            p.WaitForExit(3000);
          } catch { /* gone, or owned elsewhere */ } finally { p.Dispose(); }
        }

        System.IO.File.Copy(src, dst, true);
        // It is started with no arguments, so the new process also goes through Install, matches
        // dst, and proceeds to the mutex.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dst) { UseShellExecute = false });
        return true;
      } catch (Exception e) { Log.Write("install: " + e.Message); return false; }
    }
  }

  class AppHost : ApplicationContext {
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", RunValue = @"iStateBarAI";
    public readonly UsageStore Store = new UsageStore();
    readonly StripWindow strip;
    readonly PanelForm panel;
    readonly NotifyIcon tray;
    readonly ContextMenuStrip menu;
    readonly ToolStripMenuItem autoItem, floatItem, compactItem;

    public AppHost() {
      // Autostart is switched on once, at the first run only. The saved flag means a user who
      // later turns it off is never overridden.
      if (!Settings.AutoStartDecided) { AutoStart = true; Settings.AutoStartDecided = true; Settings.Save(); }

      menu = new ContextMenuStrip();
      menu.Items.Add("打开面板", null, (s, e) => TogglePanel());
      autoItem = new ToolStripMenuItem("开机启动", null, (s, e) => { AutoStart = !AutoStart; });
      menu.Items.Add(autoItem);
      floatItem = new ToolStripMenuItem("悬浮到桌面", null, (s, e) => SetFloating(!Settings.Floating));
      compactItem = new ToolStripMenuItem("紧凑模式", null, (s, e) => { Settings.Compact = !Settings.Compact; Settings.Save(); AppearanceChanged(); });
      menu.Items.Add(floatItem);
      menu.Items.Add(compactItem);
      menu.Items.Add("打开日志文件夹", null, (s, e) => OpenLogs());
      menu.Items.Add(new ToolStripSeparator());
      menu.Items.Add("退出", null, (s, e) => Exit());
      // The original text is kept as the translation key; texts follow the language each time the menu opens.
      foreach (ToolStripItem it in menu.Items) it.Tag = it.Text;
      menu.Opening += (s, e) => {
        foreach (ToolStripItem it in menu.Items) if (it.Tag is string k) it.Text = L.T(k);
        autoItem.Checked = AutoStart;
        floatItem.Checked = Settings.Floating;
        compactItem.Checked = Settings.Compact;
      };

      strip = new StripWindow(Store, menu);
      strip.Clicked += (s, e) => ShowBlock(strip.ClickedId, strip.ClickedRect);
      strip.Hovered += (s, e) => {
        // Hover only retargets a panel that is already showing a single block. The browse page and
        // a hidden panel are left alone.
        if (panel.Visible && panel.ShowingOneBlock && panel.ShownFocus != strip.HoveredId) panel.ShowNear(strip.HoveredRect, strip.HoveredId);
      };
      // The strip handlers above read panel only when they fire. The strip isn't shown until the
      // end of the constructor, so panel is assigned by then.
      panel = new PanelForm(this, Store);
      strip.Sampled += (s, e) => panel.Reflow(false);

      tray = new NotifyIcon { Text = "iStateBar", Visible = true, ContextMenuStrip = menu };
      tray.Icon = TrayIcon.Create(Palette.Create(Theme.TaskbarLight()).Accent);
      tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) TogglePanel(); };
      Store.Changed += (s, e) => { strip.RenderNow(); panel.Reflow(true); UpdateTooltip(); };

      strip.Show();
      Store.Start(strip);
    }

    public void TogglePanel() {
      // With no strip bounds, a 1×1 rectangle at the cursor serves as the anchor.
      Rectangle anchor = strip.StripBounds; if (anchor.IsEmpty) anchor = new Rectangle(Cursor.Position, new Size(1, 1));
      Open(null, anchor);
    }

    // Opens this block's page, or closes it when its own page is already up, so a
    // second click on the same block dismisses instead of reopening. Picking another
    // block swaps the page over.
    void ShowBlock(string id, Rectangle anchor) { Open(id, anchor.IsEmpty ? strip.StripBounds : anchor); }

    void Open(string focus, Rectangle anchor) {
      // The first click goes to the panel rather than the strip when it has focus;
      // still treat that as one click for the same reason they're ignored for a beat then.
      bool closing = panel.Visible || (DateTime.Now - panel.HiddenAt).TotalMilliseconds < 300;
      // The tray opens with focus null, so a second tray click also closes the browse page.
      if (closing && panel.ShownFocus == focus) { panel.Hide(); return; }
      panel.ShowNear(anchor, focus);
      Store.RefreshNow(); // fresh data without blocking the click on the network
    }

    public void SetFloating(bool on) {
      Settings.Floating = on;
      if (on) strip.Detach(); // switch over without waiting for drift
      Settings.Save();
      AppearanceChanged();
      // Floating moves the strip, so the panel follows the new bounds.
      panel.Reanchor(strip.StripBounds);
    }

    // After a font/size/language change the strip grows, so it must resnap, and the
    // legend icon is drawn once, so rebuild it against the new palette.
    public void AppearanceChanged() {
      strip.RenderNow();
      Icon was = tray.Icon;
      tray.Icon = TrayIcon.Create(Palette.Create(Theme.TaskbarLight()).Accent);
      // The old icon is disposed only after the new one is assigned, so the tray never holds a
      // disposed icon.
      if (was != null) was.Dispose();
    }

    void UpdateTooltip() {
      string tip = "iStateBar";
      foreach (ProviderSnapshot p in Store.Shown) {
        tip += "\n" + p.FullName + "  ";
        tip += p.State == ProviderState.Ok
          ? (p.Short != null ? p.Short.Key + " " + Format.Percent(p.Short) + "%  " : "") + (p.Long != null ? p.Long.Key + " " + Format.Percent(p.Long) + "%" : "")
          : p.StatusText;
      }
      // NotifyIcon.Text on .NET Framework throws for text over 63 characters. With two providers
      // the tooltip can exceed that, so it is cut.
      tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
    }

    public bool AutoStart {
      get {
        // A missing key, a missing value, or any registry error all read as "off".
        try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(RunValue) != null; }
        catch { return false; }
      }
      set {
        try {
          using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)) {
            // The path is quoted so that paths with spaces parse. ExecutablePath is the running
            // copy, which after install is the AppData one.
            if (value) k.SetValue(RunValue, "\"" + Application.ExecutablePath + "\"");
            else k.DeleteValue(RunValue, false);
          }
        } catch (Exception e) { Log.Write("autostart", e); }
      }
    }

    void OpenLogs() {
      System.IO.Directory.CreateDirectory(Log.Folder);
      System.Diagnostics.Process.Start("explorer.exe", "\"" + Log.Folder + "\"");
    }

    public void Exit() {
      // The icon is hidden before disposing so it doesn't linger in the tray until the mouse
      // passes over it.
      tray.Visible = false;
      tray.Dispose();
      panel.Close();
      strip.Close();
      ExitThread();
    }
  }

  static class TrayIcon {
    // A 16 px mini progress strip at tray DPI: two segmented bars.
    public static Icon Create(Color accent) {
      int size = SystemInformation.SmallIconSize.Width;
      using (var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
      using (var g = Graphics.FromImage(bmp)) {
        g.Clear(Color.Transparent);
        // Coordinates are written for 16 px. At 24 px k = 1.5, so the top bar spans x 1.5 to 22.5
        // and y 4.5 to 10.5.
        float k = size / 16f;                         // authored at 16 px
        // An alpha of 90/255 is about 35%.
        Color track = Color.FromArgb(90, accent);     // unfilled sit at ~1/3 opacity
        Draw.Segments(g, new RectangleF(1 * k, 3 * k, 14 * k, 4 * k), 4, Math.Max(1f, k), 75, accent, track);
        Draw.Segments(g, new RectangleF(1 * k, 9 * k, 14 * k, 4 * k), 4, Math.Max(1f, k), 50, accent, track);
        // GetHicon returns a handle the Icon doesn't own. The clone holds its own copy, so the
        // handle is destroyed to avoid leaking a GDI icon.
        IntPtr h = bmp.GetHicon();
        Icon i = (Icon)Icon.FromHandle(h).Clone();
        Native.DestroyIcon(h);
        return i;
      }
    }
  }

  // Rendering with no window: the icon, and the panel in every state, so a visual
  // change can be checked without a screenshot of the live desktop.
  static class Preview {
    public static void Render(string folder) {
      System.IO.Directory.CreateDirectory(folder);
      var store = new UsageStore();
      store.Claude = Providers.FetchClaude(store.Claude, true);
      store.Codex = Providers.FetchCodex(store.Codex);
      store.LastRefresh = DateTime.Now;
      // Every module is turned on so that each block appears in the shots.
      Settings.ModDisk = Settings.ModTemp = Settings.ModGpu = Settings.ModCpu = Settings.ModVram = Settings.ModRam = true;
      Settings.ModFan = Nvml.ProbeFan(); // where there's hardware, so the three-pack preview matches production
      if (Settings.BlockAccent("ram") == -2) Settings.SetBlockAccent("ram", 3); // a custom accent, so the profile can be checked
      // Disk and net are rates, so the one-second gap gives the second sample an interval to
      // measure.
      SystemMonitor.Sample();      // first sample is baseline for disk and net
      System.Threading.Thread.Sleep(1000);
      SystemMonitor.Sample();
      float s = Theme.Scale;
      // These are saved so the loops below can overwrite them and restore them afterwards.
      bool floatOld = Settings.Floating, compactOld = Settings.Compact;
      int styleOld = Settings.Style;
      // Both looks per theme: 0 is the default style, 1 the Win11 one.
      foreach (int style in new[] { 0, 1 }) {
        Settings.Style = style;
        foreach (bool light in new[] { false, true }) {
        Palette pal = Palette.Create(light);
        string themeName = (style == 1 ? "win11-" : "") + (light ? "light" : "dark");
        foreach (string tag in new[] { "", "-compact", "-float" }) {
          Settings.Compact = tag == "-compact";
          Settings.Floating = tag == "-float";
          var items = StripPainter.Items(store);
          Size ss = StripPainter.Measure(items, s, (int)Math.Round(48 * s));
          int pad = (int)Math.Round(24 * s);   // generous room around the whole pill
          // The pad is added on both sides horizontally. The height is the measured strip height.
          using (var bmp = new Bitmap(ss.Width + pad * 2, ss.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
          using (var g = Graphics.FromImage(bmp)) {
            g.Clear(light ? Palette.Hex(0xEEF1F5) : Palette.Hex(0x1F1F1F));
            g.TranslateTransform(pad, 0);          // the pill is drawn pad px in
            StripPainter.Paint(g, ss, items, pal, s, null, 0, null);
            bmp.Save(System.IO.Path.Combine(folder, "strip-" + themeName + tag + ".png"), System.Drawing.Imaging.ImageFormat.Png);
          }
        }
        // Restored here so the panel shots below use the saved compact and float choices.
        Settings.Compact = compactOld; Settings.Floating = floatOld;

        foreach (bool settings in new[] { false, true }) {   // browse page, then settings page
          var painter = new PanelPainter { Store = store, ShowAppearance = settings, AutoStart = true,
            EditingColor = settings ? null : "disk", Hover = settings ? null : "dot:ram",
            Menu = settings ? (style == 1 ? "font" : "lang") : null };
          int height;
          // Compose runs twice. The first pass, on a 1×1 probe, only returns the height; the
          // second draws onto a bitmap of that height.
          using (var probe = new Bitmap(1, 1))
          using (var g = Graphics.FromImage(probe)) height = painter.Compose(g, pal, s, false);
          using (var bmp = new Bitmap((int)Math.Round(PanelPainter.Width * s), height))
          using (var g = Graphics.FromImage(bmp)) {
            painter.Compose(g, pal, s, true);
            bmp.Save(System.IO.Path.Combine(folder, "panel-" + themeName + (settings ? "-settings" : "") + ".png"),
              System.Drawing.Imaging.ImageFormat.Png);
          }
        }

        // A provider page, and a system block's page.
        foreach (string focus in new[] { "claude", "ram" }) {
          var pp = new PanelPainter { Store = store, AutoStart = true, Focus = focus, Origin = focus };
          int h;
          using (var probe = new Bitmap(1, 1))
          using (var g = Graphics.FromImage(probe)) h = pp.Compose(g, pal, s, false);
          using (var bmp = new Bitmap((int)Math.Round(PanelPainter.Width * s), h))
          using (var g = Graphics.FromImage(bmp)) {
            pp.Compose(g, pal, s, true);
            bmp.Save(System.IO.Path.Combine(folder, "panel-" + themeName + "-focus-" + focus + ".png"), System.Drawing.Imaging.ImageFormat.Png);
          }
        }

        // An animation is only proven if the frames that composed it are shown, so
        // write each key frame out and time the compositor the timer will drive it with.
        Func<string, PanelFrame.Surface> grab = focus => {
          var framePainter = new PanelPainter { Store = store, AutoStart = true, Focus = focus, Origin = "ram", Framed = false };
          int ch;
          using (var probe = new Bitmap(1, 1)) using (var g = Graphics.FromImage(probe)) ch = framePainter.Compose(g, pal, s, false);
          using (var bmp = new Bitmap((int)Math.Round(PanelPainter.Width * s), ch, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
          using (var g = Graphics.FromImage(bmp)) { framePainter.Compose(g, pal, s, true); return PanelFrame.Surface.Of(bmp); }
        };
        var sys = grab("ram");
        var usage = grab(null);
        int[] pixels = null;
        var t = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < 20; i++)
          pixels = PanelFrame.Compose(usage, sys,
            new Size(usage.Width, (sys.Height + usage.Height) / 2), 0.5, true, pal, s, pixels, out int _, out int _);
        // The file is appended to, so every theme adds one line and repeated runs accumulate.
        System.IO.File.AppendAllText(System.IO.Path.Combine(folder, "motion-timing.txt"),
          themeName + ": " + (t.Elapsed.TotalMilliseconds / 20).ToString("0.0") + " ms per frame\r\n");

        foreach (double u in new[] { 0d, 0.15, 0.35, 1d }) {
          // This is an ease-out over the fifth power. At u = 0.35, eased = 1 − 0.65⁵ ≈ 0.884.
          double eased = 1 - Math.Pow(1 - u, 5);
          // The height runs from the system page to the usage page. With 200 and 400, u = 0.35
          // gives about 377.
          int ch = (int)Math.Round(sys.Height + (usage.Height - sys.Height) * eased);
          // The fade completes at u = 0.6. At u = 0.35 it is about 0.58.
          double fade = Math.Min(1d, u / 0.6);
          int w, h2;
          pixels = PanelFrame.Compose(usage, sys, new Size(usage.Width, ch), fade, true, pal, s, pixels, out w, out h2);
          using (var frame = PanelFrame.ToBitmap(pixels, w, h2))
          using (var canvas = new Bitmap(w, h2))
          using (var g = Graphics.FromImage(canvas)) {
            g.Clear(light ? Palette.Hex(0xEEF1F5) : Palette.Hex(0x1F1F1F));
            g.DrawImageUnscaled(frame, 0, 0);
            canvas.Save(System.IO.Path.Combine(folder, "motion-" + themeName + "-" + (int)(u * 100) + ".png"),
              System.Drawing.Imaging.ImageFormat.Png);
          }
        }
        }
      }
      // Restored before the language shots, which then use the saved style.
      Settings.Style = styleOld;
      {
        // One browse and one settings shot per language.
        int langOld = Settings.Language;
        foreach (int lang in new[] { 2, 3, 7 }) {
          Settings.Language = lang;
          SystemMonitor.Sample();
          foreach (bool settings in new[] { false, true }) {
            var painter = new PanelPainter { Store = store, ShowAppearance = settings, AutoStart = true, Menu = settings && lang == 2 ? "font" : null };
            var pal = Palette.Create(false);
            int h;
            using (var probe = new Bitmap(1, 1))
            using (var g = Graphics.FromImage(probe)) h = painter.Compose(g, pal, s, false);
            using (var bmp = new Bitmap((int)Math.Round(PanelPainter.Width * s), h))
            using (var g = Graphics.FromImage(bmp)) {
              painter.Compose(g, pal, s, true);
              bmp.Save(System.IO.Path.Combine(folder, "lang-" + lang + (settings ? "-settings" : "") + ".png"), System.Drawing.Imaging.ImageFormat.Png);
            }
          }
        }
        Settings.Language = langOld;
      }
    }
  }
}
