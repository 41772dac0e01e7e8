/*
 * Shows chat entries as coloured blocks whose colours, header and joining come from the newchat_*
 * options and the ChatPlugin opt* flags. ConfigureChat caches the colours in fields and then
 * refills every existing entry in list order. Add fills one new entry against the last entry
 * already in Items. FillItem reads only the previous entry's Tag, so each entry's joining depends
 * on the message before it, and refills must go front to back.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using dalreNor.Core;
using ExtControls;

namespace Agent.Plugins.Chat
{
    /// <summary>
    /// The "New Chat" view of a chat tab: messages as coloured blocks with an optional header of
    /// nick and time, smileys, links and delimiter lines, all set by the newchat_* options.
    /// </summary>
    public class NewChatDialog : ChatControl, ImgsChatDialogControl
    {
        /// <summary>
        /// Colour cache read by FillItem; these fields hold their values only after ConfigureChat
        /// has run.
        /// </summary>
        private Color text_color;
        private Color info_color;
        private Color sys_req_color;
        private Color inc_time_color;
        private Color inc_text_color;
        private Color inc_back_color;
        private Color inc_hback_color;
        private Color out_time_color;
        private Color out_text_color;
        private Color out_back_color;
        private Color out_hback_color;

        public NewChatDialog()
        {
            // Runs with reformat_text true, so font and smileys are set once at construction.
            ConfigureChat(true);
        }

        public void SetSmiles(ChatSmilesData data)
        {
            Smiles = data;
        }

        /// <summary>
        /// Reads the options again and shows every message with them. Font and smileys change only
        /// when reformat_text is set.
        /// </summary>
        public void ConfigureChat(bool reformat_text)
        {
            text_color = Global.Config.ReadColorValue("newchat_text_color2", Color.Black);
            info_color = Global.Config.ReadColorValue("newchat_info_color2", Color.FromArgb(0xD0D0FF));
            sys_req_color = Global.Config.ReadColorValue("newchat_sys_req_color2", Color.FromArgb(0xFFC0C0));
            inc_time_color = Global.Config.ReadColorValue("newchat_inc_time_color2", Color.Gray);
            inc_text_color = Global.Config.ReadColorValue("newchat_inc_text_color2", Color.Black);
            inc_back_color = Global.Config.ReadColorValue("newchat_inc_back_color2", Color.FromArgb(0xE6FEDE));
            inc_hback_color = Global.Config.ReadColorValue("newchat_inc_hback_color2", Color.FromArgb(0xE0E0FF));
            out_time_color = Global.Config.ReadColorValue("newchat_out_time_color2", Color.Gray);
            out_text_color = Global.Config.ReadColorValue("newchat_out_text_color2", Color.Black);
            out_back_color = Global.Config.ReadColorValue("newchat_out_back_color2", Color.FromArgb(0xF2F2F2));
            out_hback_color = Global.Config.ReadColorValue("newchat_out_hback_color2", Color.FromArgb(0xD0D0EF));

            SelColor = Global.Config.ReadColorValue("newchat_sel_color2", Color.Aqua);
            DelimColor = Global.Config.ReadColorValue("newchat_delim_color2", Color.Gray);
            UseDelim = Global.Config.ReadBoolValue("newchat_use_delim", true);
            SelectWholeMessage = Global.Config.ReadBoolValue("newchat_sel_message", false);
            // The control's background takes the incoming block colour.
            BackColor = inc_back_color;

            if (reformat_text)
            {
                // Only the size comes from the options (default 9); the current font name is kept
                // and the style is forced to Regular.
                SetChatFont(new Font(Font.Name, Global.Config.ReadIntValue("newchat_font_size", 9), FontStyle.Regular));
                UseSmiles = ChatPlugin.optUseSmiles;
            }

            // prev is taken after each FillItem call, so the first entry gets null and is never
            // joined.
            ChatItem prev = null;
            foreach (ChatItem it in Items)
            {
                FillItem(it, prev);
                prev = it;
            }
            // Layout runs once after all entries are refilled, not once per entry.
            ReLayout();
        }

        /// <summary>
        /// Sets header, colours and joining of an entry from the message it shows (its Tag) and
        /// the entry before it.
        /// </summary>
        private void FillItem(ChatItem it, ChatItem prev)
        {
            // Tag is either a message or, for plain-text notices added through AddMessage(string,
            // type), a dalreNorMessageType, which gives null here.
            dalreNorMessage msg = it.Tag as dalreNorMessage;

            // Reset so that an entry refilled by ConfigureChat keeps no header or joining from
            // earlier options.
            it.Header = string.Empty;
            it.Joined = false;
            it.TextColor = text_color;

            // Notices given as plain text: authorization requests in the request colour, the rest
            // in the info colour.
            if (msg == null)
            {
                it.BackColor = (it.Tag is dalreNorMessageType && (dalreNorMessageType)it.Tag == dalreNorMessageType.AUTHORIZATION) ? sys_req_color : info_color;
                return;
            }
            // Service messages get the info colour and return before the joining and header steps,
            // so they have no header and never join.
            if (msg.direction == dalreNorMessageDirection.Service)
            {
                it.BackColor = info_color;
                return;
            }

            // History directions count as the same side as live ones, e.g. HistOutgoing gives
            // outgoing and history both true, so the block uses out_hback_color.
            bool outgoing = msg.direction == dalreNorMessageDirection.Outgoing || msg.direction == dalreNorMessageDirection.HistOutgoing;
            bool history = msg.direction == dalreNorMessageDirection.HistIncoming || msg.direction == dalreNorMessageDirection.HistOutgoing;

            if (msg.type == dalreNorMessageType.AUTHORIZATION)
                it.BackColor = sys_req_color;
            else
            {
                it.BackColor = outgoing ? (history ? out_hback_color : out_back_color) : (history ? inc_hback_color : inc_back_color);
                it.TextColor = outgoing ? out_text_color : inc_text_color;
            }
            // The header colour is set for authorization entries too, and before the joining
            // check, so joined entries also carry it.
            it.HeaderColor = outgoing ? out_time_color : inc_time_color;

            // With concatenation on, a message that follows one from the same sender in the same
            // direction continues its block without a header of its own.
            dalreNorMessage pmsg = prev == null ? null : prev.Tag as dalreNorMessage;
            // Directions must be equal, so a live Incoming message after a HistIncoming one from
            // the same sender starts a new block; authorization messages never join.
            if (ChatPlugin.optConcatMess && pmsg != null && pmsg.direction == msg.direction &&
                pmsg.type == msg.type && msg.type != dalreNorMessageType.AUTHORIZATION &&
                pmsg.frommsg != null && msg.frommsg != null && pmsg.frommsg.DisplayName == msg.frommsg.DisplayName)
            {
                it.Joined = true;
                return;
            }

            // With nick X and time 10:15 the header is "X (10:15)"; with only one of them it is
            // that value alone, and with neither it is empty.
            string nick = (ChatPlugin.optShowNick && msg.frommsg != null) ? msg.frommsg.DisplayName : string.Empty;
            string time = (ChatPlugin.optShowTime && msg.msgtime != null) ? msg.msgtime : string.Empty;

            if (nick.Length > 0 && time.Length > 0)
                it.Header = nick + " (" + time + ")";
            else
                it.Header = nick + time;
        }

        private void Add(string text, object tag)
        {
            ChatItem it = new ChatItem();

            // Null text is stored as an empty string.
            it.Text = text == null ? string.Empty : text;
            it.Tag = tag;
            // The previous entry is the current last one in Items, so entries must be appended
            // here in display order.
            FillItem(it, Items.Count > 0 ? (ChatItem)Items[Items.Count - 1] : null);
            AddItem(it);
        }

        #region ImgsChatDialogControl
        public void InitControl(Rectangle rect)
        {
            Bounds = rect;
        }

        public Control getControl()
        {
            return this;
        }

        public void AddMessage(dalreNorMessage msg)
        {
            // Only live outgoing messages scroll; incoming and history messages leave the view
            // where it is.
            Add(msg.msgtext, msg);
            // Own messages always bring the view to the end.
            if (msg.direction == dalreNorMessageDirection.Outgoing)
                ScrollToEnd();
        }

        public void AddMessage(string msg, dalreNorMessageType type)
        {
            Add(msg, type);
        }

        public void ScrollToMessage(int msg)
        {
            ScrollToEnd();
        }

        public void ScrollView(fenlerenChatDialogScrollDirection dir)
        {
            // Scrolls by one page: Up moves back, and any other direction moves forward.
            ScrollBy(dir == fenlerenChatDialogScrollDirection.Up ? -PageHeight : PageHeight);
        }
        #endregion
    }
}
