using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
    /// <summary>
    /// Tab control of the main form: a strip of captions (at the bottom, or on top with TabOnTop)
    /// and one visible page, the selected item. A caption shows the item's icon from TabIcons and
    /// at most maxTabCaptionLength characters; flashing captions blink.
    /// </summary>
    public class fenlerenTab : Control
    {
        /// <summary>
        /// Both events pass the newly selected item as sender. BeforeSelectedIndexChanged fires
        /// while the old page is still shown and SelectedIndex still holds the old value.
        /// </summary>
        public event SelectedHandler SelectedIndexChanged;
        public event SelectedHandler BeforeSelectedIndexChanged;

        public fenlerenBitmap TabIcons;
        public Color SelectedTabColor = Color.White;
        /// <summary>
        /// Zero or a negative value turns truncation off.
        /// </summary>
        public int maxTabCaptionLength = 15;

        private ArrayList items = new ArrayList();
        /// <summary>
        /// -1 while there are no items; AddItem selects index 0 as soon as the first item arrives.
        /// </summary>
        private int selected = -1;
        private bool tab_on_top = false;
        private Timer flash_timer;
        private bool flash_state = false;

        public fenlerenTab()
        {
            // All drawing happens in OnPaint into a back buffer, so the strip can be repainted on
            // every flash tick without flicker.
            this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.DoubleBuffer, true);
            flash_timer = new Timer();
            // The flash state flips once per tick, so a flashing caption completes one on/off
            // cycle every second.
            flash_timer.Interval = 500;
            flash_timer.Tick += new EventHandler(flash_timer_Tick);
            flash_timer.Enabled = true;
        }

        public bool TabOnTop
        {
            get { return tab_on_top; }
            set
            {
                tab_on_top = value;
                // Pages move to the other side of the strip, so every page must be laid out again.
                LayoutItems();
            }
        }

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>
        /// Same value as Count.
        /// </summary>
        public int ItemsCount()
        {
            return items.Count;
        }

        public fenlerenTabItem GetItem(int index)
        {
            return (fenlerenTabItem)items[index];
        }

        /// <summary>
        /// The sheet of page index.
        /// </summary>
        public Panel this[int index]
        {
            get { return GetItem(index).tabsheet; }
        }

        public fenlerenTabItem AddItem(string caption, Color color)
        {
            // New pages start hidden and sized to the page area; only the selected page is ever
            // made visible.
            fenlerenTabItem item = new fenlerenTabItem(this);
            item.Text = caption;
            item.BackColor = color;
            item.tabsheet.BackColor = color;
            item.Visible = false;
            item.Bounds = PageRectangle;
            items.Add(item);
            this.Controls.Add(item);
            // Only the first added item becomes selected; later ones stay in the background.
            if (selected == -1) SelectedIndex = 0;
            Invalidate();
            return item;
        }

        public void RemoveItem(fenlerenTabItem item)
        {
            int index = items.IndexOf(item);
            if (index >= 0) RemoveItem(index);
        }

        /// <summary>
        /// Removing the selected page selects the one before it (or the next one when it was the
        /// first).
        /// </summary>
        public void RemoveItem(int index)
        {
            if (index < 0 || index >= items.Count) return;
            fenlerenTabItem item = GetItem(index);
            if (index == selected)
            {
                // With the last item gone there is nothing to select; selected is reset directly,
                // so no selection events fire.
                if (items.Count == 1)
                    selected = -1;
                else
                    SelectedIndex = (index > 0) ? index - 1 : 1;
            }
            items.RemoveAt(index);
            // Items after the removed one shift down by one. Example: removing index 0 while it
            // was selected first moves the selection to 1, which becomes 0 here.
            if (selected > index) selected--;
            this.Controls.Remove(item);
            // The tab owns its items: a removed item is disposed, so callers must not reuse it.
            item.Dispose();
            Invalidate();
        }

        public int SelectedIndex
        {
            get { return selected; }
            set
            {
                // Out-of-range values and re-selecting the current page are ignored and raise no
                // events.
                if (value < 0 || value >= items.Count || value == selected) return;
                fenlerenTabItem item = GetItem(value);
                if (BeforeSelectedIndexChanged != null) BeforeSelectedIndexChanged(item, EventArgs.Empty);
                fenlerenTabItem old = Selected;
                selected = value;
                // The new page is shown and brought to front before the old one is hidden, so some
                // page is visible at every step.
                item.Visible = true;
                item.BringToFront();
                if (old != null && old != item) old.Visible = false;
                Invalidate();
                if (SelectedIndexChanged != null) SelectedIndexChanged(item, EventArgs.Empty);
            }
        }

        public fenlerenTabItem Selected
        {
            get
            {
                if (selected < 0 || selected >= items.Count) return null;
                return GetItem(selected);
            }
            set
            {
                int index = items.IndexOf(value);
                if (index >= 0) SelectedIndex = index;
            }
        }

        /// <summary>
        /// Strip height: the icon size or the caption font, whichever is taller, plus a border.
        /// </summary>
        private int StripHeight
        {
            get
            {
                int h = this.Font.Height;
                // Example: Font.Height 13 and 16-pixel icons give a strip of 22 pixels.
                if (TabIcons != null && TabIcons.ImageSize > h) h = TabIcons.ImageSize;
                return h + 6;
            }
        }

        private Rectangle PageRectangle
        {
            get
            {
                int sh = StripHeight;
                // Clamped so a control shorter than the strip gets an empty page instead of a
                // negative height.
                int h = Math.Max(0, this.ClientRectangle.Height - sh);
                if (tab_on_top) return new Rectangle(0, sh, this.ClientRectangle.Width, h);
                return new Rectangle(0, 0, this.ClientRectangle.Width, h);
            }
        }

        private Rectangle StripRectangle
        {
            get
            {
                int sh = StripHeight;
                if (tab_on_top) return new Rectangle(0, 0, this.ClientRectangle.Width, sh);
                return new Rectangle(0, Math.Max(0, this.ClientRectangle.Height - sh), this.ClientRectangle.Width, sh);
            }
        }

        private void LayoutItems()
        {
            Rectangle r = PageRectangle;
            foreach (fenlerenTabItem item in items)
                item.Bounds = r;
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutItems();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            LayoutItems();
        }

        private string Caption(fenlerenTabItem item)
        {
            string text = item.Text == null ? string.Empty : item.Text;
            if (maxTabCaptionLength > 0 && text.Length > maxTabCaptionLength)
                text = text.Substring(0, maxTabCaptionLength);
            return text;
        }

        /// <summary>
        /// Caption rectangles in page order. Each tab is as wide as its icon and text; when they
        /// do not fit, all tabs share the width equally.
        /// </summary>
        private Rectangle[] TabRectangles(Graphics g)
        {
            Rectangle strip = StripRectangle;
            Rectangle[] res = new Rectangle[items.Count];
            int[] widths = new int[items.Count];
            int total = 0;
            for (int i = 0; i < items.Count; i++)
            {
                fenlerenTabItem item = GetItem(i);
                // The 6 pixels are 3 of padding on each side of the text, matching the tx offset
                // in OnPaint.
                int w = (int)g.MeasureString(Caption(item), this.Font).Width + 6;
                // Icon width plus a 2-pixel gap, matching the icon step in OnPaint.
                if (item.ImageIndex >= 0 && TabIcons != null && TabIcons.ImageData != null) w += TabIcons.ImageSize + 2;
                widths[i] = w;
                total += w;
            }
            int x = 0;
            for (int i = 0; i < items.Count; i++)
            {
                int w = widths[i];
                // Example: a 300-pixel strip and 4 tabs needing 400 pixels give every tab 75
                // pixels; any remainder of the division stays empty at the right.
                if (total > strip.Width && items.Count > 0) w = strip.Width / items.Count;
                res[i] = new Rectangle(x, strip.Top, w, strip.Height);
                x += w;
            }
            return res;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Rectangle strip = StripRectangle;
            using (SolidBrush back = new SolidBrush(this.BackColor))
                g.FillRectangle(back, strip);

            Rectangle[] rects = TabRectangles(g);
            for (int i = 0; i < items.Count; i++)
            {
                fenlerenTabItem item = GetItem(i);
                Rectangle r = rects[i];
                Color tabcolor = (i == selected) ? SelectedTabColor : item.BackColor;
                Color textcolor = this.ForeColor;
                // A flashing tab swaps its fill and text colors on every other tick.
                if (item.FlashEnable && flash_state)
                {
                    textcolor = tabcolor;
                    tabcolor = this.ForeColor;
                }
                using (SolidBrush b = new SolidBrush(tabcolor))
                    g.FillRectangle(b, r);
                using (Pen p = new Pen(this.ForeColor))
                    g.DrawRectangle(p, r.X, r.Y, r.Width - 1, r.Height - 1);

                int tx = r.X + 3;
                if (item.ImageIndex >= 0 && TabIcons != null && TabIcons.ImageData != null && TabIcons.ImageSize > 0)
                {
                    int size = TabIcons.ImageSize;
                    // ImageData is a sheet of square icons laid out row by row. Example: a
                    // 64-pixel-wide sheet of 16-pixel icons holds 4 per row, so ImageIndex 5 is
                    // taken from (16, 16).
                    int per_row = Math.Max(1, TabIcons.ImageData.Width / size);
                    Rectangle src = new Rectangle((item.ImageIndex % per_row) * size, (item.ImageIndex / per_row) * size, size, size);
                    g.DrawImage(TabIcons.ImageData, new Rectangle(tx, r.Y + (r.Height - size) / 2, size, size), src, GraphicsUnit.Pixel);
                    tx += size + 2;
                }
                using (SolidBrush tb = new SolidBrush(textcolor))
                {
                    // The text is clipped at the tab's right edge and centered vertically.
                    RectangleF tr = new RectangleF(tx, r.Y + (r.Height - this.Font.Height) / 2, r.Right - tx, this.Font.Height);
                    g.DrawString(Caption(item), this.Font, tb, tr);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Hit testing rebuilds the same rectangles as OnPaint, so clicks land on what is drawn
            // as long as both measure with the same font.
            using (Graphics g = this.CreateGraphics())
            {
                Rectangle[] rects = TabRectangles(g);
                for (int i = 0; i < rects.Length; i++)
                {
                    if (rects[i].Contains(e.X, e.Y))
                    {
                        SelectedIndex = i;
                        return;
                    }
                }
            }
        }

        private void flash_timer_Tick(object sender, EventArgs e)
        {
            foreach (fenlerenTabItem item in items)
            {
                if (item.FlashEnable)
                {
                    // One state shared by all tabs, toggled once per tick no matter how many items
                    // flash.
                    flash_state = !flash_state;
                    Invalidate(StripRectangle);
                    return;
                }
            }
            // With nothing flashing the state is reset, so the next caption to flash starts from
            // the unswapped colors.
            flash_state = false;
        }

        protected override void Dispose(bool disposing)
        {
            // The timer keeps ticking until it is disposed.
            if (disposing) flash_timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
