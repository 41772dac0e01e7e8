using System;
using System.Collections;
using System.Drawing;
using System.Text;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Text item: the value's text wrapped at the view width. "&lt;b&gt;" and "&lt;/b&gt;" switch bold,
    /// "&lt;br&gt;" and line breaks start a new line, and &amp;amp; &amp;lt; &amp;gt; &amp;quot; &amp;#39; are decoded.
    /// Every line ends with an empty block that fills it up to the right edge. With cutLines set a
    /// line is cut at the right edge instead of wrapped.
    /// </summary>
    public class fenlerenViewTemplateString : fenlerenViewTemplate
    {
        public bool cutLines = false;

        // layout state of LayoutText
        private ArrayList _res;
        private ArrayList _line = new ArrayList();
        private fenlerenViewBlock _run;
        private int _x, _left, _right, _line_height, _hoffset;
        private bool _wrap, _bold;
        private object _owner;
        private fenlerenViewFontCollection _fonts;

        public fenlerenViewTemplateString()
        {
        }

        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            if (values.Length == 0 || values[0] == null) return coll;
            foreach (fenlerenViewBlock b in LayoutText(values[0].ToString(), 0, _width, !cutLines, null, fonts, 0))
                coll.Add(b);
            return coll;
        }

        /// <summary>
        /// Recognises an inline image at text[pos]. Returns the length of its code (0 = none) and
        /// the image block made by NewImage.
        /// </summary>
        protected virtual int MatchImage(string text, int pos, fenlerenViewFontCollection fonts, out fenlerenViewBlock img)
        {
            img = null;
            return 0;
        }

        /// <summary>
        /// Image block showing the src cell of the view's Images, with code as its text.
        /// </summary>
        protected fenlerenViewBlock NewImage(Rectangle src, string code)
        {
            fenlerenViewBlock b = NewBlock(fenlerenViewBlockType.Image);
            b.ImageRectangle = src;
            b.ClientRectangle = new Rectangle(0, 0, src.Width, src.Height);
            b.Text = code;
            return b;
        }

        /// <summary>
        /// Lays text out between left and right and returns its blocks, line by line.
        /// </summary>
        protected ArrayList LayoutText(string text, int left, int right, bool wrap, object owner, fenlerenViewFontCollection fonts, int hoffset)
        {
            _res = new ArrayList();
            _line.Clear();
            _run = null;
            _left = left;
            _x = left;
            _right = right;
            _wrap = wrap;
            _owner = owner;
            _fonts = fonts;
            _hoffset = hoffset;
            _bold = false;
            _line_height = fonts.LineHeight;

            StringBuilder word = new StringBuilder();
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                if (c == '<' && IsAt(text, i, "<b>"))
                {
                    AddWord(word);
                    _bold = true;
                    i += 3;
                    continue;
                }
                if (c == '<' && IsAt(text, i, "</b>"))
                {
                    AddWord(word);
                    _bold = false;
                    i += 4;
                    continue;
                }
                if (c == '<' && IsAt(text, i, "<br>"))
                {
                    AddWord(word);
                    NewLine();
                    i += 4;
                    continue;
                }
                if (c == '\n')
                {
                    AddWord(word);
                    NewLine();
                    i++;
                    continue;
                }
                if (c == '\r')
                {
                    i++;
                    continue;
                }
                if (c == ' ')
                {
                    AddWord(word);
                    AddText(" ");
                    i++;
                    continue;
                }
                fenlerenViewBlock img;
                int n = MatchImage(text, i, fonts, out img);
                if (n > 0)
                {
                    AddWord(word);
                    AddImage(img);
                    i += n;
                    continue;
                }
                if (c == '&')
                {
                    n = AppendEntity(text, i, word);
                    if (n > 0)
                    {
                        i += n;
                        continue;
                    }
                }
                word.Append(c);
                i++;
            }
            AddWord(word);
            FinishLine();
            return _res;
        }

        private static bool IsAt(string text, int pos, string code)
        {
            return string.Compare(text, pos, code, 0, code.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        private static string[] entities = { "&amp;", "&", "&lt;", "<", "&gt;", ">", "&quot;", "\"", "&#39;", "'" };

        private static int AppendEntity(string text, int pos, StringBuilder word)
        {
            for (int i = 0; i < entities.Length; i += 2)
            {
                if (string.CompareOrdinal(text, pos, entities[i], 0, entities[i].Length) == 0)
                {
                    word.Append(entities[i + 1]);
                    return entities[i].Length;
                }
            }
            return 0;
        }

        protected fenlerenViewBlock NewBlock(fenlerenViewBlockType type)
        {
            fenlerenViewBlock b = new fenlerenViewBlock();
            b.Type = type;
            b.owner = _owner;
            b.HOffset = _hoffset;
            b.ForeColor = _forecolor;
            b.BackColor = _backcolor;
            b.font = _bold ? _fonts.Bold : _fonts.Normal;
            return b;
        }

        private void AddWord(StringBuilder word)
        {
            if (word.Length == 0) return;
            AddText(word.ToString());
            word.Length = 0;
        }

        private void AddText(string piece)
        {
            int w = _fonts.Measure(piece, _bold);
            bool space = piece == " ";
            // A space never wraps: at the end of a line it stays in the line's text, cut off.
            if (_wrap && _x + w > _right && _x > _left && !space) NewLine();
            if (_x >= _right && !space) return;
            if (_x + w > _right)
            {
                if (_wrap && piece.Length > 1)
                {
                    // A word longer than the whole line is broken where it reaches the edge.
                    int k = piece.Length - 1;
                    while (k > 1 && _x + _fonts.Measure(piece.Substring(0, k), _bold) > _right) k--;
                    AddText(piece.Substring(0, k));
                    NewLine();
                    AddText(piece.Substring(k));
                    return;
                }
                w = Math.Max(0, _right - _x);
            }
            if (_run == null || _run.font != (_bold ? _fonts.Bold : _fonts.Normal))
            {
                _run = NewBlock(fenlerenViewBlockType.Text);
                _run.ClientRectangle = new Rectangle(_x, 0, 0, 0);
                _line.Add(_run);
            }
            _run.Text += piece;
            _run.ClientRectangle.Width += w;
            _x += w;
        }

        private void AddImage(fenlerenViewBlock img)
        {
            int w = img.ClientRectangle.Width;
            if (_wrap && _x + w > _right && _x > _left) NewLine();
            if (_x + w > _right) return;
            img.ClientRectangle.X = _x;
            _x += w;
            if (img.ClientRectangle.Height + 2 > _line_height) _line_height = img.ClientRectangle.Height + 2;
            _line.Add(img);
            _run = null;
        }

        private void NewLine()
        {
            FinishLine();
            _x = _left;
            _line_height = _fonts.LineHeight;
        }

        /// <summary>
        /// Closes the line with the filler block and gives all its blocks the line's height, icons
        /// centred in it.
        /// </summary>
        private void FinishLine()
        {
            fenlerenViewBlock filler = NewBlock(fenlerenViewBlockType.Text);
            filler.ClientRectangle = new Rectangle(_x, 0, Math.Max(0, _right - _x), 0);
            _line.Add(filler);
            foreach (fenlerenViewBlock b in _line)
            {
                if (b.Type == fenlerenViewBlockType.Image)
                    b.OffsetTop = (_line_height - b.ClientRectangle.Height) / 2;
                b.ClientRectangle.Height = _line_height;
                _res.Add(b);
            }
            _line.Clear();
            _run = null;
        }
    }
}
