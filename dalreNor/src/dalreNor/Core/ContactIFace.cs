using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;

namespace dalreNor.Core
{
    /// <summary>
    /// Interface state of one contact: its tree node and group, and its chat tab, input box and
    /// dialog once a chat is open.
    /// </summary>
    public class ContactIFace
    {
        public fenlerenViewTreeNode node = null;
        public fenlerenViewTreeNode group = null;
        public GroupNode group_node = null;
        public bool Visible = true;
        public dalreNorDialog dialog = null;
        public GSTextBox stb = null;
        public fenlerenTabItem tb = null;
    }
}
