using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// What templates measure with: the view's font and its bold face, and the view's Images
    /// strip. The view fills it before every layout.
    /// </summary>
    public class fenlerenViewFontCollection
    {
        public Font Normal;
        public Font Bold;
        public Bitmap Images;
        private Bitmap _canvas = new Bitmap(1, 1);
        private Graphics _g;
        private StringFormat _format;

        public fenlerenViewFontCollection()
        {
            _g = Graphics.FromImage(_canvas);
            _format = TextFormat;
        }

        /// <summary>
        /// Format used to measure and to draw block text: no wrapping, trailing spaces counted.
        /// </summary>
        public static StringFormat TextFormat
        {
            get
            {
                StringFormat sf = (StringFormat)StringFormat.GenericTypographic.Clone();
                sf.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
                return sf;
            }
        }

        public void SetFont(Font font)
        {
            if (font == Normal) return;
            Normal = font;
            Bold = new Font(font, font.Style | FontStyle.Bold);
        }

        /// <summary>
        /// Height of one text line.
        /// </summary>
        public int LineHeight
        {
            get
            {
                return (int)Math.Ceiling(Bold.GetHeight(_g)) + 2;
            }
        }

        public int Measure(string text, bool bold)
        {
            if (text.Length == 0) return 0;
            // One pixel more: the last glyph may reach into the pixel after the measured width.
            return (int)Math.Ceiling(_g.MeasureString(text, bold ? Bold : Normal, 10000, _format).Width) + 1;
        }
    }
}
