using System;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Receives the selection range marks that a fenlerenViewItem sets on itself.
    /// </summary>
    public interface ImgsViewItemCollection
    {
        void SetSelStart(fenlerenViewItem item);
        void SetSelEnd(fenlerenViewItem item);
    }
}
