using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The list/tree engine: layout into rows, scrolling, and which block a click lands on; the
    /// toolbar and settings tree built on it.
    /// </summary>
    public class ViewTests
    {
        private static MouseEventArgs Tap(int x, int y)
        {
            return new MouseEventArgs(MouseButtons.Left, 1, x, y, 0);
        }

        /// <summary>
        /// Subclasses reach the protected mouse and key handlers so tests can drive them directly.
        /// </summary>
        private class TapTree : fenlerenViewTree
        {
            public TapTree(Rectangle size, int icons) : base(size, icons)
            {
            }

            public void Tap(int x, int y)
            {
                OnMouseDown(ViewTests.Tap(x, y));
            }

            public void Key(Keys key)
            {
                OnKeyUp(new KeyEventArgs(key));
            }

            /// <summary>Whether the node's blocks are among those the tree paints.</summary>
            public bool Shows(fenlerenViewTreeNode node)
            {
                fenlerenViewBlockCollection painted = ((fenlerenViewNodeCollection)blocks).BlockCache;
                for (int i = 0; i < painted.Count; i++)
                {
                    // A node with no blocks never counts as shown; only its first block is
                    // compared, by reference.
                    if (node.blocks.Count > 0 && painted[i] == node.blocks[0]) return true;
                }
                return false;
            }
        }

        private class TapView : fenlerenView
        {
            public TapView(Rectangle size) : base(size, true)
            {
            }

            public void Tap(int x, int y)
            {
                OnMouseDown(ViewTests.Tap(x, y));
            }

            public void DragTo(int x, int y)
            {
                OnMouseMove(ViewTests.Tap(x, y));
                OnMouseUp(ViewTests.Tap(x, y));
            }
        }

        private class TapSettings : fenlerenViewTreeSettings
        {
            public TapSettings(Rectangle size, int icons) : base(size, icons)
            {
            }

            public void Tap(int x, int y)
            {
                OnMouseDown(ViewTests.Tap(x, y));
            }
        }

        private static fenlerenViewTreeNode Node(string text, bool group)
        {
            fenlerenViewTreeNode node = new fenlerenViewTreeNode();
            node.IsGroup = group;
            node.Text = text;
            node.ImageIndex = group ? 1 : 17;
            return node;
        }

        private static bool Highlighted(fenlerenViewTreeNode node)
        {
            for (int i = 0; i < node.blocks.Count; i++)
            {
                if (node.blocks[i].Selected) return true;
            }
            return false;
        }

        [Fact]
        public void TwoColumnTreePairsContactsAndTapSelectsTheNodeUnderIt()
        {
            TapTree tree = new TapTree(new Rectangle(0, 0, 200, 300), 16);
            tree.Images = new Bitmap(256, 256);
            // Layout is done once, after all nodes are in, so a4 is already hidden when rows are
            // built.
            tree.LockRefresh = true;
            fenlerenViewTreeNode top = Node("A top", false);
            tree.Nodes.Add(top);
            fenlerenViewTreeNode group = Node("G", true);
            tree.Nodes.Add(group);
            fenlerenViewTreeNode a1 = Node("a1", false);
            fenlerenViewTreeNode a2 = Node("a2", false);
            fenlerenViewTreeNode a3 = Node("a3 named wider than half a row", false);
            group.Add(a1);
            group.Add(a2);
            group.Add(a3);
            fenlerenViewTreeNode a4 = Node("a4", false);
            group.Add(a4);
            a4.Visible = false;
            tree.LockRefresh = false;
            tree.ForceRefreshItems();

            // Rows in display order: the top-level contact (followed by a group, so alone), the
            // group, a1|a2 side by side, a3 (followed only by the hidden a4, so alone, full width).
            Assert.NotEqual(0, top.blocks.Count);
            Assert.True(top.blocks[0].AbsTop < group.blocks[0].AbsTop);
            Assert.True(group.blocks[0].AbsTop < a1.blocks[0].AbsTop);
            Assert.Equal(a1.blocks[0].AbsTop, a2.blocks[0].AbsTop);
            // The second column starts at half the 200-pixel width.
            Assert.True(a2.blocks[0].ClientRectangle.Left >= 100);
            Assert.True(a3.blocks[0].AbsTop > a1.blocks[0].AbsTop);
            // a3 is wider than half a row, so a right edge past 120 shows it took the full width.
            Assert.True(a3.blocks[a3.blocks.Count - 1].ClientRectangle.Right > 120);

            // x 150 lies in the right column of the a1|a2 row.
            tree.Tap(150, a1.blocks[0].AbsTop + 2);
            Assert.Same(a2, tree.SelectedNode);
            Assert.True(Highlighted(a2));
            // Down from a2 finds nothing below in its column (a3 is in the first): it stays.
            Thread down = new Thread(delegate() { tree.Key(Keys.Down); });
            down.IsBackground = true;
            down.Start();
            Assert.True(down.Join(5000));
            Assert.Same(a2, tree.SelectedNode);
            // A tap on a1's icon moves the highlight too.
            Assert.Equal(fenlerenViewBlockType.Image, a1.blocks[0].Type);
            tree.Tap(a1.blocks[0].ClientRectangle.X + 2, a1.blocks[0].AbsTop + 2);
            Assert.Same(a1, tree.SelectedNode);
            Assert.True(Highlighted(a1));
            Assert.False(Highlighted(a2));
            tree.Tap(50, top.blocks[0].AbsTop + 2);
            Assert.Same(top, tree.SelectedNode);
            // y 290 is below every row, so the tap clears the selection.
            tree.Tap(50, 290);
            Assert.Null(tree.SelectedNode);
        }

        [Fact]
        public void GroupShowsItsContactsWhenExpandedAlsoWithEmptyGroupsShown()
        {
            TapTree tree = new TapTree(new Rectangle(0, 0, 200, 300), 16);
            tree.Images = new Bitmap(256, 256);
            fenlerenViewTreeNode group = Node("G", true);
            tree.Nodes.Add(group);
            fenlerenViewTreeNode a1 = Node("a1", false);
            group.Add(a1);
            fenlerenViewTreeNode moved = Node("moved", false);
            // Collapsed before "moved" is added, so it is never laid out until expanded.
            group.Collapsed = true;
            // A contact moved into the group while it is collapsed.
            group.Add(moved);
            tree.ForceRefreshItems();
            Assert.False(tree.Shows(moved));

            tree.Tap(50, group.blocks[0].AbsTop + 2);
            Assert.True(tree.Shows(moved));
            // A second tap on the group row collapses it again.
            tree.Tap(50, group.blocks[0].AbsTop + 2);
            Assert.False(tree.Shows(a1));

            // With empty groups shown, an expanded group lays out its contacts too.
            fenlerenViewTreeNode other = Node("H", true);
            tree.Nodes.Add(other);
            fenlerenViewTreeNode b1 = Node("b1", false);
            other.Add(b1);
            // No ForceRefreshItems follows: the setter alone must lay the rows out again, and G,
            // still collapsed, keeps a1 hidden.
            tree.HideEmptyGroup = false;
            Assert.True(tree.Shows(b1));
            Assert.False(tree.Shows(a1));
        }

        [Fact]
        public void RenamedNodeIsKeyedAgainWithoutTakingANodeThatHoldsItsDigits()
        {
            TapTree tree = new TapTree(new Rectangle(0, 0, 200, 300), 16);
            tree.Images = new Bitmap(256, 256);
            fenlerenViewTreeNode renamed = Node("b", false);
            // Named by digits that hold the other node's IDKey, and sorted before it.
            fenlerenViewTreeNode digits = Node("0" + renamed.IDKey, false);
            tree.Nodes.Add(renamed);
            tree.Nodes.Add(digits);
            renamed.Text = "c";
            Assert.Equal(2, tree.Nodes.Count);
            Assert.Same(digits, tree.Nodes[0]);
            Assert.Same(renamed, tree.Nodes[1]);
        }

        [Fact]
        public void ViewScrolledToEndShowsAndTapsTheLastItem()
        {
            TapView view = new TapView(new Rectangle(0, 0, 200, 100));
            int clicked = -1;
            view.BlockClick += delegate(object sender, fenlerenViewClickData data) { clicked = data.block == null ? -1 : data.block.ItemNo; };
            for (int i = 0; i < 30; i++)
                view.AddItem("message " + i, 0, Color.Black, Color.White);

            Assert.True(view.ScrollBar.Visible || view.ScrollBar.Maximum > 0);
            Assert.NotEqual(view.ScrollBar.Maximum, view.ScrollBar.Value);
            view.ForceScrollToEnd(true);
            Assert.Equal(view.ScrollBar.Maximum, view.ScrollBar.Value);
            // A forced scroll leaves no position change pending.
            Assert.False(view.ChangePositionAfterLastScroll);
            Assert.True(view.items[29].IsPainted);
            Assert.False(view.items[0].IsPainted);

            // Rows are scrolled whole, so the lowest block on screen is the last item's.
            for (int y = 99; y > 0 && clicked == -1; y--)
                view.Tap(5, y);
            Assert.Equal(29, clicked);
            Assert.Equal("message 29", view.SelectedText);
            view.SelectedText = string.Empty;
            Assert.Null(view.SelectedText);

            // Back at the top, y 2 lands on item 0.
            view.ScrollBar.Value = 0;
            view.Tap(5, 2);
            Assert.Equal(0, clicked);
        }

        [Fact]
        public void ItemSelectionStepsByMessageAndScrollsAlong()
        {
            // As the mail list: three rows per message, the first message selected (modes 3, 4, 4).
            TapView view = new TapView(new Rectangle(0, 0, 200, 60));
            view.LockRefresh = true;
            for (int i = 0; i < 30; i++)
            {
                fenlerenViewItem item = view.AddItem("row " + i, 0, Color.Black, Color.White);
                if (i < 3) item.SelectMode = (i == 0) ? 3 : 4;
            }
            view.LockRefresh = false;
            view.ForceRefreshItems();
            Assert.Equal(0, view.SelectedBlock.ItemNo);

            for (int k = 1; k < 10; k++)
            {
                // Each step moves the three-row selection by three items; after k steps it starts
                // at 3k, with 3k+2 scrolled into view.
                view.items.SelStep(3);
                Assert.Equal(3 * k, view.SelectedBlock.ItemNo);
                Assert.True(view.items[3 * k + 2].IsPainted);
            }
            Assert.False(view.items[0].IsPainted);
            // A step whose end would pass the last item moves nothing.
            view.items.SelStep(1);
            // Rows 27 to 29 are selected; one more step would end at item 30, past the last of
            // items 0 to 29.
            Assert.Same(view.items[27], view.items.SelStart);

            // With nothing selected (an empty mailbox) a step does nothing; a start with no end
            // item, stepped above the first item, stays.
            TapView one = new TapView(new Rectangle(0, 0, 200, 60));
            // Must not throw on an empty view.
            one.items.SelStep(3);
            one.AddItem("a", 0, Color.Black, Color.White).SelectMode = 1;
            one.AddItem("b", 0, Color.Black, Color.White);
            one.items.SelStep(-1);
            Assert.Same(one.items[0], one.items.SelStart);
        }

        [Fact]
        public void LongTextWrapsAtTheViewWidthAndDragSelectsItsLines()
        {
            const string text = "one two three four five six seven eight nine ten eleven twelve";
            TapView view = new TapView(new Rectangle(0, 0, 120, 400));
            view.AddItem(text, 0, Color.Black, Color.White);
            view.AddItem("next", 0, Color.Black, Color.White);

            int next = 2;
            do
            {
                next++;
                view.Tap(2, next);
            }
            while (view.SelectedText != "next" && next < 399);
            // Past y 40 the first item has wrapped onto several lines at 120 pixels wide.
            Assert.True(next > 40);

            // A drag from the first line onto "next" selects the wrapped lines between.
            view.Tap(2, 2);
            view.DragTo(2, next);
            // Wrapped lines of one item come back as its text unbroken; only separate items are
            // joined by "\r\n".
            Assert.Equal(text + "\r\nnext", view.SelectedText);
            Assert.False(view.ScrollBar.Visible);
            // y 399 is below all content, so the selection clears.
            view.Tap(2, 399);
            Assert.Null(view.SelectedText);
        }

        [Fact]
        public void TapOnSettingsCheckboxTogglesItsValueAndOnAValueOpensItsEditorOverIt()
        {
            TapSettings tree = new TapSettings(new Rectangle(30, 0, 200, 300), 16);
            tree.Images = new Bitmap(256, 256);
            fenlerenViewTreeNode group = Node("Main", true);
            tree.Nodes.Add(group);
            fenlerenViewTreeNode row = Node("Show packets", false);
            fenlerenViewTreeSettingsData data = new fenlerenViewTreeSettingsData();
            data.ControlStyle = fenlerenViewControlTypes.Checkbox;
            data.percent = 10;
            data.selected_value = "False";
            data.value = new string[] { "Main", "interface_view_pck_stat", "Show packets", "10", "1", "False" };
            data.node = row;
            row.Tag = data;
            tree.Add(group, row);
            tree.ForceRefreshItems();

            Rectangle box = data.control_block.ClientRectangle;
            // The box ends at the 200-pixel width; the control's own 30-pixel left offset does not
            // enter client coordinates.
            Assert.Equal(200, box.Right);
            // With 16-pixel icons, the unchecked box is image 15 (x 240) and the checked one image
            // 14 (x 224).
            Assert.Equal(15 * 16, data.control_block.ImageRectangle.X);

            tree.Tap(box.X + box.Width / 2, data.control_block.AbsTop + 2);
            Assert.Equal("True", data.selected_value);
            Assert.Equal(14 * 16, data.control_block.ImageRectangle.X);
            // A tap on the caption, left of the box, selects the row and leaves the value as it
            // is.
            tree.Tap(30, data.control_block.AbsTop + 2);
            Assert.Equal("True", data.selected_value);
            Assert.Same(row, tree.SelectedNode);

            // Rows from definitions as the plugins give them: the group is found again by its
            // caption; an editor opens over the value, and the next one commits it first.
            AppFolder.Init();
            tree.AddSettingsNode(new string[] { "[s]mainsect|view_text|Text|50|2|one", "!|01|01|[s]mainsect|view_combo|Combo|50|3|y|x|y" });
            // Both definitions name [s]mainsect, so they share one new group beside "Main".
            Assert.Equal(2, tree.Nodes.Count);
            // The group is captioned with the translated section name, so it is looked up the same
            // way.
            fenlerenViewTreeNodesCollection rows = tree.Nodes.FindByCaption(Global.Config.GetLangValue("[s]mainsect"), true).Nodes;
            fenlerenViewTreeSettingsData text = (fenlerenViewTreeSettingsData)rows.FindByCaption("Text", false).Tag;
            fenlerenViewTreeSettingsData combo = (fenlerenViewTreeSettingsData)rows.FindByCaption("Combo", false).Tag;
            tree.Tap(text.control_block.ClientRectangle.X + 2, text.control_block.AbsTop + 2);
            // The editor opened by the tap is the last child control added.
            Control editor = tree.Controls[tree.Controls.Count - 1];
            Assert.Equal(text.control_block.ClientRectangle.X, editor.Left);
            // The value committed by the next tap is read from the tree's Text, as the assert
            // after it shows.
            tree.Text = "two";
            tree.Tap(combo.control_block.ClientRectangle.X + 2, combo.control_block.AbsTop + 2);
            Assert.Equal("two", text.selected_value);
            Assert.False(tree.Controls.Contains(editor));
            ComboBox choices = (ComboBox)tree.Controls[tree.Controls.Count - 1];
            Assert.Equal(new object[] { "x", "y" }, new System.Collections.ArrayList(choices.Items).ToArray());
        }

        [Fact]
        public void ToolbarInsertShowsTheButtonUnlessHiddenBefore()
        {
            AppFolder.Init();
            foreach (fenlerenToolbarType type in new fenlerenToolbarType[] { fenlerenToolbarType.Standart, fenlerenToolbarType.Custom })
            {
                fenlerenToolbar bar = new fenlerenToolbar(type, new Panel(), new ImageList(), new Bitmap(256, 32));
                fenlerenToolbarButton shown = new fenlerenToolbarButton();
                // As the mail buttons are inserted: hidden until the mail tab shows.
                fenlerenToolbarButton hidden = new fenlerenToolbarButton();
                // Hidden before Insert; Insert must not make it visible.
                hidden.Visible = false;
                bar.Insert(0, shown);
                bar.Insert(0, hidden);
                // The type name tells which toolbar kind failed.
                Assert.True(shown.Visible, type.ToString());
                Assert.False(hidden.Visible, type.ToString());
            }
        }
    }
}
