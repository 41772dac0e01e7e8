using System;
using System.Windows.Forms;

namespace dalreNor.Controls
{
    /// <summary>
    /// Button of the system ToolBar used by the Standart toolbar.
    /// </summary>
    public class gsToolBarButton : ToolBarButton, ImgsToolbarButton
    {
        public gsToolBarButton()
        {
        }

        public void Refresh()
        {
            if (Parent != null)
                Parent.Invalidate();
        }
    }
}
