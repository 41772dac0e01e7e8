/*
 * Shows a toolbar strip along the bottom edge of a parent control and keeps its size in step with
 * the parent's resizes. Buttons added through Add or Insert are mirrored as items drawn with the
 * one toolbar template. After each refresh, any width the buttons leave free is filled with an
 * image block. Clicking that block shows or hides the on-screen keyboard. Clicking a button block
 * either opens its drop-down menu above the strip or raises ButtonClick.
 */
using System;
using System.Collections.Generic;
using OpenNETCF;
using OpenNETCF.Win32;
using OpenNETCF.WindowsCE;
using OpenNETCF.Windows.Forms;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using dalreNor.Core;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewToolbar : fenlerenView
    {
        #region System_32
        /// <summary>
        /// Windows CE imports. The only caller is the keyboard toggle, which uses them to find the
        /// input panel's button window and move it.
        /// </summary>
        [DllImport("coredll.dll")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("coredll.dll")]
        public static extern IntPtr MoveWindow(IntPtr HWND, Int32 x, Int32 y, Int32 width, Int32 height, Boolean repaint);
        #endregion

        public event EventHandler ButtonClick;
        /// <summary>
        /// Input panel wrapper. The filler block reads and sets its Visible.
        /// </summary>
        Sip sip = new Sip();
        private List<fenlerenViewToolbarButton> _buttons = new List<fenlerenViewToolbarButton>();
        fenlerenViewToolbarPosition _position;
        Control _parent;
        
        /// <summary>
        /// Order matters here. The strip is sized and attached to the parent first, because the
        /// template below copies this.Width and Height.
        /// </summary>
        public fenlerenViewToolbar(Control parent, fenlerenViewToolbarPosition position)
        {
            _parent = parent;
            _position = position;

            DefaultFont = Font;
            InitComponent(false, true);
            // Sizes the strip now, since the Resize handler attached on the next line only fires
            // on later parent resizes.
            _parent_Resize(this, null);
            _parent.Resize += new EventHandler(this._parent_Resize);
            _parent.Controls.Add(this);

            fenlerenViewTemplateToolbar tToolbar = new fenlerenViewTemplateToolbar();

            tToolbar.SetWidth(this.Width);
            tToolbar.DefaultFont = this.DefaultFont;
            tToolbar.BackColor = Color.Silver;
            tToolbar.PHeight = Height;
            // This becomes templates[0]. Add and Insert copy its colors into each new item.
            this.templates.Add(tToolbar);

            DefaultBackColor = Color.Silver;
            TopPaintOffset = 0;

            OnAfterRefreshItems += new EventHandler(this.fenlerenViewToolbar_OnAfterRefreshItems);
            BlockClick += new fenlerenViewOnClick(fenlerenViewToolbar_BlockClick);
        }

        void fenlerenViewToolbar_BlockClick(object sender, fenlerenViewClickData eventdata)
        {
            // Only the filler block added in fenlerenViewToolbar_OnAfterRefreshItems has no owner.
            // Clicking it toggles the keyboard instead of acting as a button.
            if (eventdata.block.owner == null)
            {
                // If the keyboard is showing, a click only hides it and leaves the keyboard button
                // window where it is.
                if (sip.Visible)
                {
                    sip.Visible = false;
                    return;
                }

                IntPtr sipHandle = FindWindow("MS_SIPBUTTON", null);

                // Reached only while the keyboard is hidden, so this line always shows it.
                sip.Visible = !sip.Visible;

                // FindWindow returns IntPtr.Zero when no window of that class exists. In that case
                // the keyboard is shown but its button is not moved.
                if (sipHandle != IntPtr.Zero)
                {
                    // Places the 30x30 button at the strip's right end. For example, Width 240,
                    // screen height 320 and toolbar height 26 give a window at (210, 294).
                    int x = Width - 30;
                    int y = Screen.PrimaryScreen.Bounds.Height - Height;
                    int width = 30;
                    int height = 30;
                    MoveWindow(sipHandle, x, y, width, height, false);
                }
            }
            else
            {
                fenlerenViewToolbarButton btn = (fenlerenViewToolbarButton)eventdata.block.owner;

                if (btn.DropDownMenu != null)
                {
                    // Estimates the menu height as one MenuHeight per item, and shows the menu that
                    // far above the toolbar (the point is relative to it). For example, 23 x 4
                    // items = 92.
                    int h = SystemInformationEx.MenuHeight;
                    h *= btn.DropDownMenu.MenuItems.Count;
                    Point p = new Point(eventdata.block.ClientRectangle.Left, -h);
                    btn.DropDownMenu.Show(this, p);
                }
                else
                {
                    if (ButtonClick != null)
                        ButtonClick(btn, null);
                }
            }
        }

        /// <summary>
        /// Sums the widths of all current blocks, then appends a filler block over whatever width
        /// is left on the right, so the strip's empty area can still be clicked.
        /// </summary>
        void fenlerenViewToolbar_OnAfterRefreshItems(object sender, EventArgs e)
        {
            int buttonswidth = 0;
            for (int i = 0; i < blocks.Count; i++)
            {
                buttonswidth += blocks[i].ClientRectangle.Width;
            }

            // For example, with Width 240, buttons totalling 200, icoSize 16 and Height 26, the
            // filler is (200, 0, 40, 26). Its image source is (240, 16, 16, 16), OffsetLeft is 40
            // - 16 - 2 = 22 and OffsetTop is 5. Nothing is added when the buttons fill or overflow
            // the width.
            if (buttonswidth < Width)
            {
                fenlerenViewBlock tBlock = new fenlerenViewBlock();
                tBlock.Type = fenlerenViewBlockType.Image;
                tBlock.ClientRectangle = new Rectangle(buttonswidth, 0, Width - buttonswidth, Height);

                int icoSize = Global.Config.settings_vgamode ? 32 : 16;

                tBlock.ImageRectangle = new Rectangle(15 * icoSize, icoSize, icoSize, icoSize);
                tBlock.OffsetLeft = tBlock.ClientRectangle.Width - icoSize - (icoSize / 8);
                tBlock.OffsetTop = (Height - icoSize) / 2;
                blocks.Add(tBlock);
            }
        }

        /// <summary>
        /// Detaches from the parent on finalization. Removing a freshly built delegate works
        /// because delegates compare equal by target and method.
        /// </summary>
        ~fenlerenViewToolbar()
        {
            _parent.Controls.Remove(this);
            _parent.Resize -= new EventHandler(this._parent_Resize);
            base.Dispose();
        }

        private void _parent_Resize(object sender, EventArgs e)
        {
            // For example, a MenuHeight of 23 gives a 26-pixel strip. On a 240x320 parent that is
            // Rectangle(0, 294, 240, 26).
            int height = SystemInformationEx.MenuHeight + 3;

            Rectangle position;
            // Both branches lay the strip across the parent's full width at its bottom edge.
            switch (this._position)
	        {
                case fenlerenViewToolbarPosition.Bottom:
                    position = new Rectangle(0, this._parent.Height - height, this._parent.Width, height);
                    break;
                default:
                    position = new Rectangle(0, this._parent.Height - height, this._parent.Width, height);
                    break;
	        }

            SetSize(position);
        }

        public List<fenlerenViewToolbarButton> Items
        {
            get { return _buttons; }
        }
                
        /// <summary>
        /// Read-only access by position. An index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException from the list.
        /// </summary>
        public fenlerenViewToolbarButton this[int index]
        {
            get
            {
                return _buttons[index];
            }
        }

        public void Add(fenlerenViewToolbarButton button)
        {
            // Setting owner lets fenlerenViewToolbarButton.Refresh reach this toolbar. _buttons and
            // items must stay index-aligned, so add through Add/Insert, not through Items.
            button.owner = this;
            _buttons.Add(button);

            fenlerenViewItem item = new fenlerenViewItem(button, 0);
            item.BackColor = templates[0].BackColor;
            item.ForeColor = templates[0].ForeColor;
            items.Add(item);
        }

        /// <summary>
        /// position must be valid for both lists at once, from 0 to Count, so that _buttons and
        /// items stay aligned. The item colors are copied from the template at the moment of
        /// insertion.
        /// </summary>
        public void Insert(int position, fenlerenViewToolbarButton button)
        {
            button.owner = this;
            _buttons.Insert(position, button);

            fenlerenViewItem item = new fenlerenViewItem(button, 0);
            item.BackColor = templates[0].BackColor;
            item.ForeColor = templates[0].ForeColor;
            items.Insert(position, item);
        }
    }
}
