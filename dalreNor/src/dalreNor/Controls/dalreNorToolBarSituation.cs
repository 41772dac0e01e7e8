using System;

namespace dalreNor.Controls
{
    /// <summary>
    /// Which set of toolbar buttons the main form shows (passed to SetButtons as int).
    /// </summary>
    public enum dalreNorToolBarSituation
    {
        Normal = 0,
        OneDialog = 1,
        Request = 2,
        Settings = 3
    }
}
