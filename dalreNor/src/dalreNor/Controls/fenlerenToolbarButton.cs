/*
 * Describes a toolbar button apart from the control that shows it. Once fenlerenToolbar sets
 * owner, ImageIndex and Visible write through to that native button; before that they are only
 * stored here.
 */
using System;

namespace dalreNor.Controls
{
    public class fenlerenToolbarButton
    {
        public dalreNorToolBarButtonType ButtonType;
       
        /// <summary>
        /// -1 means no image set. In that case fenlerenToolbar.Add with an image index fills it
        /// from Global.Images for the standard toolbar.
        /// </summary>
        private int image_index = -1;
        public int ImageIndex
        {
            set
            {
                image_index = value;
                if (owner != null)
                {
                    owner.ImageIndex = image_index;
                    owner.Refresh();
                }
            }
            get
            {
                return image_index;
            }
        }

        // The state until the button has an owner (Insert hands it on).
        private bool visible = true;
        /// <summary>
        /// Once the button has an owner, this reads the native button's state, so changes made
        /// directly on it show here.
        /// </summary>
        public bool Visible
        {
            get
            {
                if (owner == null)
                    return visible;
                else
                    return owner.Visible;
            }
            set
            {
                visible = value;
                if (owner != null)
                    owner.Visible = value;
            }
        }
        public System.Windows.Forms.ContextMenu DropDownMenu;

        public string SectionName = string.Empty;
        public string FunctionName = string.Empty;

        public ImgsToolbarButton owner;
        public System.EventHandler OnClick;
        public string ToolTipText = string.Empty;
        public fenlerenToolbarButton()
        {
        }
        
    }
    
}
