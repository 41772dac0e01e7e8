using System;
using System.Collections;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Список узлов
    /// </summary>
    public class fenlerenViewTreeNodesCollection
    {
        /// <summary>
        /// Keyed by SortKey, so order follows the keys and a node whose key changes must be
        /// re-added. A duplicate key makes Add throw.
        /// </summary>
        private SortedList _selems = new SortedList();
        public bool DisableSorting = false;
        public fenlerenViewNodeCollection parent;
        /// <summary>
        /// Удалить все узлы из списка
        /// </summary>
        public void Clear()
        {
            _selems.Clear();
        }
        /// <summary>
        /// Общее число узлов
        /// </summary>
        public int Count
        {
            get
            {
                return _selems.Count;
            }
        }
        /// <summary>
        /// Получить индекс узла
        /// </summary>
        /// <param name="node">Сам узел</param>
        /// <returns>Индекс</returns>
        public int GetIndex(fenlerenViewTreeNode node)
        {
            // A child is looked up in its parent's list, so the result is an index among its
            // siblings.
            if (node.parent != null)
            {
                return node.parent.Nodes.GetIndexChild(node);
            }
            // -1 when the key is absent.
            return _selems.IndexOfKey(node.SortKey);
        }
        public int GetIndexChild(fenlerenViewTreeNode node)
        {
            return _selems.IndexOfKey(node.SortKey);
        }
        public int VisibleCount
        {
            get
            {
                IList vl = _selems.GetValueList();
                int cnt = 0;
                foreach (object o in vl)
                {
                    fenlerenViewTreeNode ntd = (fenlerenViewTreeNode)o;
                    if (ntd.Visible)
                    {
                        cnt++;
                    }
                }
                return cnt;
            }
        }
        /// <summary>
        /// Найти узел по заголовку
        /// </summary>
        /// <param name="caption">Заголовок</param>
        /// <param name="isGroup">Флаг - группа или контакт
        /// True значит ищем группу
        /// </param>
        /// <returns>Найденный узел или null</returns>
        public fenlerenViewTreeNode FindByCaption(string caption, bool isGroup)
        {
            // Exact, case-sensitive match; the first in key order wins.
            IList vl = _selems.GetValueList();
            foreach (object o in vl)
            {
                fenlerenViewTreeNode tnode = (fenlerenViewTreeNode)o;
                if (tnode.Text == caption & tnode.IsGroup == isGroup)
                {
                    return tnode;
                }
            }
            return null;
        }
        public fenlerenViewTreeNode this[int index]
        {
            get
            {
                // An index of -1 or past the end gives null.
                if ((index < _selems.Count) & (index != -1))
                {
                    return (fenlerenViewTreeNode)_selems.GetByIndex(index);
                }
                return null;
            }
        }
        /// <summary>
        /// Добавить новый узел
        /// </summary>
        /// <param name="node">Желаемый к добавлению узел</param>
        public void Add(fenlerenViewTreeNode node)
        {
            fenlerenViewTree owner = parent.owner;
            // Icons per row equal the strip width divided by template 0's icon size, e.g. 256 / 16
            // = 16. The icon size must be nonzero.
            int iconsize = ((fenlerenViewTemplateColumn)owner.templates[0]).ImagesHeight;
            node.ImageLineCount = owner.Images.Width / iconsize;
            // The new node's children will register in the same block collection.
            node.Nodes.parent = parent;
            node.owner = this;
            this._selems.Add(node.SortKey, node);
        }
        /// <summary>
        /// Removes by current key or by IDKey, re-adds under the new SortKey, and refreshes the
        /// whole tree.
        /// </summary>
        public void Replace(fenlerenViewTreeNode node)
        {
            this.Remove(node);
            this._selems.Add(node.SortKey, node);
            this.parent.owner.ForceRefreshItems();
        }
        /// <summary>
        /// Finds the node by exact key or by IDKey inside an older key, else searches one level of
        /// group children. A removal through the IDKey search still returns false.
        /// </summary>
        public bool Remove(fenlerenViewTreeNode node)
        {
            bool ret_val = _selems.Contains(node.SortKey);
            string containstr = ret_val ? node.SortKey : this.InListContain(node);
            if (containstr != string.Empty)
            {
                _selems.Remove(containstr);
                return ret_val;
            }

            IList vls = _selems.GetValueList();
            foreach (object item in vls)
            {
                fenlerenViewTreeNode titem = (fenlerenViewTreeNode)item;
                if (titem.IsGroup)
                {
                    bool removed2 = titem.Nodes.Remove(node);
                    if (removed2) return removed2;
                }
            }
            return ret_val;
        }
        /// <summary>
        /// Returns the stored key that ends with this node's IDKey. Empty when the current key is
        /// present or nothing matches.
        /// </summary>
        private string InListContain(fenlerenViewTreeNode node) 
        {
            bool ret_val = _selems.Contains(node.SortKey);
            if (!ret_val)
            {
                string idkey = node.IDKey;
                // Включи в SortedList идентификатор узла, так что ищем просто его
                IList klist = this._selems.GetKeyList();
                foreach (string key in klist)
                {
                    // Only the end: the digits may also stand in another node's text, id or IDKey.
                    if (key.EndsWith("_" + idkey))
                    {
                        return key;
                    }
                }
            }
            return string.Empty;
        }
    }
}
