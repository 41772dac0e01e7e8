/*
 * Puts one interface over two toolbar implementations: the standard ToolBar control, or the
 * app-drawn fenlerenViewToolbar, chosen once in the constructor. Each added fenlerenToolbarButton
 * is kept in Items and mirrored by a native button. The native button's Tag points back to the
 * wrapper button and it becomes that button's owner, so later image or visibility changes reach
 * the control. Clicks from either kind are mapped back through Tag and raised as ButtonClick. On
 * the standard toolbar, a button with a drop-down menu opens the menu instead.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Controls
{
    public delegate void fenlerenToolbarClick(object sender, fenlerenToolbarButton button);
    public class fenlerenToolbar
    {
        public event fenlerenToolbarClick ButtonClick;

        private Control toolbar;
        private fenlerenToolbarType _type;
        private Control parent;
        /// <summary>
        /// Hiding removes the control from the parent rather than setting its Visible flag, and
        /// showing adds it back.
        /// </summary>
        public bool Visible
        {
            get
            {
                // The setter adds or removes the control, so it is shown only while on the parent.
                return parent.Controls.Contains(toolbar) && toolbar.Visible;
            }
            set
            {
                if (value)
                    parent.Controls.Add(toolbar);
                else
                    parent.Controls.Remove(toolbar);
            }
        }
        public fenlerenToolbarType ToolbarType
        {
            get
            {
                return _type;
            }
        }
        private List<fenlerenToolbarButton> buttons = new List<fenlerenToolbarButton>();
        public List<fenlerenToolbarButton> Items
        {
            get
            {
                return buttons;
            }
        }
        /// <summary>
        /// il is used only by the Standard type and bmp only by the Custom type. The standard
        /// toolbar is added to owner here, while the custom one is given owner in its constructor.
        /// Any other type value leaves toolbar null.
        /// </summary>
        public fenlerenToolbar(fenlerenToolbarType type, Control owner, ImageList il, Bitmap bmp)
        {
            this._type = type;
            this.parent = owner;
            switch (type)
            {
                case fenlerenToolbarType.Standart:
                    toolbar = new ToolBar();
                    // The device shows it in the soft-key bar below the form's content.
                    (toolbar as ToolBar).Dock = DockStyle.Bottom;
                    (toolbar as ToolBar).ImageList = il;
                    (toolbar as ToolBar).ButtonClick += fenlerenToolbar_ButtonClickStandart;
                    owner.Controls.Add(toolbar);
                    return;
                case fenlerenToolbarType.Custom:
                    toolbar = new fenlerenViewToolbar(owner, fenlerenViewToolbarPosition.Bottom);
                    (toolbar as fenlerenViewToolbar).Images = bmp;
                    (toolbar as fenlerenViewToolbar).ButtonClick += new EventHandler(fenlerenToolbar_ButtonClickCustom);
                    return;
            }
        }
        ~fenlerenToolbar()
        {
        }
        /// <summary>
        /// Keeps Items and the native button list in the same order. Standard buttons copy the
        /// tooltip but Custom ones do not. Neither path copies Visible here, unlike Insert.
        /// </summary>
        public void Add(fenlerenToolbarButton button)
        {
            buttons.Add(button);
            switch (_type)
            {
                case fenlerenToolbarType.Standart:
                    gsToolBarButton _btn = new gsToolBarButton();
                    _btn.Tag = button;
                    _btn.ImageIndex = button.ImageIndex;
                    
                    // Mono's ToolBarButton refuses a null menu.
                    if (button.DropDownMenu != null) _btn.DropDownMenu = button.DropDownMenu;
                    _btn.ToolTipText = button.ToolTipText;
                    button.owner = _btn;
                    (toolbar as ToolBar).Buttons.Add(_btn);
                    return;
                case fenlerenToolbarType.Custom:
                    fenlerenViewToolbarButton _vbtn = new fenlerenViewToolbarButton();
                    _vbtn.Tag = button;
                    _vbtn.ImageIndex = button.ImageIndex;
                    _vbtn.DropDownMenu = button.DropDownMenu;
                    button.owner = _vbtn;
                    (toolbar as fenlerenViewToolbar).Add(_vbtn);
                    return;
            }
        }
        /// <summary>
        /// For Custom, imageindex always replaces the button's image. For Standard, imageindex is
        /// ignored; only a button still at -1 gets its image from Global.Images by FunctionName.
        /// </summary>
        public void Add(fenlerenToolbarButton button, int imageindex)
        {
            switch (_type)
            {
                case fenlerenToolbarType.Custom:
                    button.ImageIndex = imageindex;
                    break;
                case fenlerenToolbarType.Standart:
                    if (button.ImageIndex == -1)
                        button.ImageIndex = Global.Images[button.FunctionName];
                    break;
            }
            Add(button);
        }
        /// <summary>
        /// position indexes both Items and the native buttons, so it matches the same slot only
        /// while every button was added through this class.
        /// </summary>
        public void Insert(int position, fenlerenToolbarButton button)
        {
            buttons.Insert(position, button); 
            switch (_type)
            {
                case fenlerenToolbarType.Standart:
                    gsToolBarButton _btn = new gsToolBarButton();
                    _btn.Tag = button;
                    _btn.ImageIndex = button.ImageIndex;
                    
                    // Mono's ToolBarButton refuses a null menu.
                    if (button.DropDownMenu != null) _btn.DropDownMenu = button.DropDownMenu;
                    
                    _btn.Visible = button.Visible;
                    button.owner = _btn;
                    // Mono's Buttons.Insert leaves the button without its toolbar (never laid
                    // out), so the buttons from position on are added again after it.
                    ToolBar.ToolBarButtonCollection all = (toolbar as ToolBar).Buttons;
                    System.Collections.ArrayList after = new System.Collections.ArrayList();
                    // Example: native buttons A, B, C with position 1 give after = [B, C] and
                    // leave [A]. The list then becomes A, new, B, C.
                    while (all.Count > position)
                    {
                        after.Add(all[position]);
                        all.RemoveAt(position);
                    }
                    all.Add(_btn);
                    foreach (ToolBarButton b in after)
                        all.Add(b);
                    return;
                case fenlerenToolbarType.Custom:
                    fenlerenViewToolbarButton _vbtn = new fenlerenViewToolbarButton();
                    _vbtn.Tag = button;
                    _vbtn.ImageIndex = button.ImageIndex;
                    _vbtn.DropDownMenu = button.DropDownMenu;
                    _vbtn.Visible = button.Visible;
                    button.owner = _vbtn;
                    (toolbar as fenlerenViewToolbar).Insert(position,_vbtn);
                    return;
            }
        }
        void fenlerenToolbar_ButtonClickCustom(object sender, EventArgs e)
        {
            fenlerenViewToolbarButton _button = (fenlerenViewToolbarButton)sender;
            if (ButtonClick != null)
                ButtonClick(this, (fenlerenToolbarButton)_button.Tag);
        }

        /// <summary>
        /// Menu buttons open their menu and do not raise ButtonClick. Other buttons raise it with
        /// the wrapper button taken from Tag.
        /// </summary>
        void fenlerenToolbar_ButtonClickStandart(object sender, ToolBarButtonClickEventArgs e)
        {
            fenlerenToolbarButton _btn = (fenlerenToolbarButton)e.Button.Tag;
            if (_btn.DropDownMenu != null)
            {
                ToolBar tb = (ToolBar)toolbar;
                int index = 0;
                // The menu's x offset is 25 pixels for each visible button before this one; hidden
                // ones are skipped. Example: the third button with the second hidden gives index 1
                // and x = 25.
                for (int i = 0; i < tb.Buttons.Count; i++)
                {
                    if (tb.Buttons[i] == (ToolBarButton)(_btn.owner))
                        break;
                    if (tb.Buttons[i].Visible)
                        index++;
                }
                _btn.DropDownMenu.Show(tb, new System.Drawing.Point(index*25, 0));
                return;
            }
            if (ButtonClick != null)
                ButtonClick(this, _btn);
        
        }

        public int Height
        {
            get
            {
                // 25 remains only when the type matches neither case.
                int res = 25;
                switch (_type)
                {
                    case fenlerenToolbarType.Custom:
                        res = (toolbar as fenlerenViewToolbar).Height;
                        break;
                    case fenlerenToolbarType.Standart:
                        res = (toolbar as ToolBar).Bounds.Height;
                        break;

                }
                return res;
            }
        }
        public System.Drawing.Rectangle Bounds
        {
            get
            {
                return toolbar.Bounds;
            }
        }
    }
}
