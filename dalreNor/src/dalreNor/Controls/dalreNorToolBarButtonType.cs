using System;

namespace dalreNor.Controls
{
    /// <summary>
    /// Role of a toolbar button. A protocol's own button (with its drop-down menu) is Protocol.
    /// </summary>
    public enum dalreNorToolBarButtonType
    {
        NoIcon,
        Settings,
        OK,
        Close,
        Protocol,
        TBB_BUTTON_WSPLIT_RIGHT
    }
}
