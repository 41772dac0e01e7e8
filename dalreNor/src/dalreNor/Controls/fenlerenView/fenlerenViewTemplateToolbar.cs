using System;
using System.Drawing;
using dalreNor.Core;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Toolbar button: a PHeight high cell (at least an icon wide) right of the previous one,
    /// showing the button's ImageIndex from the Images strip (16 pixel icons, 32 in VGA mode).
    /// Hidden buttons get no block.
    /// </summary>
    public class fenlerenViewTemplateToolbar : fenlerenViewTemplate
    {
        public int PHeight = 0;
        public Font DefaultFont = null;

        public fenlerenViewTemplateToolbar()
        {
        }

        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            fenlerenViewToolbarButton btn = values[0] as fenlerenViewToolbarButton;
            if (btn == null || !btn.Visible) return coll;
            int ico = Global.Config.settings_vgamode ? 32 : 16;
            int x = 0;
            if (coll.Count > 0) x = coll[coll.Count - 1].ClientRectangle.Right;

            fenlerenViewBlock b = new fenlerenViewBlock();
            b.Type = fenlerenViewBlockType.Image;
            b.owner = btn;
            b.ForeColor = _forecolor;
            b.BackColor = _backcolor;
            int w = Math.Max(PHeight, ico);
            b.ClientRectangle = new Rectangle(x, 0, w, PHeight);
            if (btn.ImageIndex >= 0 && fonts.Images != null)
            {
                int per_row = Math.Max(1, fonts.Images.Width / ico);
                b.ImageRectangle = new Rectangle((btn.ImageIndex % per_row) * ico, (btn.ImageIndex / per_row) * ico, ico, ico);
            }
            b.OffsetLeft = (w - ico) / 2;
            b.OffsetTop = (PHeight - ico) / 2;
            coll.Add(b);
            return coll;
        }
    }
}
