/*
 * A borderless pop-up that draws the smiley strip from Global.Config.smileys as a grid. When a
 * cell is tapped, it appends that smiley's text to the chat input of the contact in ci. The
 * constructor parses the smiley definitions and the cell size. ReCalculateSizes derives the
 * columns, the rows and whether a scroll bar is needed from the main form's width, and
 * ActualHeight, OnPaint and each resize rerun it. OnMouseUp maps a tap back to a cell index
 * through the same layout and the scroll offset kept in _vvalue, and any click closes the form.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Windows.Forms;
using dalreNor.Core;

namespace Agent.Plugins.SelectSmileys
{
	public class SmilesForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		private Bitmap _bmpSmiles;

		private int _scLeft;
		private int _scTop;
		private int _scRight;
		private int _scBottom;
		private int _scWidth;
		private int _scHeight;
		private int _cols;
		private int _smWH;
		private int _rows;

		public ContactItem ci;

        /// <summary>
        /// Pairs from settings_smileys split on spaces: the smiley text sits at even indexes
        /// (underscores turned into spaces), and its cell index in the strip at odd indexes.
        /// </summary>
        private string[] smileys_def;
        private int smileys_count;

        private ImageAttributes attr;

        private ScrollBar vScrollBar;
        private bool _vscroll;
        private int _vrows;

        private int _vvalue;


        public SmilesForm()
		{
            InitializeComponent();

            _bmpSmiles = Global.Config.smileys;
            // load smileys
            string t=Global.Config.settings_smileys;
            smileys_def=t.Split(' ');
            for(int s=0;s<smileys_def.Length;s+=2)
            {
                smileys_def[s] = smileys_def[s].Replace('_', ' ');
            }

            // The strip is one row of square cells, so its height is the cell size and its width
            // divided by that height is the cell count; a 320x16 strip gives 20 smileys.
            _smWH = _bmpSmiles.Height;

            smileys_count=_bmpSmiles.Width / _smWH;

            attr = new ImageAttributes();
            // The colour of the strip's top-left pixel is made transparent when cells are drawn.
            Color c=Global.Config.smileys.GetPixel(0,0);
            attr.SetColorKey(c,c);

            this.Resize+=new EventHandler(SmilesForm_Resize);

		}
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
        private void ReCalculateSizes()
        {
            _scLeft = 2;
            _scTop = 1;

            _scRight = Global.MainForm.ClientRectangle.Width - 2;
            _scBottom = Global.MainForm.ClientRectangle.Bottom- 1;

            _scWidth = _scRight - _scLeft;
            _scHeight = _scBottom - _scTop;

            // calculate columns count
            _cols = _scWidth / (_smWH+1);
            // S-x-x-x-x-x-E
            // _scWidth - _cols*smWidth = x1+x2+x3+x4+x5
            _scLeft += (_scWidth - _cols * (_smWH+1)) / 2;
            // calculate rows count
            _rows = smileys_count / _cols;
            // Example with a 240-pixel-wide main form and 16-pixel cells: _scWidth is 236 and each
            // cell takes 17 pixels, giving 13 columns. The 15 spare pixels shift _scLeft by 7, to
            // 9, to centre the grid. With 40 smileys, 40/13 gives 3 rows, and the check below
            // raises that to 4.
            if ((_rows * _cols) < smileys_count)
            {
                // add another row if division is not exact
                _rows++;
            }

            // calculate whether scrollbar is neccessary
            _vrows = _scHeight / _bmpSmiles.Height;
            // calculate vertical scroller position
                if (_rows > _vrows)
                {
                    // _vrows is the number of whole cell rows that fit in _scHeight. When more
                    // rows are needed, one column is given up for the scroll bar on every layout
                    // pass, and the rows are counted again for the columns left.
                    _cols--;
                    _rows = (smileys_count + _cols - 1) / _cols;
                    // The scroll bar is built only once; its place and range follow each layout.
                    if (!_vscroll)
                    {
                        _vscroll = true;
                        vScrollBar = new VScrollBar();
                        
                        vScrollBar.ValueChanged += new EventHandler(vScrollBar_ValueChanged);
                        vScrollBar.LostFocus += new EventHandler(vScrollBar_LostFocus);
                        vScrollBar.Minimum = 0;
                        vScrollBar.LargeChange = 1;
                        vScrollBar.Value = 0;


                        this.Controls.Add(vScrollBar);
                    }
                    // The bar sits at the right of the area. Its Maximum is the number of rows
                    // that do not fit, so its Value is the first row shown.
                    vScrollBar.Left = _scWidth - vScrollBar.Width-2;
                    vScrollBar.Top = 1;
                    vScrollBar.Height = _scHeight - 30;
                    vScrollBar.Maximum = _rows - _vrows;
                }
        }
        void vScrollBar_ValueChanged(object sender, EventArgs e)
        {
            // The offset is kept for OnMouseUp, and the repaint shows rows starting from the new
            // value.
            _vvalue = vScrollBar.Value;
            Invalidate();
        }
        /// <summary>
        /// Once the scroll bar has the focus, a tap outside the picker takes it from the bar, not
        /// from the form, so the form's LostFocus is raised here.
        /// </summary>
        void vScrollBar_LostFocus(object sender, EventArgs e)
        {
            if (!ContainsFocus) OnLostFocus(e);
        }

        /// <summary>
        /// Reruns the layout and returns the grid height plus 2 border pixels: only the visible
        /// rows when scrolling, otherwise all rows.
        /// </summary>
        public int ActualHeight
        {
            get
            {
                ReCalculateSizes();
                if (_vscroll)
                    return _vrows * _smWH + 2;
                else
                    return _rows*_smWH+2;
            }
        }
		protected override void OnPaint(PaintEventArgs e)
        {
            // Drawing goes to an off-screen bitmap first, which is then copied to the screen in
            // one step.
            Bitmap bmpTemp = new Bitmap(Width, Height);
            Graphics gsTemp = Graphics.FromImage(bmpTemp);
            gsTemp.Clear(Color.LightGray);
            Pen borderPen = new Pen(Color.Black);
            gsTemp.DrawRectangle(borderPen, 0, 0, Width - 1, Height - 1);
            ReCalculateSizes();
            Rectangle srcRect = new Rectangle(0, 0, 0, 0);
            
            // With a scroll bar, rows Value to Value+_vrows-1 are drawn, and rind places the first
            // of them at the top of the form.
            int rws = (_vscroll)?_vrows+vScrollBar.Value:_rows;
            int stRw=(_vscroll)?vScrollBar.Value:0;
            int rind = 0;


            for (int row = stRw; row < rws; row++)
            {
                for (int col = 0; col < _cols; col++)
                {
                    int x = _scLeft + col * _smWH+1;
                    int y = _scTop + rind * _smWH;
                    int w = _smWH;
                    int h = _smWH;
                    srcRect = new Rectangle(x, y, w, h);

                    // Cell (row, col) shows strip cell row*_cols+col, read _smWH pixels per cell
                    // from the strip's left edge.
                    gsTemp.DrawImage(_bmpSmiles, srcRect, (row * _cols + col) * _smWH, 0, _smWH, _smWH, GraphicsUnit.Pixel, attr);
                }
                rind++;
            }

            e.Graphics.DrawImage(bmpTemp, 0, 0);
            bmpTemp.Dispose();
            gsTemp.Dispose();
            base.OnPaint(e);
        }
		protected override void OnClick(EventArgs e)
		{
			base.OnClick(e);
			Close();
            return;
		}
		protected override void OnMouseUp(MouseEventArgs e)
		{
			// Turns the tap into a column and a row by the cell size; taps left of the grid or
			// past the last column select nothing.
			int x=e.X-_scLeft-1;
			if(x<0){base.OnMouseUp (e);return;}
			int ccol=x/_smWH;
			if(ccol>=_cols){base.OnMouseUp (e);return;}

			int crow=(e.Y-1)/_smWH;
            if (_vscroll)
                crow += _vvalue;
			
			// The strip index is looked up among the odd-index codes. The text before a matching
			// code is appended with a space on each side, and the caret is moved to the end.
			int itindex=crow*_cols+ccol;
            for (int ind=1;ind<=smileys_def.Length-1;ind+=2)
            {
                int code = Convert.ToInt32(smileys_def[ind]);
                if (code == itindex)
                {
                    try
                    {
                        // A contact with no interface entry gets nothing appended.
                        ContactIFace cf = (ContactIFace)ci["interface"];
                        if (cf == null)
                            return;

                        string newsm = " " + smileys_def[ind - 1] + " ";
                        cf.stb.Text += newsm;
						cf.stb.SelectionStart=cf.stb.Text.Length;
						cf.stb.ScrollToCaret();
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message);
                    }
                    break;
                }
            }            

			base.OnMouseUp (e);
		}

        #region Windows Form Designer generated code
        private void SmilesForm_Resize(object sender, EventArgs e)
        {
            // Keeps the width but snaps the height to the grid, which also reruns the layout.
            Size = new Size(Width, ActualHeight);
        }
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.Size = new System.Drawing.Size(300,300);
            this.Text = "SmilesForm";
            this.Menu = new MainMenu();
        }
        #endregion
    }
}
