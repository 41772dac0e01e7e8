using System;
using System.Windows.Forms;

namespace dalreNor.Controls
{
    /// <summary>
    /// Text clipboard of the program. It goes through the system clipboard; where that cannot be
    /// reached (no clipboard owner on the display, a non-STA thread) the last text copied here is
    /// kept and given back.
    /// </summary>
    public class fenlerenClipboard
    {
        private static string _text = string.Empty;

        public static string Text
        {
            get
            {
                try
                {
                    IDataObject data = Clipboard.GetDataObject();
                    if (data != null && data.GetDataPresent(DataFormats.Text))
                        return (string)data.GetData(DataFormats.Text);
                }
                catch { }
                return _text;
            }
            set
            {
                _text = (value == null) ? string.Empty : value;
                try
                {
                    Clipboard.SetDataObject(_text, true);
                }
                catch { }
            }
        }
    }
}
