using System;
using System.Collections;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Tree row: a node's FullText (icons, before-text, text) on one line, cut at the row's end.
    /// values are {group node} for a full-width row from the left edge, {indent, node} for a row
    /// from indent, and {indent, node1, node2} for two nodes side by side, the second starting in
    /// the right half (its blocks carry that half's left edge as HOffset). The blocks are kept in
    /// the node's own blocks and also added to coll.
    /// </summary>
    public class fenlerenViewTemplateColumn : fenlerenViewTemplateStringSmileys
    {
        public fenlerenViewTemplateColumn()
        {
            use_smileys = false;
        }

        public override ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts)
        {
            if (values.Length == 1)
            {
                AddNode((fenlerenViewTreeNode)values[0], 0, _width, 0, coll, fonts);
            }
            else if (values.Length == 2)
            {
                AddNode((fenlerenViewTreeNode)values[1], (int)values[0], _width, 0, coll, fonts);
            }
            else if (values.Length == 3)
            {
                int half = _width / 2;
                AddNode((fenlerenViewTreeNode)values[1], (int)values[0], half, 0, coll, fonts);
                AddNode((fenlerenViewTreeNode)values[2], half + 2, _width, half, coll, fonts);
            }
            return coll;
        }

        private void AddNode(fenlerenViewTreeNode node, int left, int right, int hoffset, ImgsViewBlockCollection coll, fenlerenViewFontCollection fonts)
        {
            SetNodeBlocks(node, LayoutText(node.FullText, left, right, false, node, fonts, hoffset), coll);
        }

        /// <summary>
        /// Makes row the node's blocks and adds them to coll. A node whose text was highlighted
        /// keeps the highlight on its new text blocks.
        /// </summary>
        protected void SetNodeBlocks(fenlerenViewTreeNode node, ArrayList row, ImgsViewBlockCollection coll)
        {
            bool selected = false;
            for (int i = 0; i < node.blocks.Count; i++)
            {
                if (node.blocks[i].Selected) selected = true;
            }
            node.blocks.Clear();
            foreach (fenlerenViewBlock b in row)
            {
                if (b.Type == fenlerenViewBlockType.Text && b.owner == node) b.Selected = selected;
                node.blocks.Add(b);
                coll.Add(b);
            }
        }
    }
}
