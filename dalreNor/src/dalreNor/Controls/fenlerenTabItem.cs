using System;
using System.Drawing;
using System.Windows.Forms;

namespace dalreNor.Controls
{
    /// <summary>
    /// One page of a fenlerenTab. The item is the page area; its caption (Text), tab colour
    /// (BackColor), icon and flashing are drawn by the owning strip. Callers put their controls
    /// on tabsheet.
    /// </summary>
    public class fenlerenTabItem : Control
    {
        public delegate void ItemResizedHandler(object sender, EventArgs e);
        public event ItemResizedHandler ItemResized;

        public Panel tabsheet;

        private fenlerenTab owner;
        private int image_index = -1;
        private bool flash_enable = false;

        public fenlerenTabItem(fenlerenTab owner)
        {
            this.owner = owner;
            tabsheet = new Panel();
            tabsheet.Bounds = this.ClientRectangle;
            this.Controls.Add(tabsheet);
        }

        /// <summary>
        /// Icon in the owner's TabIcons strip; -1 draws no icon.
        /// </summary>
        public int ImageIndex
        {
            get { return image_index; }
            set
            {
                if (image_index == value) return;
                image_index = value;
                RepaintCaption();
            }
        }

        /// <summary>
        /// A flashing caption blinks until the page is selected.
        /// </summary>
        public bool FlashEnable
        {
            get { return flash_enable; }
            set
            {
                if (flash_enable == value) return;
                flash_enable = value;
                RepaintCaption();
            }
        }

        private void RepaintCaption()
        {
            if (owner != null) owner.Invalidate();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            RepaintCaption();
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            base.OnBackColorChanged(e);
            RepaintCaption();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            tabsheet.Bounds = this.ClientRectangle;
            if (ItemResized != null) ItemResized(this, EventArgs.Empty);
        }
    }
}
