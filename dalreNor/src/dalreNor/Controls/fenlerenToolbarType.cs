using System;

namespace dalreNor.Controls
{
    /// <summary>
    /// Kind of the main toolbar: a system ToolBar (Standart) or a drawn fenlerenViewToolbar (Custom).
    /// Top marks a toolbar placed above the tabs.
    /// </summary>
    public enum fenlerenToolbarType
    {
        Standart,
        Custom,
        Top
    }
}
