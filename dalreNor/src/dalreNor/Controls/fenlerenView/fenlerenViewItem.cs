/*
 * Builds the display blocks for one list item from a numbered template and tracks that item's
 * selection state. CalcItem must run first: it records which slice of the shared block collection
 * the item's template appended, and the SelectMode setter and IsPainted both work only on that
 * slice. fenlerenViewTemplateCollection holds the templates by integer ID, and
 * fenlerenViewItem.TemplateID picks one from it.
 */
using System.Collections.Generic;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView {
	public class fenlerenViewTemplateCollection {
		/// <summary>
		/// Keys are int template IDs and values are ImgsViewTemplate instances, cast back on read.
		/// </summary>
		private System.Collections.Hashtable _elems;

		public fenlerenViewTemplateCollection() {
			this._elems=new System.Collections.Hashtable();
		}

		public ImgsViewTemplate this[int key] {
			get {
				return (ImgsViewTemplate)this._elems[key];
			}
			// Remove before Add lets this setter replace an existing ID, since Hashtable.Add
			// throws on a duplicate key.
			set {
				this._elems.Remove(key);
				this._elems.Add(key,value);
			}
		}
		/// <summary>
		/// The new ID is the count before adding, so three Adds on an empty collection return 0, 1
		/// and 2.
		/// </summary>
		public int Add(ImgsViewTemplate block) {
			int num=this._elems.Count;
			this._elems.Add(num,block);
			return num;
		}
		public int Count{
			get {
				return this._elems.Count;
			}
		}
	}
	public class fenlerenViewItem {
		public  ImgsViewItemCollection owner;
		public  fenlerenView control;
		public object Tag;
		private object _itemvalue;
		public int TemplateID;
		public int ItemNo;
		public bool TopBorder;
		private int _SelectMode;
		/// <summary>
		/// blocks_count and blocks_count_end bound this item's blocks as a half-open range in
		/// _blocks, set by CalcItem.
		/// </summary>
		private int blocks_count;
		private int blocks_count_end;
		private ImgsViewBlockCollection _blocks;
		/// <summary>
		/// Modes 0 to 4 are handled. 0 clears every block of the item, 1 marks the first block, 2
		/// marks the last, and 3 and 4 give all blocks mode 3. The owner is then told where the
		/// selection starts (1 and 3) or ends (2 and 4). Mode 4 is stored as 3 afterwards.
		/// </summary>
		public int SelectMode {
			get { return _SelectMode; }
			set {
				_SelectMode=value;
				//First Blocks
				if (_blocks!=null) {
					if (_SelectMode==0) {
						for(int i=blocks_count;i<blocks_count_end;i++) {
							this._blocks[i].SelectMode=0;
						}
					}
					if (_SelectMode==1) {
						this._blocks[blocks_count].SelectMode=1;
					}
					if (_SelectMode==2) {
						this._blocks[blocks_count_end-1].SelectMode=2;
					}
					if (_SelectMode==3||_SelectMode==4) {
						for(int i=blocks_count;i<blocks_count_end;i++) {
							_blocks[i].SelectMode=3;
						}
					}
				}
				//Then Items
				if (owner!=null) {
					if (_SelectMode==1) {
						owner.SetSelStart(this);
					} else if (_SelectMode==2) {
						owner.SetSelEnd(this);
					} else if (_SelectMode==3) {
						owner.SetSelStart(this);
					} else if (_SelectMode==4) {
						owner.SetSelEnd(this);
						this._SelectMode=3;
					}
				}
			}
		}
		public Color BackColor=Color.White;
		public Color ForeColor=Color.Black;
		public Color SelectedBackColor=Color.White;
		public Color SelectedForeColor=Color.Black;
		public Color BorderColor=Color.Black;
		public int MessageNo = -1;

		public fenlerenViewItem(string text,int template) {
			this._itemvalue = text;
			this.TemplateID=template;
		}
		public fenlerenViewItem(object val,int template) {
			this._itemvalue = val;
			this.TemplateID=template;
		}
		/// <summary>
		/// Example: if blocks holds 10 entries and the template appends 3, the item owns indices 10
		/// to 12, so blocks_count is 10 and blocks_count_end is 13. Each of those blocks is stamped
		/// with this item's number, colours and selection mode.
		/// </summary>
		public void CalcItem(ImgsViewBlockCollection blocks,fenlerenViewTemplateCollection templates,fenlerenViewFontCollection fonts) {
			this.blocks_count=blocks.Count;
			_blocks=blocks;
			// Colours are pushed into the shared template before CalcModule, because the template
			// instance is reused by every item with the same TemplateID.
			templates[TemplateID].SetColors(ForeColor,BackColor);
			templates[TemplateID].CalcModule(new object[] {this._itemvalue},ref blocks,ref templates,ref fonts);
			this.blocks_count_end=blocks.Count;
			bool setstyle=true;
			for(int i=blocks_count;i<blocks.Count;i++) {
				fenlerenViewBlock bl=blocks[i];
				bl.ItemNo=this.ItemNo;
				bl.SelectedBackColor=SelectedBackColor;
				bl.SelectedForeColor=SelectedForeColor;
				bl.BorderColor=BorderColor;
				bl.SelectMode=SelectMode;
				if (TopBorder) {
					if (bl.HOffset==0 && setstyle) {
						bl.style=fenlerenViewBlockStyle.TopBorder;
					} else {
						bl.style=fenlerenViewBlockStyle.TopBorder;
						setstyle=false;
					}
				}
			}
			// This runs after the loop because the loop has just given every block the whole
			// item's mode. The first or last block is then marked again so that a start or end
			// selection shows only at that edge.
			if (_SelectMode==1) {
				blocks[this.blocks_count].SelectMode=1;
			}
			if (this._SelectMode==2) {
				blocks[blocks.Count-1].SelectMode=2;
			}
		}
		public string Text {
			get { return this._itemvalue.ToString(); }
			set { this._itemvalue=value; }
		}
		public object Value {
			get { return this._itemvalue; }
			set { this._itemvalue=value; }
		}
		/// <summary>
		/// Checks only the item's first block, and it needs CalcItem to have run so that _blocks is
		/// set.
		/// </summary>
		public bool IsPainted {
			get {
				return control.IsPaintedBlock(this._blocks[blocks_count]);
			}
		}
	}
}
