/*
 * Flattens the tree's nodes into one list of drawing blocks. Root nodes that are visible and not
 * disabled give their blocks in the order of the node collection; an expanded group's visible
 * children follow it. The list is cached in block_cache and rebuilt on the next indexer or Count
 * read after cache_bad is set. The owner link lets node addition reach the tree for its icon size.
 */
namespace dalreNor.Controls.fenlerenView
{
	/// <summary>
	/// Список узлов для отрисовки
	/// </summary>
	public class fenlerenViewNodeCollection : ImgsViewBlockCollection
	{
		public fenlerenViewTree owner;
		private fenlerenViewTreeNodesCollection _elems;
		private int _height = 0;
		private fenlerenViewBlockCollection block_cache = new fenlerenViewBlockCollection();
		/// <summary>
		/// fenlerenViewTreeNode.Add sets this, and the indexer and Count then rebuild the flat block
		/// list lazily.
		/// </summary>
		public bool cache_bad = true;
		public fenlerenViewNodeCollection()
		{
			_elems = new fenlerenViewTreeNodesCollection();
			// The back link lets the nodes collection reach owner and lets
			// fenlerenViewTreeNode.Add mark this cache stale.
			_elems.parent = this;
		}
		public fenlerenViewTreeNodesCollection Values 
		{
			get 
			{
				return _elems;
			}
			set 
			{
				_elems = value;
			}
		}
		public void Clear() 
		{
			_height = 0;
		}
		public fenlerenViewBlock this[int index] 
		{
			get 
			{
				if (cache_bad) this.RefreshCache();
				return block_cache[index];
			}
			set 
			{
			}
		}
		/// <summary>
		/// Parents are added before their children, so the blocks follow display order: an expanded
		/// group G with children A and B gives G's blocks, then A's, then B's.
		/// </summary>
		public void RefreshCache() 
		{
			block_cache.Clear();
			int ecount = _elems.Count;
			for (int i = 0;i<ecount;i++) 
			{
				if (_elems[i].Visible && !_elems[i].Disable) 
				{
					for (int k = 0;k<_elems[i].blocks.Count;k++) 
					{
						block_cache.Add(_elems[i].blocks[k]);
					}
					if (_elems[i].IsGroup & !_elems[i].Collapsed)
						AddElems(_elems[i].Nodes);
				}
			}
			cache_bad = false;
		}
		/// <summary>
		/// Adds the blocks of each visible child but does not look at that child's own children.
		/// </summary>
		private void AddElems(fenlerenViewTreeNodesCollection nodes) 
		{
			int ecount = nodes.Count;
			for (int i = 0;i<ecount;i++) 
			{
				if (nodes[i].Visible && !nodes[i].Disable) 
				{
					for (int k = 0;k<nodes[i].blocks.Count;k++) 
					{
						block_cache.Add(nodes[i].blocks[k]);
					}
				}
			}
		}
		public fenlerenViewBlockCollection BlockCache 
		{
			get 
			{
				return block_cache;
			}
		}
		public int Add(fenlerenViewBlock block) 
		{
			return -1;
		}

		public int Count 
		{
			get 
			{
				if (cache_bad) this.RefreshCache();
				return block_cache.Count;
			}
		}
		public int Height 
		{
			get 
			{
				return _height;
			}
			set 
			{
				_height = value;
			}
		}
	}
}
