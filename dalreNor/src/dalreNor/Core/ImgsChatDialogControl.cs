using System.Drawing;
using System.Windows.Forms;

namespace dalreNor.Core
{
    /// <summary>
    /// The message log of a chat tab, as a registered dialog creator makes it.
    /// </summary>
    public interface ImgsChatDialogControl
    {
        void InitControl(Rectangle rect);
        Control getControl();
        void AddMessage(dalreNorMessage msg);
        void AddMessage(string msg, dalreNorMessageType type);
        void Clear();
        string SelectedText { get; set; }
        void ScrollToMessage(int msg);
        void ScrollView(fenlerenChatDialogScrollDirection dir);
    }
}
