/*
 * A tree control built on fenlerenView. Nodes live in the node collection installed as blocks, and
 * each added node also becomes an item laid out with one column template. A click on a block
 * selects the node that owns it, toggles groups, and raises the selection and click events. Keys
 * act on key-up: arrows move the selection through visible nodes with PrevVisible and NextVisible,
 * and Left, Right and Enter collapse or expand groups. A timer replays a held key every 200 ms,
 * and the selected node is highlighted through the Selected flag of its text blocks.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
namespace dalreNor.Controls.fenlerenView
{
	public class fenlerenViewTree : fenlerenView
	{
		/// <summary>
		/// Forwards to the item collection's NodeFirstSpace, which GetColumn also compares left
		/// edges against.
		/// </summary>
		public int ChildNodesOffset 
		{
			get 
			{
				// The cast holds only after the (Rectangle,int) constructor has installed a
				// fenlerenViewItemNodesCollection. The parameterless constructor does not install
				// it.
				return ((fenlerenViewItemNodesCollection)items).NodeFirstSpace;
			}
			set
			{
				((fenlerenViewItemNodesCollection)items).NodeFirstSpace = value;
			}
		}
		/// <summary>
		/// Backing delegates for the two events, which use explicit accessors.
		/// </summary>
		private EventHandler _OnSelectedNodeChanged;
		private EventHandler _OnNodeClick;
		public event EventHandler OnSelectedNodeChanged
		{
			add {_OnSelectedNodeChanged += value;}
			remove {_OnSelectedNodeChanged -= value;}
		}
		public event EventHandler OnNodeClick
		{
			add {_OnNodeClick += value;}
			remove {_OnNodeClick -= value;}
		}
		/// <summary>
		/// The layout is refreshed only when the value actually changes.
		/// </summary>
		public bool HideEmptyGroup
		{
			get
			{
				return ((fenlerenViewItemNodesCollection)items).HideEmptyGroup;
			}
			set
			{
				if (value!=((fenlerenViewItemNodesCollection)items).HideEmptyGroup) 
				{
					((fenlerenViewItemNodesCollection)items).HideEmptyGroup = value;
					this.ForceRefreshItems();
				}
			}
		}
		/// <summary>
		/// Looked up by the index argument of fenlerenViewTreeNode.AnimationIndex.
		/// </summary>
		public dalreNor.Core.fenlerenAnimationCollection NodesAnimation = new dalreNor.Core.fenlerenAnimationCollection();
		/// <summary>
		/// Setting the filter reapplies it at once, even when the value is unchanged.
		/// </summary>
		public string NodeFilter
		{
			get
			{
				return _NodeFilter;
			}
			set
			{
				_NodeFilter = value;
				this.ApplyNodeFilter();
			}
		}
		private string _NodeFilter = string.Empty;
		/// <summary>
		/// Stays null when the parameterless constructor is used, so every use is null-checked.
		/// </summary>
		private System.Windows.Forms.Timer repeat_timer = null;
		public fenlerenViewTreeNode SelectedNode
		{
			get
			{
				return _SelectedNode;
			}
			set
			{
				// The old node's text blocks are unhighlighted before the reference is replaced;
				// otherwise their highlight would remain.
				if (_SelectedNode!=null) this.SetBlocksSelectedStatus(false);
				_SelectedNode = value;
				if (_SelectedNode==null) 
				{
					this.Invalidate();
					return;
				}
				this.SetBlocksSelectedStatus(true);
				this.Invalidate();
			}
		}
		protected fenlerenViewTreeNode _SelectedNode = null;
		/// <summary>
		/// Index of the selected node within its own sibling list.
		/// </summary>
		private int _SelectedIndex = -1;

		/// <summary>
		/// Scroll value at the last text-block click, compared on the next one.
		/// </summary>
		private int vs_value = 0;

		public fenlerenViewTree(Rectangle size,int IconsSize) 
		{
			this.repeat_timer = new Timer();
			this.repeat_timer.Interval = 200;
			this.repeat_timer.Tick += new System.EventHandler(this.repeat_timer_Tick);
			

			this.InitComponent(false,false);
			this.items = new fenlerenViewItemNodesCollection();
			fenlerenViewNodeCollection _blocks = new fenlerenViewNodeCollection();
			// fenlerenViewTreeNodesCollection.Add reads parent.owner for the icon size, so the
			// owner must be set before any node is added.
			_blocks.owner = this;
			this.blocks =  _blocks;
			this.DefaultFont = this.Font;
			this.templates = new fenlerenViewTemplateCollection();
			this.fonts = new fenlerenViewFontCollection();
			((fenlerenViewItemNodesCollection)items).TemplateID = AddTemplate(new fenlerenViewTemplateColumn());
			((fenlerenViewTemplateColumn)templates[((fenlerenViewItemNodesCollection)items).TemplateID]).ImagesHeight = IconsSize;
			this.BlockClick+= new fenlerenViewOnClick(this.fenlerenViewTree_BlockClick);
			this._enable_select = false;
			_onlyfullblockdraw = true;

			this.SetSize(size);
		}
		private System.Windows.Forms.KeyEventArgs _KeyDownE;
		private bool IsTimerCall;
		/// <summary>
		/// Replays the stored key-down event as a key-up. IsTimerCall tells OnKeyUp not to stop the
		/// timer, so holding Down for about 600 ms moves the selection roughly three nodes.
		/// </summary>
		private void repeat_timer_Tick(object sender, System.EventArgs e)
		{
			if (this._KeyDownE!=null)
			{
				this.IsTimerCall = true;
				this.OnKeyUp(_KeyDownE);
			}
		}
		public fenlerenViewTree()
		{
		}
		~fenlerenViewTree()
		{
			try 
			{
				this.BlockClick-= new fenlerenViewOnClick(this.fenlerenViewTree_BlockClick);
				Dispose();
			}
			catch {}
		}
		/// <summary>
		/// Only nodes in the top-level collection are checked, and groups are never filtered.
		/// Matching is a case-insensitive substring test: the filter "an" keeps "Anna" and filters
		/// "Bob". An empty filter clears every flag.
		/// </summary>
		private void ApplyNodeFilter()
		{
			for (int i = 0; i < this.Nodes.Count; i++) 
			{
				Controls.fenlerenView.fenlerenViewTreeNode nd = this.Nodes[i];
				if (!nd.IsGroup) 
				{
					if (this._NodeFilter == string.Empty) 
					{
						nd.Filtered = false;
					}
					else if (nd.Text.ToLower().IndexOf(this._NodeFilter.ToLower())!=-1)
					{
						nd.Filtered = false;
					}
					else 
					{
						nd.Filtered = true;
					}
				}
			}
			this.ForceRefreshItems();
		}
		protected void fenlerenViewTree_BlockClick(object sender, fenlerenViewClickData eventdata)
		{
			
			// A click on no block clears the selection and raises the change event even if nothing
			// was selected.
			if (eventdata.BlockID==-1 | eventdata.block==null) 
			{
				this.SelectedNode = null;
				if (_OnSelectedNodeChanged!=null) _OnSelectedNodeChanged(this,new EventArgs());
				return;
			}
			object owner = eventdata.block.owner;
			if (owner==null) return;
			// The exact type is compared, so blocks owned by anything else are ignored.
			if (owner.GetType()!=typeof(fenlerenViewTreeNode)) return;
			bool needinvalidate = false;
			fenlerenViewTreeNode nd = (fenlerenViewTreeNode)owner;

			bool raise_event = false;
			if (this.SelectedNode!=nd) raise_event = true;
			// The setter moves the highlight to the new node's text; a text-block click then
			// narrows it to that block below.
			this.SelectedNode = nd;
			_SelectedIndex = Nodes.GetIndex(nd);
			if (raise_event & _OnSelectedNodeChanged!=null) _OnSelectedNodeChanged(this,new EventArgs());
			if (_OnNodeClick!=null)
				_OnNodeClick(this,new EventArgs());
			try 
			{
				if (eventdata.block.Type==fenlerenViewBlockType.Text) 
				{
					// The argument says whether the scroll position differs from the one at the
					// previous text click.
					this.UnSelectBlocks(!(vs_value==vs.Value));
					vs_value = vs.Value;
					eventdata.block.Selected = true;
					needinvalidate = true;
				}
				
				// ImageIndex 0 is shown for a collapsed node and 1 for an expanded one, here and
				// in SetCollapsedStatus.
				if (nd.HasChild) 
				{
					nd.Collapsed = !nd.Collapsed;
					if (nd.Collapsed) 
					{
						nd.ImageIndex = 0;
					}
					else 
					{
						nd.ImageIndex = 1;
					}
					// The items are laid out again before the scroll bar is checked, so it sees
					// the new height.
					this.ForceRefreshItems();
					this.CheckScrollBar();
					needinvalidate = true;
				}
				if (needinvalidate) this.Invalidate();
				Focus();
			}
			catch {}
		}
		/// <summary>
		/// Only text blocks carry the highlight; image blocks are left as they are.
		/// </summary>
		private void SetBlocksSelectedStatus(bool sel)
		{
			if (_SelectedNode==null) return;
			for (int i = 0; i < _SelectedNode.blocks.Count;i++)
			{
				fenlerenViewBlock block = _SelectedNode.blocks[i];
				if (block.Type==fenlerenViewBlockType.Text) 
				{
					block.Selected = sel;
				}
			}
		}
		/// <summary>
		/// When the first block of the selected node is not painted, the scroll bar moves one step
		/// toward it. Returns true only when it scrolled; the caller invalidates only on false.
		/// With vs.Value 5 and Maximum 5, a downward step gives 6 and returns false.
		/// </summary>
		private bool CheckScrollAfterChangeSelected(bool direction)
		{
			if (SelectedNode==null) return false;
			if (SelectedNode.blocks.Count==0) return false;
			fenlerenViewBlock fblock = SelectedNode.blocks[0];
			if (this.IsPaintedBlock(fblock)) return false;
			int v = vs.Value;
			if (direction) 
			{
				v++;
				if (v>vs.Maximum) return false;
			}
			else 
			{
				v--;
				if (v<vs.Minimum) return false;
			}
			vs.Value = v;
			return true;
		}
		/// <summary>
		/// Needs a selected node; OnKeyUp returns earlier when there is none. The highlight is
		/// reapplied after the relayout.
		/// </summary>
		private void SetCollapsedStatus(bool collapsed)
		{
			if (!SelectedNode.IsGroup) return;
			SelectedNode.Collapsed = collapsed;
			SelectedNode.ImageIndex = (SelectedNode.Collapsed)?0:1;
			this.ForceRefreshItems();
			this.SetBlocksSelectedStatus(true);
			Invalidate();
		}
		/// <summary>
		/// Always collapses the node, and recalculates items only when the node asks for it.
		/// </summary>
		private void SetCollapsedStatus(fenlerenViewTreeNode node)
		{
			if (node==null) return;
			if (!node.IsGroup) return;
			node.Collapsed = true;
			node.ImageIndex = (node.Collapsed)?0:1;
			if (node.NeedRecalc)
			{
				items.RecalcItems(ref blocks,ref templates,ref fonts);
			}
			this.CheckScrollBar();
			this.SetBlocksSelectedStatus(true);
			Invalidate();
		}
		/// <summary>
		/// For a child, returns the previous visible sibling or else the parent. For a root,
		/// returns the previous visible root, or the last visible child of that root when it is an
		/// expanded group. Returns null before the first root.
		/// </summary>
		private fenlerenViewTreeNode PrevVisible(fenlerenViewTreeNode node) 
		{

			int i = Nodes.GetIndex(node);

			i--;
			for (;i>-1;i--) 
			{
				if (node.parent!=null) 
				{
					if (node.parent.Nodes[i].Visible) 
					{
						return node.parent.Nodes[i];
					}
				}
				else 
				{
					fenlerenViewTreeNode tmpnode = Nodes[i];
					if (tmpnode.Visible) 
					{
						if (tmpnode.IsGroup) 
						{
							if (tmpnode.Nodes.Count>0 & !tmpnode.Collapsed) 
							{
								for (int k = tmpnode.Nodes.Count-1;k>=0;k--) 
								{
									if (tmpnode.Nodes[k].Visible) 
									{
										return tmpnode.Nodes[k];
									}
								}
							}
							return tmpnode;
						}
						return tmpnode;
					}
				}
			}
			if (node.parent!=null) 
			{
				return node.parent;
			}
			return null;
		}
		/// <summary>
		/// An expanded group with children goes to its first visible child; otherwise the next
		/// visible sibling is returned. After a group's last child comes the next visible root. If
		/// there is none, the node itself is returned, while a root at the end gives null.
		/// </summary>
		private fenlerenViewTreeNode NextVisible(fenlerenViewTreeNode node1) 
		{
			int i = Nodes.GetIndex(node1); // Идяем по всем, а не только по видимым
			fenlerenViewTreeNode node = node1;
			int count = Nodes.Count;
			if (node.parent!=null) count = node.parent.Nodes.Count;
			i++;
			if (node.IsGroup & node.Nodes.Count>0 & !node.Collapsed) 
			{
				for (int k = 0; k<node.Nodes.Count;k++) 
				{
					if (node.Nodes[k].Visible) 
					{
						return node.Nodes[k];
					}
				}
			}
			for (;i<count;i++) 
			{
				if (node.parent!=null) 
				{
					if (node.parent.Nodes[i].Visible) 
					{
						return node.parent.Nodes[i];
					}
				}
				else 
				{
					if (Nodes[i].Visible) 
					{
						return Nodes[i];
					}
				}
			}
			if (node.parent!=null) 
			{
				// The parent is looked up in the top-level collection by its sort key.
				int nextindex = Nodes.GetIndexChild(node.parent);
				nextindex++;
				for (;nextindex<Nodes.Count;nextindex++) 
				{
					if (Nodes[nextindex].Visible) 
					{
						return Nodes[nextindex];
					}
				}
				return node1;
			}
			return null;
		}
		/// <summary>
		/// Column 2 when the last block has a positive HOffset, otherwise 1. A first block starting
		/// at 0 or at NodeFirstSpace forces column 1. Example: last HOffset 10, left 120 and
		/// NodeFirstSpace 20 give 2. A node without blocks gives 1.
		/// </summary>
		private int GetColumn(fenlerenViewTreeNode node) 
		{
			int hoffset = 0;
			int left = 0;
			if (node.blocks.Count>0) 
			{
				hoffset = node.blocks[node.blocks.Count-1].HOffset;
				left = node.blocks[0].ClientRectangle.Left;
			}
			int column = (hoffset>0)?2:1;
			if (left==0 | left==((fenlerenViewItemNodesCollection)items).NodeFirstSpace) column = 1;
			return column;
		}


		public int ColumnsCount 
		{
			set 
			{
				((fenlerenViewItemNodesCollection)items).ColumnCount = value;
			}
		}
		/// <summary>
		/// The first key-down is kept until key-up or focus loss, so repeated key-downs do not
		/// replace it.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (_KeyDownE==null) this._KeyDownE = e;
			e.Handled = true;
			if (this.repeat_timer!=null) 
			{
				this.repeat_timer.Enabled = true;
			}
			base.OnKeyDown (e);
		}
		/// <summary>
		/// The key-up of a held key goes elsewhere once focus leaves, so the repeat stops here.
		/// </summary>
		protected override void OnLostFocus(EventArgs e)
		{
			_KeyDownE = null;
			if (this.repeat_timer!=null) this.repeat_timer.Enabled = false;
			base.OnLostFocus (e);
		}
		
		/// <summary>
		/// A real key-up stops the repeat; a timer call only clears its flag.
		/// </summary>
		protected override void OnKeyUp(KeyEventArgs e)
		{
			if (!IsTimerCall) 
			{
				_KeyDownE = null;
				if (this.repeat_timer!=null) this.repeat_timer.Enabled = false;
			}
			else IsTimerCall = false;
			bool isgroup = false;
			bool nodecollapsed = true;
			// With nothing selected no key has any effect, and base.OnKeyUp is not called.
			if (_SelectedNode!=null) 
			{
				isgroup = _SelectedNode.IsGroup;
				nodecollapsed = _SelectedNode.Collapsed;
			}
			else return;
			fenlerenViewTreeNode nd = _SelectedNode;
			bool CanChangeSelected = false;
			bool direction = false;
			
			// Left collapses an expanded group and Right expands a collapsed one. Otherwise Right
			// and Left move like Down and Up, but without matching columns.
			if (e.KeyCode==Keys.Left & isgroup & !nodecollapsed) 
			{
				SetCollapsedStatus(true);
				return;
			}
			else if (e.KeyCode==Keys.Right & isgroup & nodecollapsed) 
			{
				SetCollapsedStatus(false);
				return;
			}
			else if (e.KeyCode==Keys.Right) 
			{
				nd = NextVisible(_SelectedNode);
				if (nd!=null) 
				{
					CanChangeSelected = true;
					direction = true;
				}
			}
			else if (e.KeyCode==Keys.Left)
			{
				nd = PrevVisible(_SelectedNode);
				CanChangeSelected = (nd!=null);
			}
			else if (e.KeyCode==Keys.Enter) 
			{
				if (_SelectedNode.IsGroup) 
				{
					SetCollapsedStatus(!_SelectedNode.Collapsed);
					return;
				}
			}
			else if (e.KeyCode==Keys.Up) 
			{
				// Walks back until it finds a node in the same column as the selection, or a
				// group.
				nd = PrevVisible(_SelectedNode);

				if (nd!=null) 
				{
					int selcolumn = GetColumn(_SelectedNode);
					while (nd!=null) 
					{
						if (GetColumn(nd)==selcolumn | nd.IsGroup) 
						{
							CanChangeSelected = true;
							break;
						}
						nd = PrevVisible(nd);
					}
				}
			}
			else if (e.KeyCode==Keys.Down) 
			{
				nd = NextVisible(_SelectedNode);
				if (nd!=null) 
				{
					int selcolumn = GetColumn(_SelectedNode);
					while (nd!=null) 
					{
						if (GetColumn(nd)==selcolumn | nd.IsGroup) 
						{
							CanChangeSelected = true;
							direction = true;
							break;
						}
						// The last child of the last group has no next node: NextVisible gives it back.
						if (NextVisible(nd)==nd) break;
						nd = NextVisible(nd);
					}
				}
			}
			else if (e.KeyCode==Keys.Space | e.KeyCode==Keys.D0) 
				// D0 вместо Keys.Space почему-то так надо
			{
				if (_SelectedNode==null) return;
				if (_SelectedNode.IsGroup) return;
				fenlerenViewTreeNode basenode = _SelectedNode.parent;
				// The setter clears the contact's highlight.
				this.SelectedNode = _SelectedNode.parent;
				this.SetCollapsedStatus(basenode);
			}
			// The setter is bypassed, so the highlight is moved by hand and OnSelectedNodeChanged
			// is not raised.
			if (CanChangeSelected)  
			{
				this.SetBlocksSelectedStatus(false);
				_SelectedNode = nd;
				_SelectedIndex = Nodes.GetIndexChild(nd);
				this.SetBlocksSelectedStatus(true);
				if (!this.CheckScrollAfterChangeSelected(direction)) Invalidate();
				return;
			}
			base.OnKeyUp (e);
		}
		
		
		#region Список узлов
		/// <summary>
		/// The top-level node list; children are kept in each group's own Nodes.
		/// </summary>
		public fenlerenViewTreeNodesCollection Nodes 
		{
			get 
			{
				return ((fenlerenViewNodeCollection)blocks).Values;
			}
		}
		/// <summary>
		/// A null parent adds the node at the top level. Each node, child or not, also gets an
		/// item, and the first node added becomes the selection.
		/// </summary>
		public void Add(fenlerenViewTreeNode parent,fenlerenViewTreeNode node) 
		{

			if (parent!=null) 
			{
				parent.Add(node);
			}
			else 
			{
				Nodes.Add(node);
			}
			fenlerenViewItem it = new fenlerenViewItem(node,((fenlerenViewItemNodesCollection)items).TemplateID);
			this.AddItem(it);
			if (_SelectedNode==null) 
			{
				SelectedNode = node;
			}
		}
		#endregion
	}
}
