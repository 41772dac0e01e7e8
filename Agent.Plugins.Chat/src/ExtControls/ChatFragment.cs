using System;

namespace ExtControls
{
    /// <summary>
    /// One laid-out piece of a ChatItem's text: a word (with the spaces after it) or a smiley,
    /// placed relative to the item's top.
    /// </summary>
    public class ChatFragment
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;
        /// <summary>
        /// Top and height of the line the piece sits on.
        /// </summary>
        public int LineY;
        public int LineHeight;
        /// <summary>
        /// Position and length of the piece in ChatItem.Text.
        /// </summary>
        public int Start;
        public int Length;
        /// <summary>
        /// Index in ChatSmilesData, or -1 for text.
        /// </summary>
        public int Smile = -1;
        /// <summary>
        /// The address when the piece is a link, otherwise null.
        /// </summary>
        public string Link;
    }
}
