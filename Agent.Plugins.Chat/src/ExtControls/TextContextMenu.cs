using System;
using System.Windows.Forms;

using dalreNor.Controls;

namespace ExtControls
{
    /// <summary>
    /// One context menu shared by text boxes: cut, copy, paste and select all on the box it was
    /// opened on.
    /// </summary>
    public class TextContextMenu
    {
        private static ContextMenu menu;

        public static ContextMenu Menu
        {
            get
            {
                if (menu == null)
                {
                    menu = new ContextMenu();
                    AddItem("Cut", new EventHandler(Cut_Click));
                    AddItem("Copy", new EventHandler(Copy_Click));
                    AddItem("Paste", new EventHandler(Paste_Click));
                    AddItem("Select all", new EventHandler(SelectAll_Click));
                }
                return menu;
            }
        }

        private static void AddItem(string text, EventHandler handler)
        {
            MenuItem mi = new MenuItem();
            mi.Text = text;
            mi.Click += handler;
            menu.MenuItems.Add(mi);
        }

        private static TextBox Box
        {
            get { return menu.SourceControl as TextBox; }
        }

        private static void Cut_Click(object sender, EventArgs e)
        {
            TextBox tb = Box;
            if (tb == null || tb.SelectionLength == 0)
                return;
            fenlerenClipboard.Text = tb.SelectedText;
            tb.SelectedText = string.Empty;
        }

        private static void Copy_Click(object sender, EventArgs e)
        {
            TextBox tb = Box;
            if (tb == null || tb.SelectionLength == 0)
                return;
            fenlerenClipboard.Text = tb.SelectedText;
        }

        private static void Paste_Click(object sender, EventArgs e)
        {
            TextBox tb = Box;
            if (tb != null)
                tb.SelectedText = fenlerenClipboard.Text;
        }

        private static void SelectAll_Click(object sender, EventArgs e)
        {
            TextBox tb = Box;
            if (tb != null)
                tb.SelectAll();
        }
    }
}
