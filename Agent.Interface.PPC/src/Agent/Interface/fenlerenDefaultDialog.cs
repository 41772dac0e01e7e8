/*
 * Shows chat messages in one fenlerenView, which InitControl creates on its first call and only
 * resizes and reskins on later calls, so InitControl must run before any other member uses _view.
 * Authorization messages and informational or x-status strings become single colored lines in
 * template 0, while other messages become template-2 items built from the message. Before each add
 * the dialog records whether the scroll bar sat at its end. Afterwards it scrolls to the end if
 * the reader was there or if the view's ChangePositionAfterLastScroll is false.
 */
using dalreNor.Core;
using System.Drawing;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using System.Windows.Forms;

namespace Agent.Interface
{
    /// <summary>
    /// Default chat view built on one fenlerenView. Authorization, informational and x-status lines get
    /// skin colors; other messages use the message template.
    /// </summary>
    public class fenlerenDefaultDialog : ImgsChatDialogControl
    {
        fenlerenView _view;

        /// <summary>
        /// These are only defaults: each InitControl replaces every color with its skin value and
        /// falls back to the color currently held, so after a second call the fallback is the
        /// earlier skin color.
        /// </summary>
        Color
            auth_back = Color.Red,
            auth_fore = Color.Black,
            info_back = Color.LightSkyBlue,
            info_fore = Color.Black,
            xstatus_back = Color.White,
            xstatus_fore = Color.FromArgb(32, 170, 0);

        public fenlerenDefaultDialog()
        {
            
        }

        public void InitControl(Rectangle rect)
        {
            // The zoom is 2 only in VGA mode without the forced-QVGA option, so smileys are drawn
            // 32 pixels high instead of 16.
            int vgazoom = 1;

            if (Global.Config.settings_vgamode && !(Global.Config.ReadBoolValue("interface_force_qvgamode", false)))
            {
                vgazoom = 2;
            }

            // On later calls the existing view is kept and resized, and its old background image
            // is disposed before the new one is loaded.
            if (_view == null)
            {
                _view = new fenlerenView(rect, true);
                ((_view.templates[1] as fenlerenViewTemplateStringSmileys)).ImagesHeight = 16 * vgazoom;
                _view.Font= Global.Config.SkinData.getFont("interface_msgfont");
                _view.Images = Global.Config.smileys;
                _view.AnimationEnabled = Global.Config.ReadBoolValue("interface_animate_smileys", true);
            }
            else
            {
                _view.SetSize(rect);
                if (_view.Background != null) _view.Background.Dispose();
            }

            _view.Background = Global.Config.SkinData.getImage("dialog_back");


            auth_back = Global.Config.SkinData.getColor("interface_auth_back_color", auth_back);
            auth_fore = Global.Config.SkinData.getColor("interface_auth_fore_color", auth_fore);
            info_back = Global.Config.SkinData.getColor("interface_info_back_color", info_back);
            info_fore = Global.Config.SkinData.getColor("interface_info_fore_color", info_fore);
            xstatus_back = Global.Config.SkinData.getColor("interface_xstatus_back_color", xstatus_back);
            xstatus_fore = Global.Config.SkinData.getColor("interface_xstatus_fore_color", xstatus_fore);
        }

        /// <summary>
        /// Returns null until InitControl has run.
        /// </summary>
        public Control getControl()
        {
            return _view;
        }

        public void AddMessage(dalreNorMessage msg)
        {
            // Read before the item is added, so it tells where the reader was rather than where
            // the new item left the scroll range.
            bool scrl = this.PositionIsEnd;
            fenlerenViewItem item = null;
            // Authorization lines are flattened to "time > text" with the auth colors; every other
            // message type goes through the message template.
            if (msg.type == dalreNorMessageType.AUTHORIZATION)
            item = _view.AddItem(msg.msgtime + " > " + msg.msgtext, 0, auth_fore, auth_back);
            else
            {
                item = new fenlerenViewItem(msg, 2);
                _view.AddItem(item);
            }

            if (_view.ChangePositionAfterLastScroll == false || scrl == true)
            {
                _view.ForceScrollToEnd(true);
            }


            // Outgoing messages always end at the bottom, even when the reader had scrolled up.
            if (msg.direction == dalreNorMessageDirection.Outgoing) _view.ForceScrollToEnd(true);
        }

        /// <summary>
        /// Types other than the informational group and XSTATUS add nothing.
        /// </summary>
        public void AddMessage(string msg, dalreNorMessageType type)
        {
            // Info replies and server-mail notices are shown as informational lines.
            if (type == dalreNorMessageType.INFORMATIONAL || type == dalreNorMessageType.ICQInfo || type == dalreNorMessageType.ServerMail)
            {
                AddMessage(msg, info_back, info_fore);
            }
            
            if (type == dalreNorMessageType.XSTATUS)
            {
                AddMessage(msg, xstatus_back, xstatus_fore);
            }
        }

        private void AddMessage(string msg, Color BackColor, Color ForeColor)
        {
            // Same scroll rule as the message overload: the position is taken before the line is
            // appended.
            bool scrl = PositionIsEnd;

            _view.AddItem(msg, 0, ForeColor, BackColor);

            if (_view.ChangePositionAfterLastScroll == false || scrl == true)
                _view.ForceScrollToEnd(true);
        }

        public void Clear()
        {
            // The item list is emptied directly, so the view is refreshed explicitly to redraw.
            _view.items.Clear();
            _view.ForceRefreshItems();
        }


        public string SelectedText
        {
            get { return _view.SelectedText; }
            set { _view.SelectedText = value; }
        }

        public void ScrollToMessage(int msg)
        {
            _view.ForceScrollToEnd(true);
        }

        public void ScrollView(fenlerenChatDialogScrollDirection dir)
        {
        
        }

        private bool PositionIsEnd
        {
            get
            {
                // True only when Value equals Maximum exactly; one step above the bottom counts as
                // scrolled up.
                return _view.ScrollBar.Value== _view.ScrollBar.Maximum;
            }
        }
    }
}
