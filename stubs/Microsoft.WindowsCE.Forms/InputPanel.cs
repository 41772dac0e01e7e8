// Stand-in for Microsoft.WindowsCE.Forms.InputPanel (the handheld's soft keyboard, SIP).
// This host has a real keyboard and no soft one: the panel keeps the Enabled state it is
// given, raises EnabledChanged when it changes, and covers no part of the screen.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public class InputPanel
    {
        public event EventHandler EnabledChanged;

        private bool enabled = false;

        public InputPanel()
        {
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (enabled == value) return;
                enabled = value;
                if (EnabledChanged != null) EnabledChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The panel's rectangle on the screen: a zero-height strip at the bottom of the screen.
        /// </summary>
        public Rectangle Bounds
        {
            get
            {
                Rectangle s = Screen.PrimaryScreen.Bounds;
                return new Rectangle(s.Left, s.Bottom, s.Width, 0);
            }
        }
    }
}
