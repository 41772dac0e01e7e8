// Stand-in for Microsoft.WindowsCE.Forms.BalloonChangedEventArgs: whether a Notification's
// balloon is now shown.
using System;

namespace Microsoft.WindowsCE.Forms
{
    public class BalloonChangedEventArgs : EventArgs
    {
        private bool visible;

        public BalloonChangedEventArgs(bool visible)
        {
            this.visible = visible;
        }

        public bool Visible
        {
            get { return visible; }
        }
    }
}
