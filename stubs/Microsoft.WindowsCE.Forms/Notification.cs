// Stand-in for Microsoft.WindowsCE.Forms.Notification (the handheld shell's message bubble).
// On this host the bubble is a small window at the top of the screen. It shows the icon and the
// text of the notification's HTML and one button for each link in it; choosing one raises
// ResponseSubmitted with that link's href as the Response. The bubble hides itself after
// InitialDuration seconds, as the device's does.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
    public class Notification : Component
    {
        public event ResponseSubmittedEventHandler ResponseSubmitted;
        public event BalloonChangedEventHandler BalloonChanged;

        private Icon icon;
        private string text = string.Empty;
        private int initial_duration = 0;
        private bool visible = false;
        private Form balloon;
        private Timer timer;

        /// <summary>
        /// Only &lt;a href&gt; links become buttons in this stub, and form elements in the text are
        /// dropped as tags, unlike the device bubble, whose HTML forms submit responses.
        /// </summary>
        private static Regex link_regex = new Regex("<a\\s+href\\s*=\\s*\"?([^\">]*)\"?\\s*>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public Notification()
        {
        }

        public Icon Icon
        {
            get { return icon; }
            set { icon = value; }
        }

        /// <summary>
        /// HTML body: text, &lt;br&gt;/&lt;hr&gt; line breaks and &lt;a href=response&gt; links.
        /// </summary>
        public string Text
        {
            get { return text; }
            set { text = (value == null) ? string.Empty : value; }
        }

        /// <summary>
        /// Seconds the bubble stays shown; 0 keeps it until it is answered or hidden.
        /// </summary>
        public int InitialDuration
        {
            get { return initial_duration; }
            set { initial_duration = value; }
        }

        public bool Visible
        {
            get { return visible; }
            set
            {
                if (value) ShowBalloon();
                else HideBalloon();
            }
        }

        private void ShowBalloon()
        {
            CloseBalloonForm();
            balloon = new Form();
            balloon.FormBorderStyle = FormBorderStyle.None;
            balloon.ControlBox = false;
            balloon.ShowInTaskbar = false;
            balloon.TopMost = true;
            balloon.StartPosition = FormStartPosition.Manual;
            balloon.BackColor = SystemColors.Info;

            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            int width = area.Width - 8;
            int x = 4;
            if (icon != null)
            {
                PictureBox pb = new PictureBox();
                pb.Image = icon.ToBitmap();
                pb.Bounds = new Rectangle(4, 4, 16, 16);
                pb.SizeMode = PictureBoxSizeMode.StretchImage;
                balloon.Controls.Add(pb);
                x = 24;
            }

            Label lbl = new Label();
            lbl.Text = PlainText(link_regex.Replace(text, string.Empty));
            lbl.ForeColor = SystemColors.InfoText;
            lbl.Location = new Point(x, 4);
            lbl.Width = width - x - 8;
            using (Graphics g = lbl.CreateGraphics())
                lbl.Height = (int)g.MeasureString(lbl.Text, lbl.Font, lbl.Width).Height + 4;
            balloon.Controls.Add(lbl);

            int top = lbl.Bottom + 4;
            int left = x;
            foreach (Match m in link_regex.Matches(text))
            {
                Button link = new Button();
                link.FlatStyle = FlatStyle.Flat;
                link.ForeColor = Color.Blue;
                link.Font = new Font(lbl.Font, FontStyle.Underline);
                link.Text = PlainText(m.Groups[2].Value);
                link.Tag = WebUtility.HtmlDecode(m.Groups[1].Value);
                link.Location = new Point(left, top);
                using (Graphics g = link.CreateGraphics())
                    link.Width = (int)g.MeasureString(link.Text, link.Font).Width + 16;
                link.Click += new EventHandler(link_Click);
                balloon.Controls.Add(link);
                left += link.Width + 8;
            }

            balloon.ClientSize = new Size(width, top + 32);
            balloon.Location = new Point(area.Left + 4, area.Top + 4);
            balloon.Show();

            visible = true;
            if (BalloonChanged != null) BalloonChanged(this, new BalloonChangedEventArgs(true));

            if (initial_duration > 0)
            {
                timer = new Timer();
                timer.Interval = initial_duration * 1000;
                timer.Tick += new EventHandler(timer_Tick);
                timer.Enabled = true;
            }
        }

        private void HideBalloon()
        {
            bool was_visible = visible;
            CloseBalloonForm();
            visible = false;
            if (was_visible && BalloonChanged != null) BalloonChanged(this, new BalloonChangedEventArgs(false));
        }

        private void CloseBalloonForm()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
            if (balloon != null)
            {
                balloon.Close();
                balloon.Dispose();
                balloon = null;
            }
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            HideBalloon();
        }

        private void link_Click(object sender, EventArgs e)
        {
            string response = (string)((Button)sender).Tag;
            if (ResponseSubmitted != null) ResponseSubmitted(this, new ResponseSubmittedEventArgs(response));
        }

        /// <summary>
        /// Line breaks for br, hr and p; other tags dropped; entities decoded.
        /// </summary>
        private static string PlainText(string html)
        {
            string s = Regex.Replace(html, "<(br|hr|/p)\\s*/?>", "\r\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, "<[^>]*>", string.Empty);
            s = Regex.Replace(s, "&nbsp;?", " ", RegexOptions.IgnoreCase);
            return WebUtility.HtmlDecode(s).Trim();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CloseBalloonForm();
            visible = false;
            base.Dispose(disposing);
        }
    }
}
