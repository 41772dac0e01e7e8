using System;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// The block under the pointer and its index in the view's blocks; BlockID -1 and a null block
    /// for empty space.
    /// </summary>
    public class fenlerenViewClickData
    {
        public int BlockID = -1;
        public fenlerenViewBlock block = null;
    }
}
