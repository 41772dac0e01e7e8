// Stand-in for Microsoft.WindowsCE.Forms.BalloonChangedEventHandler.
using System;

namespace Microsoft.WindowsCE.Forms
{
    public delegate void BalloonChangedEventHandler(object sender, BalloonChangedEventArgs e);
}
