using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
	/// <summary>
	/// Узел для отображения в fenlerenViewTree
	/// </summary>
	public class fenlerenViewTreeNode
	{
		#region Узловой класс. Ицикён

		#region PRIVATE
		/// <summary>
		/// Фильтрованный ли узел
		/// </summary>
		private bool _filtered = false;

		/// <summary>
		/// Есть ли у узла потомки
		/// </summary>
		public bool HasChild = false;
		/// <summary>
		/// Свидимый ли узел
		/// </summary>
		private bool _visible = true;
		/// <summary>
		/// Закрыт ли узел
		/// </summary>
		private bool _collapsed = false;
		/// <summary>
		/// Запрещен ли узел для отображения
		/// </summary>
		private bool _disable = false;
		/// <summary>
		/// Целевой объект.
		/// </summary>
		private object _Tag = null; 
		/// <summary>
		/// A change sets NeedRecalc, and setting the same text clears it.
		/// </summary>
		public string BeforeText 
		{
			get 
			{
				return _before_text_data;
			}
			set 
			{
				bool nr = (value!=_before_text_data);
				_before_text_data = value;
				NeedRecalc = nr;
			}
		}
		public string Text 
		{
			get 
			{
				return _text;
			}
			set 
			{
				_text = value;
				// Text is part of SortKey, so the node is re-keyed in its owning list after every
				// change.
				if (owner!=null) owner.Replace(this);
			}
		}
		private string _ret_text = string.Empty;
		public string FullText 
		{
			get 
			{
				// Example: icons 3 and 17 at 16 per row, with before-text "x", give "*IMG3,0
				// *IMG1,1 x Name". The before-text is always followed by a space, even when empty.
				_ret_text = string.Empty;
				if (_image!=string.Empty) _ret_text+=_image+" ";
				if (_image_second!=string.Empty) _ret_text+=_image_second+" ";
				if (_image_third!=string.Empty) _ret_text+=_image_third+" ";
				_ret_text+=_before_text_data+" ";
				_ret_text+=_text;
				return _ret_text;
			}
		}
		private string _before_text_data = string.Empty;

		public string SortLevel = string.Empty;
		/// <summary>
		/// Key: SortLevel, then "!" for contacts whose status is not Offline, then text, the group
		/// mark, the contact id, and IDKey. A status change alters the key, so call Refresh
		/// afterwards to re-sort.
		/// </summary>
		public string SortKey 
		{
			get 
			{
				string v = Text;
				if (IsGroup) v+="_group";
				if (Tag!=null && Tag.GetType()==typeof(Core.ContactItem)) 
				{
					Core.ContactItem ci = (Core.ContactItem)Tag;
					v+=ci.FullID;
					if (ci.status!=Core.dalreNorProtocolStatus.Offline) v="!"+v;
				}
				v+="_"+IDKey;
				return SortLevel+v;
			}
		}
		public string IDKey 
		{
			get 
			{
				// The hash code as text. Keys in one list stay unique only while the hash codes of
				// its nodes differ.
				return this.GetHashCode().ToString();
			}
		}
		#endregion

		#region Публичные методы
		/// <summary>
		/// Анимация блока
		/// </summary>
		private fenlerenViewBlock anim_block = null;
		private int anim_index = -1;
		private int anim_imageindex = -1;
		/// <summary>
		/// Does nothing once the animation has ended. Otherwise it reapplies the animation and
		/// keeps the block's work-cycle count.
		/// </summary>
		public void RestoreAnimation() 
		{
			if (anim_index==-1) return;
			int currentcycle = anim_block.CurrentWorkCycle;
			this.AnimationIndex(anim_index,anim_imageindex);
			anim_block.CurrentWorkCycle = currentcycle;
		}
		/// <summary>
		/// imageindex counts only image blocks, 0 being the first. A missing animation or image
		/// block leaves the node unchanged.
		/// </summary>
		public void AnimationIndex(int index,int imageindex) 
		{
			dalreNor.Core.fenlerenAnimatedSmile sm = this.Nodes.parent.owner.NodesAnimation[index];
			if (sm==null) return;
			int imgcount = 0;
			fenlerenViewBlock rblock = null;
			for (int i = 0;i<blocks.Count;i++) 
			{
				if (blocks[i].Type==fenlerenViewBlockType.Image) 
				{
					if (imgcount==imageindex) 
					{
						rblock = blocks[i];
						break;
					}
					imgcount++;
				}
			}
			if (rblock==null) return;
			rblock.CurrentFrame = 0;
			rblock.CurrentFrameTime = sm.FramesTiming[rblock.CurrentFrame];
			rblock.FrameWidth = sm.Width;
			rblock.FrameHeight = sm.Height;
			rblock.MaxWorkCycles = sm.MaxWorkCycles;
			rblock.TotalFrames = sm.FramesCount;
			rblock.FramesTiming = sm.FramesTiming;
			rblock.CustomSmile = sm.smiley;
			// The handler unhooks itself at the end of the animation and clears the stored state.
			// A running animation (RestoreAnimation) is unhooked first, so it is hooked only once.
			if (anim_block!=null) anim_block.OnAnimationEnd-=new EventHandler(blk_OnAnimationEnd);
			rblock.OnAnimationEnd+=new EventHandler(blk_OnAnimationEnd);
			anim_block = rblock;
			anim_imageindex = imageindex;
			anim_index = index;
		}
		private void blk_OnAnimationEnd(object sender, EventArgs e)
		{
			if (anim_block!=null) anim_block.OnAnimationEnd-=new EventHandler(blk_OnAnimationEnd);
			anim_index = -1;
			anim_imageindex = -1;
			anim_block = null;
		}
		/// <summary>
		/// Уст. координаты изображения узла
		/// </summary>
		public void SetImage(int x,int y) 
		{
			// Moves only the first image block to cell (x,y) of the icon strip. For example,
			// 16-pixel icons at (2,1) take the rectangle at 32,16. Repaints only when the block is
			// on screen.
			for (int i = 0;i<blocks.Count;i++) 
			{
				if (blocks[i].Type==fenlerenViewBlockType.Image) 
				{
					blocks[i].ImageRectangle = new Rectangle(x*blocks[i].ImageRectangle.Width,y*blocks[i].ImageRectangle.Height,blocks[i].ImageRectangle.Width,blocks[i].ImageRectangle.Height);
					if (!Nodes.parent.owner.IsPaintedBlock(blocks[i])) break;
					Nodes.parent.owner.Invalidate();
					return;
				}
			}
		}
		/// <summary>
		/// Индекс центрального изображения (иконок) узла
		/// </summary>
		public int ImageIndex 
		{
			get {return _imageindex;}
			set 
			{
				_image = string.Empty;
				// A negative index clears the icon text but keeps the old index value.
				if (value<0) return;
				_imageindex = value;
				// Row-major grid: index 35 at 16 per row gives x 3, y 2.
				int y = value/_image_line_count;
				int x = value - y*_image_line_count;
				_image = "*IMG"+x.ToString()+","+y.ToString();
				SetImage(x,y);
			}
		}
		/// <summary>
		/// Второй иконки
		/// </summary>
		public int SecondImageIndex 
		{
			get {return _secondimageindex;}
			set 
			{
				_image_second = string.Empty;
				_secondimageindex = value;
				// A negative index clears the icon and always refreshes. Otherwise the tree
				// refreshes only when the node is on screen.
				if (value<0) 
				{
					_image_second = string.Empty;
					Nodes.parent.owner.RefreshItems();
					return;
				}
				int y = value/_image_line_count;
				int x = value - y*_image_line_count;
				_image_second = "*IMG"+x.ToString()+","+y.ToString();
				if (blocks.Count>0 && Nodes.parent.owner.IsPaintedBlock(blocks[0])) Nodes.parent.owner.RefreshItems();
			}
		}
		/// <summary>
		/// Третьей иконки
		/// </summary>
		public int ThirdImageIndex 
		{
			get {return _thirdimageindex;}
			set 
			{
				_image_third = string.Empty;
				_thirdimageindex = value;
				if (value>=0) 
				{
					int y = value/_image_line_count;
					int x = value - y*_image_line_count;
					_image_third = "*IMG"+x.ToString()+","+y.ToString();
				}
				// Refreshes the tree on every set.
				Nodes.parent.owner.RefreshItems();
			}
		}
		public int ImageLineCount 
		{
			get 
			{
				return _image_line_count;
			}
			// Set to the strip width divided by the icon size when the node is added.
			set 
			{
				_image_line_count = value;
			}
		}
		/// <summary>
		/// Перед отрисовкой пересчитать заново
		/// </summary>
		public bool NeedRecalc = false;
		/// <summary>
		/// Значение центральной иконки
		/// </summary>
		private string _image = string.Empty;
		private string _image_second = string.Empty;
		private string _image_third = string.Empty;
		/// <summary>
		/// Текст узла
		/// </summary>
		private string _text = string.Empty;
		/// <summary>
		/// Индекс центрального изображения (иконки)
		/// </summary>
		private int _imageindex = -1;
		private int _secondimageindex = -1;
		private int _thirdimageindex = -1;
		private int _image_line_count = 16;
		public Object Tag 
		{
			get 
			{
				return _Tag;
			}
			set 
			{
				_Tag = value;
				if (owner!=null) owner.Replace(this);
			}
		}
		/// <summary>
		/// Обновить визуальное представление узла
		/// </summary>
		public void Refresh() 
		{
			if (owner!=null) owner.Replace(this);
		}
		/// <summary>
		/// Семейство блоков относящихся к этому узлу
		/// </summary>
		public fenlerenViewBlockCollection blocks = new fenlerenViewBlockCollection();
		/// <summary>
		/// Сасворенный ли узел
		/// </summary>
		public bool Collapsed 
		{
			get 
			{
				return _collapsed;
			}
			set {_collapsed = value;}
		}
		/// <summary>
		/// Запрещен ли узел
		/// </summary>
		public bool Disable 
		{
			get 
			{
				return _disable;
			}
			set 
			{
				_disable = value;
			}
		}
		/// <summary>
		/// Видимый ли узел
		/// </summary>
		public bool RVisible
		{
			get 
			{
				return _visible & !_filtered;
			}
			set 
			{
				_visible = value;
			}
		}
		/// <summary>
		/// Also false for disabled nodes, whereas RVisible ignores Disable. The setter refreshes
		/// only when the node already has blocks.
		/// </summary>
		public bool Visible
		{
			get 
			{
				return _visible & !_disable & !_filtered;
			}
			set 
			{
				_visible = value;
				if (blocks.Count>0) 
				{
					Nodes.parent.owner.RefreshItems();
				}
			}
		}
		/// <summary>	
		/// Отфильтрован ли узел
		/// </summary>
		public bool Filtered 
		{
			get 
			{
				return _filtered;
			}
			set 
			{
				_filtered = value;
			}
		}
		/// <summary>
		/// Количество дочерних узлов для отображения (View)
		/// </summary>
		public int VisibleChildCount 
		{
			get 
			{
				if (Nodes.Count==0) return 0;
				return Nodes.VisibleCount;
			}
		}
		#endregion

		#region Спис очерних узлов
		/// <summary>
		/// Всего узлов у этого узла свойства 
		/// </summary>
		public int ChildCount = 0;
		/// <summary>
		/// Список узлов
		/// </summary>
		public fenlerenViewTreeNodesCollection Nodes = new fenlerenViewTreeNodesCollection();
		/// <summary>
		/// Добавить новый дочерний узел
		/// </summary>
		/// <param name="node">Значение</param>
		public void Add(fenlerenViewTreeNode node) 
		{
			// HasChild stays true from now on.
			ChildCount++;
			HasChild = true;
			node.Level = Level+1;
			node.parent = this;
			// This node's own Nodes.parent must already be set, which happens when the node is
			// added to a list. Add a parent to the tree before its children.
			Nodes.Add(node);
			Nodes.parent.cache_bad = true;
		}
		/// <summary>
		/// Уровень узла в дереве (0,1,2 ...)
		/// </summary>
		public int Level = 0;
		#endregion

		#region Связи
		/// <summary>
		/// Родитель узла
		/// </summary>
		public fenlerenViewTreeNode parent;
		#endregion
		#region Склеивание с инфо-классом
		/// <summary>
		/// Склеиванием с инфо-классом
		/// </summary>
		public fenlerenViewTreeNodesCollection owner;
		#endregion
		/// <summary>
		/// Set before adding the node, because it is part of SortKey.
		/// </summary>
		public bool IsGroup = false;
		#endregion
	}
}
