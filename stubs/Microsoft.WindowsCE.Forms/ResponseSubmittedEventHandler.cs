// Stand-in for Microsoft.WindowsCE.Forms.ResponseSubmittedEventHandler.
using System;

namespace Microsoft.WindowsCE.Forms
{
    public delegate void ResponseSubmittedEventHandler(object sender, ResponseSubmittedEventArgs e);
}
