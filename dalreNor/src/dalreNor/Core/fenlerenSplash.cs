using System.Drawing;
using System.Windows.Forms;

namespace dalreNor.Core
{
    /// <summary>
    /// Start-up screen: an image with a line of progress text below it. It shows itself when
    /// created, because InitCore never calls Show.
    /// </summary>
    public class fenlerenSplash : Form
    {
        private PictureBox picture = new PictureBox();
        private Label text = new Label();

        public fenlerenSplash()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = new Size(240, 120);
            picture.Dock = DockStyle.Fill;
            picture.SizeMode = PictureBoxSizeMode.CenterImage;
            text.Dock = DockStyle.Bottom;
            text.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(picture);
            Controls.Add(text);
            Show();
            Application.DoEvents();
        }

        public void SetSplashText(string value)
        {
            text.Text = value;
            text.Refresh();
        }

        public void SetSplashImage(Bitmap image)
        {
            picture.Image = image;
            ClientSize = new Size(image.Width, image.Height + text.Height);
            Refresh();
        }
    }
}
