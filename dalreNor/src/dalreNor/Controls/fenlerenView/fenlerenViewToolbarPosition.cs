using System;

namespace dalreNor.Controls.fenlerenView
{
    public enum fenlerenViewToolbarPosition
    {
        /// <summary>
        /// The only position defined, and so also the default value of the enum.
        /// </summary>
        Bottom
    }
}
