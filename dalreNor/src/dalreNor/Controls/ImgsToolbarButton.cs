using System;

namespace dalreNor.Controls
{
    /// <summary>
    /// The control-side button behind a fenlerenToolbarButton.
    /// </summary>
    public interface ImgsToolbarButton
    {
        int ImageIndex { get; set; }
        bool Visible { get; set; }
        void Refresh();
    }
}
