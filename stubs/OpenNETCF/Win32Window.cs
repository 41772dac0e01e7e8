// Stand-in for OpenNETCF.Win32.Win32Window: a native window handle. On this host the handle is
// the Windows Forms control's, and SetForegroundWindow brings that control's form to the front.
using System;
using System.Windows.Forms;

namespace OpenNETCF.Win32
{
    public class Win32Window
    {
        private IntPtr handle;

        private Win32Window(IntPtr handle)
        {
            this.handle = handle;
        }

        public static Win32Window FromControl(Control control)
        {
            return new Win32Window(control.Handle);
        }

        public static explicit operator IntPtr(Win32Window window)
        {
            return window.handle;
        }

        public static bool SetForegroundWindow(IntPtr hWnd)
        {
            Control c = Control.FromHandle(hWnd);
            if (c == null) return false;
            Form f = c.FindForm();
            if (f == null) return false;
            if (f.WindowState == FormWindowState.Minimized) f.WindowState = FormWindowState.Normal;
            f.Show();
            f.BringToFront();
            f.Activate();
            return true;
        }
    }
}
