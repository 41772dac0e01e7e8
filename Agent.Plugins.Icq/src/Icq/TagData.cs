/*
 * Groups WinForms controls with a top position, text and stage number; it holds fields only, with
 * no behavior.
 */
using System.Windows.Forms;

namespace Agent.Plugins.Icq
{
	public class TagData 
	{
		public Label label;
		public TextBox textbox;
        public Button button;
        public Control ctrl;

		public int top;
		public string text;
		public int stage;
		public PictureBox pb;
	}
}
