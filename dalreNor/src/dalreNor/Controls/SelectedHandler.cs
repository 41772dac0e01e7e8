using System;

namespace dalreNor.Controls
{
    /// <summary>
    /// Raised by fenlerenTab before and after the selected page changes.
    /// </summary>
    public delegate void SelectedHandler(object sender, EventArgs e);
}
