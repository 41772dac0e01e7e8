using System;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace Agent.Interface
{
    /// <summary>
    /// The program's icon in the system tray. Add shows it with the given icon handle, or with
    /// the main form's icon when the handle is empty; a click on it raises Click.
    /// </summary>
    public class MyNotifyIcon
    {
        public event EventHandler Click;

        private NotifyIcon icon;

        public MyNotifyIcon()
        {
        }

        public void Add(IntPtr hIcon)
        {
            Remove();
            icon = new NotifyIcon();
            if (hIcon != IntPtr.Zero)
                icon.Icon = Icon.FromHandle(hIcon);
            else if (Global.MainForm != null)
                icon.Icon = Global.MainForm.Icon;
            if (Global.MainForm != null) icon.Text = Global.MainForm.Text;
            icon.Click += new EventHandler(icon_Click);
            icon.Visible = true;
        }

        public void Remove()
        {
            if (icon == null) return;
            icon.Visible = false;
            icon.Dispose();
            icon = null;
        }

        private void icon_Click(object sender, EventArgs e)
        {
            if (Click != null) Click(this, e);
        }
    }
}
