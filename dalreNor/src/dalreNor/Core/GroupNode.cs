using dalreNor.Controls.fenlerenView;

namespace dalreNor.Core
{
    /// <summary>
    /// A group of the contact list with its tree node and online/total counters.
    /// </summary>
    public class GroupNode
    {
        public string Text = string.Empty;
        public string Key = string.Empty;
        public fenlerenViewTreeNode tn = null;
        public ulong gtag = 0;
        public int Online = 0;
        public int Total = 0;
    }
}
