using System;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Editor of a settings row. The numbers are the style codes of a settings definition line
    /// ("group|key|caption|percent|style|default").
    /// </summary>
    public enum fenlerenViewControlTypes
    {
        NONE = 0,
        Checkbox = 1,
        Textbox = 2,
        Combobox = 3,
        Color = 4,
        PasswordText = 5
    }
}
