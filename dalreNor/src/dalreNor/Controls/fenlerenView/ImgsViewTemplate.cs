using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Turns one item value into blocks. CalcModule appends the blocks of values to coll and returns
    /// it; each row of blocks runs left to right and the next row starts further left again.
    /// </summary>
    public interface ImgsViewTemplate
    {
        Color BackColor { get; set; }
        Color ForeColor { get; set; }
        void SetColors(Color fore, Color back);
        ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts);
    }
}
