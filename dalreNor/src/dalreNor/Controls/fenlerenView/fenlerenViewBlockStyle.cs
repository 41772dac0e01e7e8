using System;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// TopBorder draws a line in the block's BorderColor along its top edge.
    /// </summary>
    public enum fenlerenViewBlockStyle
    {
        Normal,
        TopBorder
    }
}
