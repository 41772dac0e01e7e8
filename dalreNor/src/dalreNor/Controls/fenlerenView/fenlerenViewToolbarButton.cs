using System;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// On click, a button shows its DropDownMenu if it has one; otherwise the toolbar raises
    /// ButtonClick with this button as sender. owner is set by fenlerenViewToolbar.Add and Insert.
    /// </summary>
    public class fenlerenViewToolbarButton : ImgsToolbarButton
    {
        public dalreNorToolBarButtonType ButtonType;
        public ContextMenu DropDownMenu;
        public fenlerenViewToolbar owner;

        private int _ImageIndex;
        private object tag;                
        private bool _visible = true;

        public string SectionName = String.Empty;
        public string FunctionName = String.Empty;

        public bool Visible
        {
            get
            {
                return _visible;
            }
            set
            {
                _visible = value;
            }
        }

        public int ImageIndex
        {
            get
            {
                return _ImageIndex;
            }
            set
            {
                _ImageIndex = value;
            }
        }

        public void Refresh()
        {
            // Does nothing until the button is on a toolbar. Once it is, the whole toolbar relays
            // its items.
            if (owner!=null)
                owner.ForceRefreshItems();
        }

        public object Tag
        {
            get
            {
                return tag;
            }
            set
            {
                tag = value;
            }
        }
    }
}
