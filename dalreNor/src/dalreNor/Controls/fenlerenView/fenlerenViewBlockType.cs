using System;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// What a block paints: its Text, or the ImageRectangle cell of the view's Images strip.
    /// </summary>
    public enum fenlerenViewBlockType
    {
        Text,
        Image
    }
}
