using System;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Handler for click notifications of the view; the details come in a fenlerenViewClickData.
    /// </summary>
    public delegate void fenlerenViewOnClick(object sender, fenlerenViewClickData eventdata);
}
