/*
 * A borderless popup menu form drawn with a one-column tree. CreateMenu turns a flat list of image
 * index and caption pairs into fenlerenMenuItem objects, which fenlerenMenuItems adds both to its
 * list and to the tree as nodes, then sizes the form to the items and shows it. Each node carries
 * its item in Tag, so a click or Return on a node raises that item's OnClick handlers and then
 * closes the form; losing activation closes it too.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;

using dalreNor.Core;



namespace dalreNor.Interface
{
	public class fenlerenPopupMenu : Form
	{
		private dalreNor.Controls.fenlerenView.fenlerenViewTree tree;
		public fenlerenMenuItems MenuItems;

		public fenlerenPopupMenu()
		{
			
			//
			// Required for Windows Form Designer support
			//
			#region MenuForm
			InitializeComponent();
			#endregion

			InitControls();
		}

		protected override void Dispose(bool disposing)
		{
			if (tree!=null) 
			{
				tree.Images = null;
				tree.Dispose();
			}
			base.Dispose (disposing);
		}

		private void InitializeComponent()
		{
			this.ClientSize = new System.Drawing.Size(240, 294);
			this.ControlBox = false;
			this.FormBorderStyle = FormBorderStyle.None;
			this.Deactivate+=new EventHandler(fenlerenPopupMenu_Deactivate);
		}
		
		/// <summary>
		/// Initialize all controls of form.
		/// </summary>
		private void InitControls()
		{
			// The form starts as large as the working area so the tree can lay out items before
			// CreateMenu measures them.
			this.Height= Screen.PrimaryScreen.WorkingArea.Height;
			this.Width = Screen.PrimaryScreen.WorkingArea.Width;
			int itemheight = (Global.Config.settings_vgamode)?32:16;
			tree = new dalreNor.Controls.fenlerenView.fenlerenViewTree(new Rectangle(0,0,this.Width, this.Height), itemheight);
			(tree.templates[0] as dalreNor.Controls.fenlerenView.fenlerenViewTemplateColumn).ImagesHeight=itemheight;
			(tree.items as dalreNor.Controls.fenlerenView.fenlerenViewItemNodesCollection).ColumnCount=1;
			tree.HideEmptyGroup = false;

			tree.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;

			tree.OnNodeClick+=new EventHandler(tree_OnNodeClick);
			tree.KeyDown+=new KeyEventHandler(tree_KeyDown);
			tree.Nodes.DisableSorting = true;

			this.Controls.Add(tree);
			MenuItems = new fenlerenMenuItems(tree);
		}

		private void tree_KeyDown(object sender, KeyEventArgs e)
		{
			if (tree.SelectedNode==null)
				return;

			if (e.KeyCode == System.Windows.Forms.Keys.Return)
			{
				OnSelectNode();
			}
		}

		private void tree_OnNodeClick(object sender, EventArgs e)
		{
			OnSelectNode();
		}

		private void OnSelectNode()
		{
			if (tree.SelectedNode==null)
				return;

			// The node's Tag is the fenlerenMenuItem set in that item's constructor.
			fenlerenMenuItem SelItem = (fenlerenMenuItem)tree.SelectedNode.Tag;
			SelItem.Click();
			this.Close();
		}

		public Bitmap Images
		{
			get
			{
				return tree.Images;
			}
			set
			{
				tree.Images=value;
			}
		}

		/// <summary>
		/// items holds pairs, image index then caption, so {"3","Open","5","Close"} gives two
		/// items. It needs an even count of at least two, since the first node is selected, and
		/// each index must parse as an integer.
		/// </summary>
		public void CreateMenu(string[] items, System.Drawing.Point coords)
		{
			for (int i = 0; i < items.Length; i+=2)
			{
				fenlerenMenuItem menuitem = new fenlerenMenuItem(items[i+1], Convert.ToInt32(items[i]));
				MenuItems.Add(menuitem);
			}
			tree.ForceRefreshItems();

			int Height = 0;
			int Width = 0;

			// Height sums the first block of each node that has more than one block; width is the
			// largest right edge of each such node's second-to-last block.
			for (int i = 0; i < tree.Nodes.Count; i++)
			{
				dalreNor.Controls.fenlerenView.fenlerenViewTreeNode node = tree.Nodes[i];
				if (node.blocks.Count>1)
				{					
					Height = Height + node.blocks[0].ClientRectangle.Height;
					int tmp = node.blocks[node.blocks.Count -2].ClientRectangle.X + node.blocks[node.blocks.Count -2].ClientRectangle.Width;
					if (Width<tmp)
						Width = tmp;					
				}
			}
			Height+=2;

			if (Width>Screen.PrimaryScreen.WorkingArea.Width)
				Width = Screen.PrimaryScreen.WorkingArea.Width-2;
			if (Height>Screen.PrimaryScreen.WorkingArea.Height)
				Height = Screen.PrimaryScreen.WorkingArea.Height-2;

			// The menu is pinned to the bottom of the working area, and only coords.X is used.
			// Three rows whose first blocks are 16 tall give 50, so on a 294-pixel area Top is
			// 244.
			int nTop = Screen.PrimaryScreen.WorkingArea.Height - Height;

			this.Height = Height;
			this.Width = Width;
			this.Top = nTop;
			this.Left = coords.X;

			tree.SetSize(new Rectangle(0,0,Width, Height));
			tree.SelectedNode = tree.Nodes[0];
			tree.ForceRefreshItems();
			this.Show();
			tree.Focus();
		}

		private void fenlerenPopupMenu_Deactivate(object sender, EventArgs e)
		{
			this.Close();
		}
	}

	public class fenlerenMenuItem 
	{
		public dalreNor.Controls.fenlerenView.fenlerenViewTreeNode _node;
		event EventHandler click;
		public event EventHandler OnClick 
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				click+=value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				click-=value;
			}
		}
		public object Tag;
		public void Click()
		{
			if (click!=null)
				click(this, new EventArgs());
		}
		public dalreNor.Controls.fenlerenView.fenlerenViewTree _parent;

		public fenlerenMenuItem(string caption, int imageindex)
		{
			_node = new dalreNor.Controls.fenlerenView.fenlerenViewTreeNode();
			_node.Text = caption;
			_node.ImageIndex = imageindex;
			_node.IsGroup = false;
			_node.Tag = this;
		}
	}

	public class fenlerenMenuItems
	{
		private ArrayList _elems;
		private dalreNor.Controls.fenlerenView.fenlerenViewTree _tree;
		public virtual void Clear()
		{
			_elems.Clear();
			_tree.Nodes.Clear();
		}

		public fenlerenMenuItems(dalreNor.Controls.fenlerenView.fenlerenViewTree tree)
		{
			_elems = new ArrayList();
			_tree = tree;
		}

		public virtual fenlerenMenuItem this[int key]
		{
			get
			{
				return (fenlerenMenuItem)_elems[key];
			}
			set
			{
				// Out-of-range keys are ignored, and a replaced item changes only the list, not
				// the tree node already shown.
				if(_elems.Count>key) 
				{
					_elems[key] =value;
				}
			}
		}
		public virtual int Add(fenlerenMenuItem item)
		{
			// The item's node goes into the tree at top level, and the returned value is the
			// item's index in the list.
			item._parent = _tree;
			_tree.Add(null, item._node);
			return _elems.Add(item);
		}
		public void Remove(int pos)
		{
		}

		public virtual int Count
		{
			get
			{
				return _elems.Count;
			}
		}
	}
}
