using System;
using System.Windows.Forms;

namespace dalreNor.Controls
{
    /// <summary>
    /// The input box of a chat tab.
    /// </summary>
    public class GSTextBox : TextBox
    {
        public GSTextBox()
        {
        }
    }
}
