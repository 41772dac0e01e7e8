/*
 * Keeps an ordered list of fenlerenViewItem objects and tracks a selected range between a start
 * item and an end item. RecalcItems asks each item to compute itself against the shared block,
 * template and font collections. SelStep moves the marked range and may scroll the owner's scroll
 * bar. fenlerenViewItemNodesCollection replaces that per-item pass with a walk over the tree nodes
 * held by the block collection. It feeds group headers and leaf rows, singly or in pairs, to one
 * template's CalcModule.
 */
using System;
using System.Collections;
using System.Windows.Forms;

namespace dalreNor.Controls.fenlerenView
{
	/// <summary>
	/// Выполняет функции :
	///     Хранит информацию об элементах типа fenlerenViewItem
	/// </summary>
	public class fenlerenViewItemCollection : ImgsViewItemCollection
	{
		/// <summary>
		/// Backing list. The typed members cast on the way out, so anything stored here must be a
		/// fenlerenViewItem.
		/// </summary>
		private ArrayList _elems;
		/// <summary>
		/// Must be set before SelStep moves a selection, because the scroll step reads
		/// owner.ScrollBar.
		/// </summary>
		public  fenlerenView owner;

        private fenlerenViewItem _SelStart;
        private fenlerenViewItem _SelEnd;
		/// <summary>
		/// While true, SetSelStart and SetSelEnd ignore their calls. SelStep sets it around the
		/// loops that clear or restore SelectMode marks, so any such calls made then leave the
		/// stored ends unchanged.
		/// </summary>
		private bool _lock;
		

		public fenlerenViewItemCollection()
		{
            _elems = new ArrayList();
		}

        /// <summary>
        /// Only the list is emptied. SelStart and SelEnd keep whatever items they last held.
        /// </summary>
        public void Clear()
        {
            _elems.Clear();
        }

        public fenlerenViewItem this[int key]
        {
            get
            {
                return (fenlerenViewItem)_elems[key];
            }
            set
            {
                _elems[key] = value;
            }
        }

		public void Insert(int position, fenlerenViewItem item)
		{
			_elems.Insert(position, item);
		}

        public int IndexOf(fenlerenViewItem item)
        {
            return _elems.IndexOf(item);
        }
		
		public int Add(fenlerenViewItem block)
		{
			return _elems.Add(block);
		}

		public Int32 Count
		{
			get
			{
				return _elems.Count;
			}
		}

		/// <summary>
		/// Uses the same three collections for every item, in list order. Subclasses replace the
		/// whole pass.
		/// </summary>
		public virtual void RecalcItems(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts)
		{
            for (int i = 0; i<this.Count; i++)
			{
				this[i].CalcItem(blocks, templates, fonts);
			}
		}

		#region Selection Methods

        public fenlerenViewItem SelStart
        {
            get
            {
                return _SelStart;
            }
        }

        /// <summary>
        /// Has no effect while _lock is set.
        /// </summary>
        public void SetSelStart(fenlerenViewItem item)
		{			
            if (_lock) { return; }
            _SelStart = item;
		}

        public void SetSelEnd(fenlerenViewItem item)
		{			
            if (_lock) { return; }
            _SelEnd = item;
		}

		/// <summary>
		/// Shifts the whole selected range by step items (negative moves up). Example: start 5, end
		/// 7, step 1 marks 6 as start and 8 as end. A step that would leave the list changes nothing.
		/// </summary>
		public void SelStep(Int32 step)
		{
            // Nothing selected (an empty mail list): nothing to move.
            if (_SelStart == null) { return; }
			// An item that is not in the list gives -1 here, and the range checks below then
			// decide the outcome.
			Int32 startIndex = _elems.IndexOf(_SelStart);
            // The start item's mode picks the marking scheme. Mode 3 marks the first item 3 and
            // every later item 4. Any other mode marks only the two ends, as 1 and 2.
            int mode = _SelStart.SelectMode;            

            // With no end item, the range is taken as the start item plus the one after it.
            int endIndex = startIndex + 1;
            if (_SelEnd != null) { endIndex = _elems.IndexOf(_SelEnd); }
            
            //Если невозможно больше двигать в этом направлении то выходим
            if ((startIndex > endIndex) || (startIndex + step < 0) || (Math.Max(endIndex, endIndex + step) >= _elems.Count)) { return; }
			try
			{
				// Clearing runs from startIndex through endIndex inclusive, so every mark of the
				// old range is dropped before the new one is placed.
				_lock = true;
				for(Int32 i = startIndex; i<=endIndex; i++)
				{
                    ((fenlerenViewItem)(_elems[i])).SelectMode = 0;
				}				
				_lock = false;

                // Example in mode 3: range 4..6 with step -1 marks 3 as 3, and 4 and 5 as 4.
                if (mode == 3)
                {
                    ((fenlerenViewItem)(_elems[startIndex + step])).SelectMode = 3;
                    for (int i = startIndex + step + 1; i <= endIndex + step; i++)
                    {
                        ((fenlerenViewItem)(_elems[i])).SelectMode = 4;
                    }
                }
                else
                {
                    ((fenlerenViewItem)(_elems[startIndex + step])).SelectMode = 1;
                    ((fenlerenViewItem)(_elems[endIndex + step])).SelectMode = 2;
                }

                // The view scrolls by |step| only when the leading end of the moved range is not
                // painted, and not beyond either end of the scroll range.
                if (step > 0) { if (!_SelEnd.IsPainted) owner.ScrollBar.Value = Math.Min(owner.ScrollBar.Maximum, owner.ScrollBar.Value + Math.Abs(step)); }
                else { if (!_SelStart.IsPainted) owner.ScrollBar.Value = Math.Max(owner.ScrollBar.Minimum, owner.ScrollBar.Value - Math.Abs(step)); }
			}
			catch
			{
				// Reached when marking or scrolling fails part way. The old marks go back at their
				// old indices under the lock.
				_lock = true;
                // Mode 3 restores by index. The other branch restores through the stored start and
                // end items.
                if (mode == 3)
                {
                    ((fenlerenViewItem)(_elems[startIndex])).SelectMode = 3;
                    for (int i = startIndex + 1; i <= endIndex; i++)
                    {
                        ((fenlerenViewItem)(_elems[i])).SelectMode = 4;
                    }
                }
                else
                {
                    _SelStart.SelectMode = 1;
                    _SelEnd.SelectMode = 2;
                }
                _lock = false;
			}
		}
		#endregion		
	}

    /// <summary>
    /// Lays out tree nodes instead of list items. It takes the node list from blocks, which must be
    /// a fenlerenViewNodeCollection.
    /// </summary>
    public class fenlerenViewItemNodesCollection : fenlerenViewItemCollection
    {
        /// <summary>
        /// Index into templates of the one template that lays out every group and row.
        /// </summary>
        public Int32 TemplateID = 0;
        /// <summary>
        /// Passed to CalcModule as the leading argument for rows below level 0, and for unpaired
        /// rows in the two-column layout.
        /// </summary>
        public Int32 NodeFirstSpace = 16; 
        /// <summary>
        /// Only 1 and 2 select a layout. Any other value makes RecalcItems do nothing.
        /// </summary>
        public Int32 ColumnCount = 2;
        /// <summary>
        /// When true, groups with no visible children get their blocks cleared and RVisible set
        /// false instead of being laid out.
        /// </summary>
        public bool HideEmptyGroup = true;

        public override void RecalcItems(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts)
        {

            if (ColumnCount == 2) RecalcItems_2(ref blocks, ref templates, ref fonts);
            if (ColumnCount == 1) RecalcItems_1(ref blocks, ref templates, ref fonts);
        }

        /// <summary>
        /// Lays out one row per node. Each group header is followed by its visible leaf children,
        /// and visible top-level leaves come last. Collapsed state is not consulted here.
        /// </summary>
        public void RecalcItems_1(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts)
        {
            fenlerenViewTreeNodesCollection nodes = (blocks as fenlerenViewNodeCollection).Values;
            for (Int32 i = 0; i < nodes.Count; i++ )
            {
                fenlerenViewTreeNode nd = nodes[i];
                if (nd.IsGroup)
                {
                    // RVisible is assigned only in this branch. With HideEmptyGroup false, a
                    // group's RVisible keeps its previous value.
                    if (HideEmptyGroup)
                    {
                        if (nd.VisibleChildCount > 0)
                        {
                            templates[TemplateID].CalcModule(new Object[] { nd }, ref blocks, ref templates, ref fonts);                        
                            sub_RecalcItems_1(ref blocks, ref templates, ref fonts, nd.Nodes);
                            nd.RVisible = true;
                        } 
                        else
                        {
                            nd.blocks.Clear();
                            nd.RVisible = false;
                        }
                        continue;
                    }
                    else
                    {
                        templates[TemplateID].CalcModule(new Object[] { nd }, ref blocks, ref templates, ref fonts);                                          
                        sub_RecalcItems_1(ref blocks, ref templates, ref fonts, nd.Nodes);
                    }
                }
            }
            // Top-level leaves are handled after all groups. Groups are skipped inside the helper,
            // so headers are not laid out twice.
            sub_RecalcItems_1(ref blocks, ref templates, ref fonts, nodes);
            (blocks as fenlerenViewNodeCollection).cache_bad = true;
        }

        /// <summary>
        /// Skips hidden nodes and groups. Level 0 leaves get 2 as the leading argument and deeper
        /// leaves get NodeFirstSpace.
        /// </summary>
        public void sub_RecalcItems_1(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts, fenlerenViewTreeNodesCollection nodes)
        {            
            for (Int32 i = 0; i < nodes.Count; i++)
            {
                fenlerenViewTreeNode nd = nodes[i];
                if (!nd.Visible) continue;
                if (!nd.IsGroup)
                {
                    if (nd.Level == 0)
                    {
                        templates[TemplateID].CalcModule(new Object[] { 2, nd}, ref blocks, ref templates, ref fonts);                        
                    }                    
                    else
                    {
                        templates[TemplateID].CalcModule(new Object[] { NodeFirstSpace, nd }, ref blocks, ref templates, ref fonts);                        
                    }
                }
            }
            (blocks as fenlerenViewNodeCollection).cache_bad = true;
        }

        /// <summary>
        /// Two-column layout. Like RecalcItems_1, except that a collapsed group contributes only
        /// its header. The node cache is marked stale and rebuilt right away.
        /// </summary>
        public void RecalcItems_2(ref ImgsViewBlockCollection blocks, ref fenlerenViewTemplateCollection templates, ref fenlerenViewFontCollection fonts)
        {
            fenlerenViewTreeNodesCollection nodes = (blocks as fenlerenViewNodeCollection).Values;

            for(Int32 i = 0; i < nodes.Count; i++ )
            {
                fenlerenViewTreeNode nd = nodes[i];                

                if (nd.IsGroup)
                {
                    if (HideEmptyGroup)
                    {
                        if (nd.VisibleChildCount > 0)
                        {
                            templates[TemplateID].CalcModule(new Object[] { nd }, ref blocks, ref templates, ref fonts);

                            if (!nd.Collapsed) sub_RecalcItems_2(blocks, templates, fonts, nd.Nodes);
                            
                            nd.RVisible = true;
                        } 
                        else
                        {
                            nd.blocks.Clear();
                            nd.RVisible = false   ;                            
                        }
                        continue;
                    }
                    else
                    {
                        templates[TemplateID].CalcModule(new Object[] { nd }, ref blocks, ref templates, ref fonts);                        
                        if (!nd.Collapsed) sub_RecalcItems_2(blocks, templates, fonts, nd.Nodes);
                    }
                }
            }

            sub_RecalcItems_2(blocks, templates, fonts, nodes);
            (blocks as fenlerenViewNodeCollection).cache_bad = true;
            
            (blocks as fenlerenViewNodeCollection).RefreshCache();
        }

        /// <summary>
        /// Walks nodes and pairs each visible leaf with the next visible node when that node is a
        /// leaf at the same or a deeper level. Example: visible leaves A, B and C, all at level 0,
        /// give one call for A with B, then C alone.
        /// </summary>
        public void sub_RecalcItems_2(ImgsViewBlockCollection blocks, fenlerenViewTemplateCollection templates, fenlerenViewFontCollection fonts, fenlerenViewTreeNodesCollection nodes)
        {
            Int32 i = 0;
            while (i < nodes.Count)
            {
                fenlerenViewTreeNode nd = nodes[i];
                i++;
                if (!nd.Visible) continue;

                if (!nd.IsGroup)
                {
                    // nd2 ends as the first visible node after nd. If none exists, it is the last
                    // node scanned (hidden) or stays null, and the visibility test below rejects
                    // it.
                    fenlerenViewTreeNode nd2 = null;
                    Int32 j = i;
                    while (j < nodes.Count)
                    {
                        nd2 = nodes[j];
                        j++;
                        if (nd2.Visible) break;
                    }
                    
                    // A following group, or a leaf shallower than nd, leaves nd on a row of its
                    // own.
                    if (nd2 != null && nd2.Visible && !nd2.IsGroup && (nd2.Level >= nd.Level))
                    {
                        if (nd.Level == 0)
                        {
                            templates[TemplateID].CalcModule(new Object[] { 2, nd, nd2 }, ref blocks, ref templates, ref fonts);                            
                        }                            
                        else
                        {
                            templates[TemplateID].CalcModule(new Object[] { NodeFirstSpace, nd, nd2 }, ref blocks, ref templates, ref fonts);                            
                        }

                        // Resumes after nd2. Any hidden nodes between the two are skipped as well.
                        i = j;
                    }
                    else
                    {
                        // Unpaired rows always get NodeFirstSpace, even at level 0, unlike the
                        // paired call.
                        templates[TemplateID].CalcModule(new Object[] { NodeFirstSpace, nd }, ref blocks, ref templates, ref fonts);                            
                    }
                }
            }
        }

    }
}
