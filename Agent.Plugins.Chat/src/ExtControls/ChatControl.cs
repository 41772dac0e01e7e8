using System;
using System.Drawing;
using System.Collections;
using System.Windows.Forms;

using dalreNor.Core;
using dalreNor.Controls;

namespace ExtControls
{
    /// <summary>
    /// A chat log drawn by hand: entries stacked top to bottom, words wrapped to the width,
    /// smileys (animated when their data has frame periods) and links inline, text selection by
    /// dragging, and a context menu to copy, clear and act on links.
    /// </summary>
    public class ChatControl : Control
    {
        /// <summary>
        /// These captions are read once, when a control builds its menu, so a later SetLangStrings
        /// leaves existing menus as they are.
        /// </summary>
        private static string str_copy = "Copy";
        private static string str_clear_all = "Clear all";
        private static string str_copy_link = "Copy link";
        private static string str_open_link = "Open link";
        private static string str_save_link = "Save link";

        /// <summary>
        /// Captions of the context menu of every ChatControl created afterwards.
        /// </summary>
        public static void SetLangStrings(string copy, string clear_all, string copy_link, string open_link, string save_link)
        {
            str_copy = copy;
            str_clear_all = clear_all;
            str_copy_link = copy_link;
            str_open_link = open_link;
            str_save_link = save_link;
        }

        /// <summary>
        /// Each entry's Top is the sum of the Heights before it, and total_height is the sum of all
        /// of them; AddItem and ReLayout keep this, and painting and hit tests rely on it.
        /// </summary>
        private ArrayList items = new ArrayList();

        /// <summary>
        /// The entries (ChatItem), oldest first.
        /// </summary>
        public ArrayList Items
        {
            get { return items; }
        }

        public ChatSmilesData Smiles;
        public bool UseSmiles = true;
        public bool UseDelim = true;
        public bool SelectWholeMessage = false;
        public Color DelimColor = Color.Gray;
        public Color SelColor = Color.Aqua;

        private Font bold_font;
        /// <summary>
        /// font_h and space_w stay 0 until the first layout measures them.
        /// </summary>
        private int font_h = 0;
        private int space_w = 0;
        private int pad = 2;
        private int total_height = 0;

        private VScrollBar vsb = new VScrollBar();
        private Bitmap buffer;
        private Timer anim_timer = new Timer();
        /// <summary>
        /// Set by the last paint when it drew any smiley, so the timer repaints only then.
        /// </summary>
        private bool painted_smile = false;

        // Selection from (item, char) 1 to (item, char) 2, in either order; item -1 means none.
        private int sel_item1 = -1;
        private int sel_pos1 = 0;
        private int sel_item2 = -1;
        private int sel_pos2 = 0;
        private bool selecting = false;
        private Point menu_point;

        private MenuItem mi_copy_link;
        private MenuItem mi_open_link;
        private MenuItem mi_save_link;

        public ChatControl()
        {
            vsb.Dock = DockStyle.Right;
            vsb.Enabled = false;
            vsb.ValueChanged += new EventHandler(vsb_ValueChanged);
            Controls.Add(vsb);

            SetChatFont(Font);

            anim_timer.Interval = 100;
            anim_timer.Tick += new EventHandler(anim_timer_Tick);

            ContextMenu menu = new ContextMenu();
            AddMenuItem(menu, str_copy, new EventHandler(miCopy_Click));
            AddMenuItem(menu, str_clear_all, new EventHandler(miClearAll_Click));
            mi_copy_link = AddMenuItem(menu, str_copy_link, new EventHandler(miCopyLink_Click));
            mi_open_link = AddMenuItem(menu, str_open_link, new EventHandler(miOpenLink_Click));
            mi_save_link = AddMenuItem(menu, str_save_link, new EventHandler(miSaveLink_Click));
            menu.Popup += new EventHandler(menu_Popup);
            ContextMenu = menu;
        }

        private MenuItem AddMenuItem(ContextMenu menu, string text, EventHandler handler)
        {
            MenuItem mi = new MenuItem();
            mi.Text = text;
            mi.Click += handler;
            menu.MenuItems.Add(mi);
            return mi;
        }

        public void SetChatFont(Font font)
        {
            Font = font;
            bold_font = new Font(font.Name, font.Size, FontStyle.Bold);
        }

        #region Layout
        /// <summary>
        /// The bar stays docked while disabled, so its width is always kept free, and wrapping does
        /// not change when the bar turns on.
        /// </summary>
        private int TextAreaWidth
        {
            get { return ClientSize.Width - vsb.Width; }
        }

        private int Measure(Graphics g, string text, Font font)
        {
            if (text.Length == 0)
                return 0;
            return (int)Math.Ceiling(g.MeasureString(text, font).Width);
        }

        private void MeasureFont(Graphics g)
        {
            // "Wg" has both a tall letter and one that reaches below the line, so the height
            // covers a full text line.
            font_h = (int)Math.Ceiling(g.MeasureString("Wg", Font).Height);
            // The width a space adds between two letters; MeasureString may leave out trailing
            // spaces, so they are counted with this.
            space_w = Math.Max(1, Measure(g, "x x", Font) - Measure(g, "xx", Font));
        }

        /// <summary>
        /// Lays out every entry again, e.g. after a change of width, font or smileys.
        /// </summary>
        public void ReLayout()
        {
            // Read before the heights change, since afterwards total_height no longer matches the
            // old position.
            bool at_end = AtEnd;
            int top = 0;

            if (items.Count > 0)
            {
                Graphics g = CreateGraphics();
                MeasureFont(g);
                foreach (ChatItem it in items)
                {
                    it.Top = top;
                    LayoutItem(g, it);
                    top += it.Height;
                }
                g.Dispose();
            }
            total_height = top;
            UpdateScrollBar();
            if (at_end)
                ScrollToEnd();
            anim_timer.Enabled = UseSmiles && Smiles != null && Smiles.Animated;
            Invalidate();
        }

        /// <summary>
        /// Appends an entry. The view follows it when it was showing the end before.
        /// </summary>
        public void AddItem(ChatItem it)
        {
            // Taken before total_height grows; afterwards the view would no longer count as being
            // at the end.
            bool at_end = AtEnd;
            Graphics g = CreateGraphics();

            MeasureFont(g);
            it.Top = total_height;
            LayoutItem(g, it);
            g.Dispose();

            items.Add(it);
            total_height += it.Height;
            UpdateScrollBar();
            if (at_end)
                ScrollToEnd();
            anim_timer.Enabled = UseSmiles && Smiles != null && Smiles.Animated;
            Invalidate();
        }

        private bool IsLinkAt(string s, int i)
        {
            if (i > 0 && !char.IsWhiteSpace(s[i - 1]))
                return false;
            string rest = s.Substring(i, Math.Min(8, s.Length - i)).ToLower();
            return rest.StartsWith("http://") || rest.StartsWith("https://") || rest.StartsWith("www.");
        }

        private bool SmileAt(string s, int i)
        {
            return UseSmiles && Smiles != null && Smiles.Find(s, i) >= 0;
        }

        /// <summary>
        /// Cuts the text into words (each with the spaces after it) and smileys, and wraps them
        /// to the width. A word wider than a whole line is cut where the line ends.
        /// </summary>
        private void LayoutItem(Graphics g, ChatItem it)
        {
            int left = pad;
            int right = TextAreaWidth - pad;
            // A joined entry gets no top padding (and no delimiter in OnPaint), so it reads as
            // part of the entry before it.
            int y = it.Joined ? 0 : pad;
            int x = left;
            int line_start = 0;
            string s = it.Text;
            int i = 0;

            it.Fragments.Clear();
            if (it.Header.Length > 0)
                y += (int)Math.Ceiling(g.MeasureString(it.Header, bold_font).Height);

            while (i < s.Length)
            {
                // '\r' gets no piece, so "\r\n" breaks the line once.
                if (s[i] == '\r')
                {
                    i++;
                    continue;
                }
                if (s[i] == '\n')
                {
                    // An empty line still costs a line: "a\n\nb" gives three lines, the middle one
                    // font_h high.
                    y = EndLine(it, line_start, y);
                    line_start = it.Fragments.Count;
                    x = left;
                    i++;
                    continue;
                }

                ChatFragment f = new ChatFragment();
                int word_w;
                int n = (UseSmiles && Smiles != null) ? Smiles.Find(s, i) : -1;

                f.Start = i;
                if (n >= 0)
                {
                    Size sz = Smiles.GetSize(n);
                    f.Smile = n;
                    f.Length = Smiles.GetText(n).Length;
                    f.Width = sz.Width;
                    f.Height = sz.Height;
                    word_w = f.Width;
                }
                else
                {
                    bool link = IsLinkAt(s, i);
                    // Spaces that no word leads (after a smiley) are a piece of their own, so the
                    // next word is tested from its first letter.
                    int j = s[i] == ' ' ? i : i + 1;

                    // A link runs to the next space; other words also stop where a smiley starts.
                    while (j < s.Length && !char.IsWhiteSpace(s[j]) && (link || !SmileAt(s, j)))
                        j++;
                    if (link)
                        f.Link = s.Substring(i, j - i);

                    word_w = Measure(g, s.Substring(i, j - i), Font);
                    // Binary search for the longest prefix that fits. lo starts at 1, so even one
                    // letter wider than the line is taken and the loop always moves on. mid rounds
                    // up so that lo = mid always narrows the range; rounding down would loop
                    // forever once hi = lo + 1.
                    if (word_w > right - left)
                    {
                        int lo = 1;
                        int hi = j - i;
                        while (lo < hi)
                        {
                            int mid = (lo + hi + 1) / 2;
                            if (Measure(g, s.Substring(i, mid), Font) <= right - left)
                                lo = mid;
                            else
                                hi = mid - 1;
                        }
                        // The rest of the word becomes the next piece. For a link, Link was taken
                        // before the cut, so the first piece keeps the whole address; the later
                        // pieces do not follow whitespace, so IsLinkAt rejects them.
                        j = i + lo;
                        word_w = Measure(g, s.Substring(i, lo), Font);
                    }

                    // Only ' ' is joined to a word; each space adds space_w, e.g. "ab" and three
                    // spaces is Measure("ab") + 3 * space_w.
                    int k = j;
                    while (k < s.Length && s[k] == ' ')
                        k++;
                    f.Length = k - i;
                    f.Width = word_w + (k - j) * space_w;
                    f.Height = font_h;
                }

                // Only the word's own width is tested, so trailing spaces may hang past the right
                // edge without forcing a break; x > left keeps an over-wide piece on an empty line
                // instead of leaving that line blank.
                if (x + word_w > right && x > left)
                {
                    y = EndLine(it, line_start, y);
                    line_start = it.Fragments.Count;
                    x = left;
                }
                f.X = x;
                it.Fragments.Add(f);
                x += f.Width;
                // Every text piece has Length of at least 1, so the text loop always advances.
                i += f.Length;
            }
            y = EndLine(it, line_start, y);
            // Example: no header, not joined, one line with font_h 15 and pad 2 gives Height 2 +
            // 15 + 2 = 19.
            it.Height = y + pad;
        }

        /// <summary>
        /// Closes the line that starts at fragment from: it is as high as its highest piece, and
        /// each piece is centred in it. Returns the top of the next line.
        /// </summary>
        private int EndLine(ChatItem it, int from, int y)
        {
            // Starting at font_h makes an empty line, or one of small smileys, at least one text
            // line high.
            int h = font_h;
            int i;

            for (i = from; i < it.Fragments.Count; i++)
                h = Math.Max(h, ((ChatFragment)it.Fragments[i]).Height);
            for (i = from; i < it.Fragments.Count; i++)
            {
                ChatFragment f = (ChatFragment)it.Fragments[i];
                f.LineY = y;
                f.LineHeight = h;
                f.Y = y + (h - f.Height) / 2;
            }
            return y + h;
        }

        /// <summary>
        /// Width of the first k characters of a piece.
        /// </summary>
        private int PrefixWidth(Graphics g, ChatItem it, ChatFragment f, int k)
        {
            if (k <= 0)
                return 0;
            // A smiley is all or nothing: any part of it counts as its full width.
            if (f.Smile >= 0)
                return f.Width;

            string word = it.Text.Substring(f.Start, f.Length).TrimEnd(' ');

            if (k <= word.Length)
                return Measure(g, word.Substring(0, k), Font);
            return Measure(g, word, Font) + (k - word.Length) * space_w;
        }
        #endregion

        #region Scrolling
        private int ScrollPos
        {
            get { return vsb.Enabled ? vsb.Value : 0; }
        }

        private void UpdateScrollBar()
        {
            int h = ClientSize.Height;

            if (total_height <= h)
            {
                vsb.Value = 0;
                vsb.Enabled = false;
                return;
            }
            vsb.Enabled = true;
            vsb.Minimum = 0;
            // With LargeChange = h, the bar can reach Maximum - LargeChange + 1 = total_height -
            // h, the same value ScrollToEnd sets: total 500 and h 200 give 300.
            vsb.Maximum = total_height - 1;
            vsb.LargeChange = Math.Max(1, h);
            vsb.SmallChange = Math.Max(1, font_h);
            // Clamped because a smaller total or a taller window can leave Value past the new end.
            if (vsb.Value > total_height - h)
                vsb.Value = total_height - h;
        }

        public bool AtEnd
        {
            get { return !vsb.Enabled || vsb.Value >= total_height - ClientSize.Height; }
        }

        public void ScrollToEnd()
        {
            if (vsb.Enabled)
                vsb.Value = total_height - ClientSize.Height;
        }

        public void ScrollBy(int dy)
        {
            if (!vsb.Enabled)
                return;
            vsb.Value = Math.Max(0, Math.Min(total_height - ClientSize.Height, vsb.Value + dy));
        }

        public int PageHeight
        {
            get { return ClientSize.Height; }
        }

        private void vsb_ValueChanged(object sender, EventArgs e)
        {
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Width changes the wrapping and height changes the scroll range, so both need a new
            // layout.
            ReLayout();
        }
        #endregion

        #region Painting
        /// <summary>
        /// Left empty: OnPaint covers the whole text area with the buffer, and erasing first would
        /// only make it flicker.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            int w = TextAreaWidth;
            int h = ClientSize.Height;

            // A Bitmap cannot be made with zero width or height.
            if (w <= 0 || h <= 0)
                return;
            // Drawn off screen first, so the view does not flicker while smileys move.
            if (buffer == null || buffer.Width != w || buffer.Height != h)
            {
                if (buffer != null)
                    buffer.Dispose();
                buffer = new Bitmap(w, h);
            }

            Graphics g = Graphics.FromImage(buffer);
            int scroll = ScrollPos;
            // One time for every smiley in the frame keeps them in step.
            int time = Environment.TickCount;
            SolidBrush sel_brush = new SolidBrush(SelColor);
            Pen delim_pen = new Pen(DelimColor);

            g.Clear(BackColor);
            painted_smile = false;
            for (int n = 0; n < items.Count; n++)
            {
                ChatItem it = (ChatItem)items[n];
                int top = it.Top - scroll;

                // Tops grow with the index, so the first entry below the view ends the loop.
                if (top + it.Height <= 0)
                    continue;
                if (top >= h)
                    break;

                SolidBrush back = new SolidBrush(it.BackColor);
                SolidBrush fore = new SolidBrush(it.TextColor);
                int s1, s2;

                g.FillRectangle(back, 0, top, w, it.Height);
                // No line above the first entry or above joined ones.
                if (UseDelim && n > 0 && !it.Joined)
                    g.DrawLine(delim_pen, 0, top, w, top);
                if (it.Header.Length > 0)
                {
                    SolidBrush head = new SolidBrush(it.HeaderColor);
                    g.DrawString(it.Header, bold_font, head, pad, top + pad);
                    head.Dispose();
                }

                SelRange(n, out s1, out s2);
                foreach (ChatFragment f in it.Fragments)
                {
                    int fy = top + f.Y;

                    if (fy + f.Height <= 0 || fy >= h)
                        continue;

                    int a = Math.Max(s1, f.Start);
                    int b = Math.Min(s2, f.Start + f.Length);
                    if (a < b)
                    {
                        int x1 = f.X + PrefixWidth(g, it, f, a - f.Start);
                        int x2 = f.X + PrefixWidth(g, it, f, b - f.Start);
                        // The band spans the full line height, so pieces of one line join into one
                        // strip.
                        g.FillRectangle(sel_brush, x1, top + f.LineY, x2 - x1, f.LineHeight);
                    }

                    if (f.Smile >= 0)
                    {
                        Smiles.Paint(g, f.Smile, f.X, fy, time);
                        painted_smile = true;
                    }
                    else
                    {
                        // Trailing spaces are not drawn; they only count in the width.
                        g.DrawString(it.Text.Substring(f.Start, f.Length).TrimEnd(' '), Font, fore, f.X, fy);
                        // Links are underlined.
                        if (f.Link != null)
                        {
                            Pen pen = new Pen(it.TextColor);
                            g.DrawLine(pen, f.X + 2, fy + f.Height - 2, f.X + PrefixWidth(g, it, f, f.Link.Length) - 2, fy + f.Height - 2);
                            pen.Dispose();
                        }
                    }
                }
                back.Dispose();
                fore.Dispose();
            }
            sel_brush.Dispose();
            delim_pen.Dispose();
            g.Dispose();

            e.Graphics.DrawImage(buffer, 0, 0);
        }

        private void anim_timer_Tick(object sender, EventArgs e)
        {
            // Only a view that shows a smiley needs the next frame.
            if (painted_smile && Visible)
                Invalidate();
        }
        #endregion

        #region Selection
        /// <summary>
        /// The selected characters [s1, s2) of entry n; s1 == s2 when none.
        /// </summary>
        private void SelRange(int n, out int s1, out int s2)
        {
            int i1 = sel_item1, p1 = sel_pos1, i2 = sel_item2, p2 = sel_pos2;

            s1 = s2 = 0;
            if (i1 < 0 || i2 < 0)
                return;
            // A drag can run upward, e.g. from (3, 10) to (1, 5); swapped, the range runs from (1,
            // 5) to (3, 10).
            if (i1 > i2 || (i1 == i2 && p1 > p2))
            {
                i1 = sel_item2; p1 = sel_pos2;
                i2 = sel_item1; p2 = sel_pos1;
            }
            if (n < i1 || n > i2)
                return;
            // Middle entries are selected whole; the first from p1, the last up to p2.
            s1 = (n == i1) ? p1 : 0;
            s2 = (n == i2) ? p2 : ((ChatItem)items[n]).Text.Length;
        }

        /// <summary>
        /// The selected text, entries joined by line breaks; null when nothing is selected.
        /// Setting it clears the selection.
        /// </summary>
        public string SelectedText
        {
            get
            {
                string res = null;
                int s1, s2;

                for (int n = 0; n < items.Count; n++)
                {
                    SelRange(n, out s1, out s2);
                    if (s2 <= s1)
                        continue;
                    // res stays null until the first selected entry, so no line break leads the
                    // text.
                    res = (res == null ? string.Empty : res + "\r\n") + ((ChatItem)items[n]).Text.Substring(s1, s2 - s1);
                }
                return res;
            }
            set
            {
                // Any value assigned, null included, only clears the selection.
                sel_item1 = sel_item2 = -1;
                Invalidate();
            }
        }

        /// <summary>
        /// The entry and character under a point; pos is where a selection edge there falls.
        /// frag is the piece right under the point, if any.
        /// </summary>
        private bool HitTest(Point pt, out int item, out int pos, out ChatFragment frag)
        {
            int y = pt.Y + ScrollPos;

            item = -1;
            pos = 0;
            frag = null;
            if (items.Count == 0)
                return false;

            // A point below every entry falls into the last one.
            item = items.Count - 1;
            for (int n = 0; n < items.Count; n++)
                if (y < ((ChatItem)items[n]).Top + ((ChatItem)items[n]).Height)
                {
                    item = n;
                    break;
                }

            ChatItem it = (ChatItem)items[item];
            int ry = y - it.Top;
            bool passed = false;

            pos = it.Text.Length;
            foreach (ChatFragment f in it.Fragments)
            {
                if (ry >= f.LineY + f.LineHeight)
                    continue;
                // The point lies above this line (header or padding). Before any piece was passed,
                // this gives the start of the line; after one, it gives the end of the last piece
                // passed, so a point right of a line's last piece lands on that piece's end.
                if (ry < f.LineY)
                {
                    if (!passed)
                        pos = f.Start;
                    return true;
                }
                if (pt.X < f.X + f.Width)
                {
                    frag = f;
                    pos = f.Start + CharAt(it, f, pt.X - f.X);
                    return true;
                }
                pos = f.Start + f.Length;
                passed = true;
            }
            return true;
        }

        /// <summary>
        /// The character boundary of a piece nearest to dx.
        /// </summary>
        private int CharAt(ChatItem it, ChatFragment f, int dx)
        {
            if (f.Smile >= 0)
                return dx < f.Width / 2 ? 0 : f.Length;

            Graphics g = CreateGraphics();
            int prev = 0;
            int k;

            // Each step tests the midpoint between boundaries k-1 and k. With prefix widths 0, 8,
            // 16 and dx 11, the midpoint 12 stops at k = 2 and gives boundary 1, the one at 8.
            for (k = 1; k <= f.Length; k++)
            {
                int w = PrefixWidth(g, it, f, k);
                if (dx < (prev + w) / 2)
                    break;
                prev = w;
            }
            g.Dispose();
            return k - 1;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Kept for every button, so the context menu acts on the spot that was clicked.
            menu_point = new Point(e.X, e.Y);
            if (e.Button != MouseButtons.Left)
                return;

            int n, pos;
            ChatFragment f;
            if (!HitTest(menu_point, out n, out pos, out f))
                return;
            // A new selection starts as a single point, which selects nothing.
            sel_item1 = sel_item2 = n;
            sel_pos1 = sel_pos2 = pos;
            selecting = true;
            Invalidate();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!selecting)
                return;

            int n, pos;
            ChatFragment f;
            if (HitTest(new Point(e.X, e.Y), out n, out pos, out f))
            {
                sel_item2 = n;
                sel_pos2 = pos;
                Invalidate();
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!selecting)
                return;
            selecting = false;
            // A tap that selected nothing takes the whole message when that option is on.
            if (SelectWholeMessage && sel_item1 >= 0 && sel_item1 == sel_item2 && sel_pos1 == sel_pos2)
            {
                sel_pos1 = 0;
                sel_pos2 = ((ChatItem)items[sel_item1]).Text.Length;
                Invalidate();
            }
        }
        #endregion

        #region Context menu
        private string LinkAtMenuPoint()
        {
            int n, pos;
            ChatFragment f;

            HitTest(menu_point, out n, out pos, out f);
            return f == null ? null : f.Link;
        }

        private void menu_Popup(object sender, EventArgs e)
        {
            bool link = LinkAtMenuPoint() != null;

            mi_copy_link.Enabled = link;
            mi_open_link.Enabled = link;
            mi_save_link.Enabled = link;
        }

        /// <summary>
        /// Copies the selection, or without one the message under the pointer.
        /// </summary>
        private void miCopy_Click(object sender, EventArgs e)
        {
            string text = SelectedText;

            if (text == null)
            {
                int n, pos;
                ChatFragment f;
                if (HitTest(menu_point, out n, out pos, out f))
                    text = ((ChatItem)items[n]).Text;
            }
            if (text != null)
                fenlerenClipboard.Text = text;
        }

        private void miClearAll_Click(object sender, EventArgs e)
        {
            Clear();
        }

        private void miCopyLink_Click(object sender, EventArgs e)
        {
            string link = LinkAtMenuPoint();

            if (link != null)
                fenlerenClipboard.Text = link;
        }

        private void miOpenLink_Click(object sender, EventArgs e)
        {
            string link = LinkAtMenuPoint();

            if (link == null)
                return;
            if (link.ToLower().StartsWith("www."))
                link = "http://" + link;
            try
            {
                System.Diagnostics.Process.Start(link, string.Empty);
            }
            catch (Exception ex)
            {
                // Failure is logged and goes no further than this handler.
                Global.Config.ALog(ex.Message);
            }
        }

        /// <summary>
        /// Hands the link to the program's link store (the "StoreURL" event).
        /// </summary>
        private void miSaveLink_Click(object sender, EventArgs e)
        {
            string link = LinkAtMenuPoint();

            if (link == null)
                return;

            EvtetoEvent ev = new EvtetoEvent();
            ev.Command = "StoreURL";
            ev.ParamString = link;
            Global.NotifyQueue.onProtocolNotify(ev);
        }
        #endregion

        public void Clear()
        {
            items.Clear();
            // Indexes into the old entries would point at nothing.
            sel_item1 = sel_item2 = -1;
            total_height = 0;
            UpdateScrollBar();
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopped first, so no tick comes in during teardown.
                anim_timer.Enabled = false;
                anim_timer.Dispose();
                if (buffer != null)
                    buffer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
