using System;
using System.Collections;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Settings row: the caption on the left and, over the last percent of the width (at least
    /// two icons wide), the value editor of the node's fenlerenViewTreeSettingsData: a checkbox
    /// icon (cell 14 of the strip's first row when "True", 15 otherwise), a value text, or a value
    /// text followed by a drop-down mark for a combobox. The editor blocks are owned by the data;
    /// control_block is the one a click opens. Group rows are laid out as tree rows.
    /// </summary>
    public class fenlerenViewTemplateSettings : fenlerenViewTemplateColumn
    {
        public fenlerenViewTemplateSettings()
        {
        }

        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            fenlerenViewTreeNode node = values[values.Length - 1] as fenlerenViewTreeNode;
            if (values.Length != 2 || node == null || !(node.Tag is fenlerenViewTreeSettingsData))
                return base.CalcModule(values, ref coll, ref templ, ref fonts);

            fenlerenViewTreeSettingsData dt = (fenlerenViewTreeSettingsData)node.Tag;
            int s = IconSize(fonts);
            int vx = Math.Min(_width - _width * dt.percent / 100, _width - 2 * s);
            ArrayList row = LayoutText(node.FullText, (int)values[0], vx, false, node, fonts, 0);
            int h = Math.Max(((fenlerenViewBlock)row[0]).ClientRectangle.Height, s + 2);

            fenlerenViewBlock value = null;
            fenlerenViewBlock control = null;
            switch (dt.ControlStyle)
            {
                case fenlerenViewControlTypes.NONE:
                    break;
                case fenlerenViewControlTypes.Checkbox:
                    control = NewBlock(fenlerenViewBlockType.Image);
                    control.ClientRectangle = new Rectangle(vx, 0, _width - vx, h);
                    control.ImageRectangle = new Rectangle(s * (dt.selected_value == "True" ? 14 : 15), 0, s, s);
                    control.OffsetLeft = (_width - vx - s) / 2;
                    break;
                case fenlerenViewControlTypes.Combobox:
                    value = NewBlock(fenlerenViewBlockType.Text);
                    value.ClientRectangle = new Rectangle(vx, 0, _width - vx - s, h);
                    control = NewBlock(fenlerenViewBlockType.Text);
                    control.ClientRectangle = new Rectangle(_width - s, 0, s, h);
                    control.Text = "\u25BC";
                    break;
                default:
                    value = NewBlock(fenlerenViewBlockType.Text);
                    value.ClientRectangle = new Rectangle(vx, 0, _width - vx, h);
                    control = value;
                    break;
            }
            if (value != null)
            {
                value.owner = dt;
                row.Add(value);
            }
            if (control != null && control != value)
            {
                control.owner = dt;
                row.Add(control);
            }
            dt.value_block = value;
            dt.control_block = control;
            if (value != null) value.Text = dt.selected_value;

            foreach (fenlerenViewBlock b in row)
            {
                b.font = fonts.Normal;
                b.ClientRectangle.Height = h;
                if (b.Type == fenlerenViewBlockType.Image)
                    b.OffsetTop = (h - b.ImageRectangle.Height) / 2;
            }
            SetNodeBlocks(node, row, coll);
            return coll;
        }
    }
}
