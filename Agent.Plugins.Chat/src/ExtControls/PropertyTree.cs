using System;
using System.Drawing;
using System.Collections;
using System.Globalization;
using System.Windows.Forms;

namespace ExtControls
{
    /// <summary>
    /// A list of settings in two columns, caption and value, grouped under headers that fold
    /// away on a tap. A tap on a yes/no value turns it over; a number or a colour (as RRGGBB)
    /// is typed into a box over the value and taken on Enter or when the box loses focus.
    /// </summary>
    public class PropertyTree : Control
    {
        /// <summary>
        /// Rows in the order they were added. A header (null Key) starts a group that lasts until
        /// the next header; rows before the first header are always shown.
        /// </summary>
        private ArrayList rows = new ArrayList();
        /// <summary>
        /// The rows visible now; the one at index i is drawn at i * row_h.
        /// </summary>
        private ArrayList shown = new ArrayList();
        /// <summary>
        /// A key added twice finds the later row, while both stay in rows. An unknown key gives
        /// null, so the getters and setters then throw NullReferenceException.
        /// </summary>
        private Hashtable by_key = new Hashtable();
        private int col_caption = 1;
        private int col_value = 1;
        /// <summary>
        /// 16 until buildTree measures the font.
        /// </summary>
        private int row_h = 16;

        private VScrollBar vsb = new VScrollBar();
        private TextBox editor = new TextBox();
        private PropertyTreeRow edit_row;

        public PropertyTree()
        {
            BackColor = Color.White;
            vsb.Dock = DockStyle.Right;
            vsb.Enabled = false;
            vsb.ValueChanged += new EventHandler(vsb_ValueChanged);
            Controls.Add(vsb);

            editor.Visible = false;
            editor.KeyPress += new KeyPressEventHandler(editor_KeyPress);
            editor.LostFocus += new EventHandler(editor_LostFocus);
            Controls.Add(editor);
        }

        #region Building
        private void Add(string key, string caption, object value)
        {
            PropertyTreeRow row = new PropertyTreeRow();

            row.Key = key;
            row.Caption = caption;
            row.Value = value;
            rows.Add(row);
            if (key != null)
                by_key[key] = row;
        }

        public void addHeader(string caption)
        {
            Add(null, caption, null);
        }

        public void addInt(string key, string caption, int value)
        {
            Add(key, caption, value);
        }

        public void addBool(string key, string caption, bool value)
        {
            Add(key, caption, value);
        }

        public void addColor(string key, string caption, Color value)
        {
            Add(key, caption, value);
        }

        /// <summary>
        /// Shares the width between the caption and the value column, e.g. 3 and 4 give the
        /// captions 3/7 of it.
        /// </summary>
        public void confColWidths(int caption, int value)
        {
            col_caption = caption;
            col_value = value;
        }

        /// <summary>
        /// Shows the rows added so far.
        /// </summary>
        public void buildTree()
        {
            Graphics g = CreateGraphics();
            // Text height plus 6: 3 pixels above the text (text_top) and 3 below.
            row_h = (int)Math.Ceiling(g.MeasureString("Wg", Font).Height) + 6;
            g.Dispose();
            editor.Font = Font;
            UpdateShown();
        }

        private void UpdateShown()
        {
            bool collapsed = false;

            shown.Clear();
            foreach (PropertyTreeRow row in rows)
            {
                if (row.Key == null)
                {
                    // The latest header's state decides for each row after it.
                    collapsed = row.Collapsed;
                    shown.Add(row);
                }
                else if (!collapsed)
                    shown.Add(row);
            }
            UpdateScrollBar();
            Invalidate();
        }
        #endregion

        #region Values
        private PropertyTreeRow Row(string key)
        {
            // A value being typed counts once it is asked for.
            if (edit_row != null)
                EndEdit();
            return (PropertyTreeRow)by_key[key];
        }

        private void SetValue(string key, object value)
        {
            Row(key).Value = value;
            Invalidate();
        }

        public int getInt(string key)
        {
            // The stored type must match: getInt on a yes/no row throws InvalidCastException.
            return (int)Row(key).Value;
        }

        public bool getBool(string key)
        {
            return (bool)Row(key).Value;
        }

        public Color getColor(string key)
        {
            return (Color)Row(key).Value;
        }

        public void setInt(string key, int value)
        {
            SetValue(key, value);
        }

        public void setBool(string key, bool value)
        {
            SetValue(key, value);
        }

        public void setColor(string key, Color value)
        {
            SetValue(key, value);
        }

        private static string ColorText(Color c)
        {
            // Six hex digits with no alpha, e.g. (255, 128, 0) gives "FF8000".
            return c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2");
        }
        #endregion

        #region Editing
        private void StartEdit(PropertyTreeRow row, Rectangle cell)
        {
            edit_row = row;
            editor.Text = (row.Value is Color) ? ColorText((Color)row.Value) : row.Value.ToString();
            editor.Bounds = cell;
            editor.Visible = true;
            editor.Focus();
            // Selected, so typing replaces the old value.
            editor.SelectAll();
        }

        /// <summary>
        /// Takes the typed value; text that does not parse leaves the old value.
        /// </summary>
        private void EndEdit()
        {
            PropertyTreeRow row = edit_row;

            if (row == null)
                return;
            // Cleared before the box is hidden: hiding a focused box can raise LostFocus, which
            // calls EndEdit again and then returns at once.
            edit_row = null;
            editor.Visible = false;
            try
            {
                if (row.Value is Color)
                {
                    // A leading '#' is allowed. "#FF8000" gives R 255, G 128, B 0; digits above
                    // the sixth are masked away, alpha is always 255, and more than eight digits
                    // overflow, which keeps the old value.
                    int v = int.Parse(editor.Text.Trim().TrimStart('#'), NumberStyles.HexNumber);
                    row.Value = Color.FromArgb((v >> 16) & 0xFF, (v >> 8) & 0xFF, v & 0xFF);
                }
                else
                    row.Value = int.Parse(editor.Text.Trim());
            }
            catch (FormatException)
            {
            }
            catch (OverflowException)
            {
            }
            Invalidate();
        }

        private void editor_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == '\r')
            {
                e.Handled = true;
                EndEdit();
            }
        }

        private void editor_LostFocus(object sender, EventArgs e)
        {
            EndEdit();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Any open edit is taken first, so a tap on another row commits it.
            EndEdit();

            // Taps below the last row find no index and are ignored.
            int index = (e.Y + ScrollPos) / row_h;
            if (index < 0 || index >= shown.Count)
                return;

            PropertyTreeRow row = (PropertyTreeRow)shown[index];
            if (row.Key == null)
            {
                row.Collapsed = !row.Collapsed;
                UpdateShown();
            }
            else if (row.Value is bool)
            {
                row.Value = !(bool)row.Value;
                Invalidate();
            }
            else
                StartEdit(row, ValueCell(index * row_h - ScrollPos));
        }
        #endregion

        #region Layout and painting
        private int AreaWidth
        {
            // The bar is hidden when not needed, so its width counts only while it is on.
            get { return ClientSize.Width - (vsb.Enabled ? vsb.Width : 0); }
        }

        private Rectangle ValueCell(int top)
        {
            // Width 210 with parts 3 and 4 puts the value column at 90.
            int left = AreaWidth * col_caption / (col_caption + col_value);
            return new Rectangle(left, top + 1, AreaWidth - left - 2, row_h - 2);
        }

        private int ScrollPos
        {
            get { return vsb.Enabled ? vsb.Value : 0; }
        }

        private void UpdateScrollBar()
        {
            int total = shown.Count * row_h;
            int h = ClientSize.Height;

            if (total <= h)
            {
                vsb.Value = 0;
                vsb.Enabled = false;
                vsb.Visible = false;
                return;
            }
            vsb.Enabled = true;
            vsb.Visible = true;
            vsb.Maximum = total - 1;
            vsb.LargeChange = Math.Max(1, h);
            vsb.SmallChange = row_h;
            if (vsb.Value > total - h)
                vsb.Value = total - h;
        }

        private void vsb_ValueChanged(object sender, EventArgs e)
        {
            // The box stays where it was placed, so after scrolling it would no longer sit over
            // its row.
            EndEdit();
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            EndEdit();
            UpdateScrollBar();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            int w = AreaWidth;
            int indent = row_h / 2;
            int scroll = ScrollPos;
            SolidBrush fore = new SolidBrush(ForeColor);
            SolidBrush header_back = new SolidBrush(Color.LightGray);
            Pen line = new Pen(Color.LightGray);
            Pen frame = new Pen(ForeColor);
            Font bold = new Font(Font.Name, Font.Size, FontStyle.Bold);

            for (int i = 0; i < shown.Count; i++)
            {
                PropertyTreeRow row = (PropertyTreeRow)shown[i];
                int top = i * row_h - scroll;
                int text_top = top + 3;

                if (top + row_h <= 0)
                    continue;
                if (top >= ClientSize.Height)
                    break;

                if (row.Key == null)
                {
                    g.FillRectangle(header_back, 0, top, w, row_h);
                    g.DrawString((row.Collapsed ? "+ " : "- ") + row.Caption, bold, fore, 2, text_top);
                    continue;
                }

                Rectangle cell = ValueCell(top);
                g.DrawLine(line, 0, top + row_h - 1, w, top + row_h - 1);
                g.DrawString(row.Caption, Font, fore, new RectangleF(indent, text_top, cell.Left - indent, row_h - 3));

                if (row.Value is bool)
                {
                    // E.g. row_h 22 gives a 14-pixel box drawn from top + 4; the two lines inside
                    // form a tick.
                    int box = row_h - 8;
                    g.DrawRectangle(frame, cell.Left, top + 4, box - 1, box - 1);
                    if ((bool)row.Value)
                    {
                        g.DrawLine(frame, cell.Left + 2, top + 4 + box / 2, cell.Left + box / 2, top + 4 + box - 3);
                        g.DrawLine(frame, cell.Left + box / 2, top + 4 + box - 3, cell.Left + box - 3, top + 6);
                    }
                }
                else if (row.Value is Color)
                {
                    SolidBrush swatch = new SolidBrush((Color)row.Value);
                    g.FillRectangle(swatch, cell.Left, top + 3, row_h * 2, row_h - 7);
                    g.DrawRectangle(frame, cell.Left, top + 3, row_h * 2, row_h - 7);
                    swatch.Dispose();
                    g.DrawString(ColorText((Color)row.Value), Font, fore, cell.Left + row_h * 2 + 4, text_top);
                }
                else
                    g.DrawString(row.Value.ToString(), Font, fore, cell.Left, text_top);
            }
            fore.Dispose();
            header_back.Dispose();
            line.Dispose();
            frame.Dispose();
            bold.Dispose();
        }
        #endregion
    }
}
