/*
 * A control that draws a grid of smileys from the embedded smiles_toolbar.gif strip, which holds
 * 24-pixel square images side by side. Each paint recomputes the layout from the control's own
 * size, draws into an off-screen bitmap with pure white treated as transparent, and copies the
 * result to the screen.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Windows.Forms;


namespace Agent.Plugins.SelectSmileys
{
    public class SmilesWindow : Control
    {

        #region Cache Variables
        private Bitmap _bmpSmiles;
        private int _scLeft;
        private int _scTop;
        private int _scRight;
        private int _scBottom;
        private int _scWidth;
        private int _scHeight;
        private int _cols;
        private int _smWidth;
        private int _smHeight;
        private int _rows;
        #endregion
        public SmilesWindow()
        {
            Assembly myAssem = Assembly.GetExecutingAssembly();
            _bmpSmiles = new Bitmap(myAssem.GetManifestResourceStream("smiles_toolbar.gif"));
        }

        private void ReCalculateSizes()
        {
            _scLeft = 1;
            _scTop = 1;

            _scRight = Width - 1;
            _scBottom = Height - 1;

            _scWidth = _scRight - _scLeft;
            _scHeight = _scBottom - _scTop;

            // Columns are as many 24-pixel cells as fit, and the leftover width is shared out so
            // each cell grows. For example, a 262-pixel-wide control gives a 260-pixel area, 10
            // columns and 26-pixel cells.
            _cols = _scWidth / 24;
            _smWidth = 24 + (_scWidth - _cols * 24) / _cols;
            _smHeight = _smWidth;
            // A partly filled last row counts too: with 10 columns this gives 3 rows.
            _rows = (28 + _cols - 1) / _cols;

        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Bitmap bmpTemp = new Bitmap(Width, Height);
            Graphics gsTemp = Graphics.FromImage(bmpTemp);
            gsTemp.Clear(Color.LightGray);

            Pen borderPen = new Pen(Color.Black);
            gsTemp.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            ImageAttributes res = new ImageAttributes();
            res.SetColorKey(Color.FromArgb(255, 255, 255), Color.FromArgb(255, 255, 255));

            ReCalculateSizes();
            Rectangle srcRect = new Rectangle(0, 0, 0, 0);



            for (int row = 0; row < _rows; row++)
            {
                for (int col = 0; col < _cols; col++)
                {
                    int x = _scLeft + col * _smWidth;
                    int y = _scTop + row * _smHeight;
                    int w = _smWidth;
                    int h = _smHeight;
                    srcRect = new Rectangle(x, y, w, h);
                    // Source cells stay 24 pixels and are scaled to the cell size; rows are
                    // counted for 28 smileys.
                    gsTemp.DrawImage(_bmpSmiles, srcRect, (row * _cols + col) * 24, 0, 24, 24, GraphicsUnit.Pixel, res);
                }
            }

            e.Graphics.DrawImage(bmpTemp, 0, 0);
            bmpTemp.Dispose();
            gsTemp.Dispose();

            base.OnPaint(e);
        }
    }
}
