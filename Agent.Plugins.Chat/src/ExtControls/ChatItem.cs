using System;
using System.Drawing;
using System.Collections;

namespace ExtControls
{
    /// <summary>
    /// One entry of a ChatControl: an optional header line (nick, time) and the text, with its
    /// colors. The owner fills it; the control lays it out.
    /// </summary>
    public class ChatItem
    {
        public string Header = string.Empty;
        public string Text = string.Empty;
        public Color HeaderColor = Color.Gray;
        public Color TextColor = Color.Black;
        public Color BackColor = Color.White;
        /// <summary>
        /// Continues the previous entry: no delimiter line is drawn above it.
        /// </summary>
        public bool Joined = false;
        public object Tag;

        /// <summary>
        /// Layout, set by ChatControl: offset from the top of the text, height, and the pieces.
        /// </summary>
        public int Top;
        public int Height;
        public ArrayList Fragments = new ArrayList();
    }
}
