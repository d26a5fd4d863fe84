using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace IStateBar
{
    // Where the taskbar is, and where a strip docked on it has to stop so the notification
    // area stays uncovered.
    internal class TaskbarInfo
    {
        public Rectangle Bar;
        public bool Horizontal;
        public int RightLimit;

        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string className, string title);
        [DllImport("user32.dll", EntryPoint = "FindWindowExW", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string title);

        public static TaskbarInfo Locate(float scale)
        {
            TaskbarInfo info = new TaskbarInfo();
            Native.RECT r;
            IntPtr tray = FindWindow("Shell_TrayWnd", null);
            if (tray == IntPtr.Zero || !Native.GetWindowRect(tray, out r))
            {
                // Explorer is restarting, or there is no shell at all: pretend a taskbar of the
                // usual height runs along the bottom of the primary screen.
                Rectangle screen = Screen.PrimaryScreen.Bounds;
                int height = (int)Math.Round(48 * scale);
                info.Bar = new Rectangle(screen.Left, screen.Bottom - height, screen.Width, height);
                info.Horizontal = true;
                info.RightLimit = info.Bar.Right;
                return info;
            }
            info.Bar = Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
            info.Horizontal = info.Bar.Width >= info.Bar.Height;
            info.RightLimit = info.Bar.Right;
            // The clock and tray icons; without them the strip may run to the bar's end.
            IntPtr notify = FindWindowEx(tray, IntPtr.Zero, "TrayNotifyWnd", null);
            if (notify != IntPtr.Zero && Native.GetWindowRect(notify, out r) && r.Left > info.Bar.Left)
                info.RightLimit = r.Left;
            return info;
        }
    }
}
