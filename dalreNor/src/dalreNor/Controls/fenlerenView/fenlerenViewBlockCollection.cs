using System;
using System.Collections;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Plain list of blocks.
    /// </summary>
    public class fenlerenViewBlockCollection : ImgsViewBlockCollection
    {
        private ArrayList _elems = new ArrayList();
        /// <summary>
        /// Add does not update Height; whoever fills the collection sets it. Clear resets it to 0
        /// along with the blocks.
        /// </summary>
        private int _height = 0;

        public fenlerenViewBlockCollection()
        {
        }

        public fenlerenViewBlock this[int index]
        {
            get
            {
                return (fenlerenViewBlock)_elems[index];
            }
            set
            {
                _elems[index] = value;
            }
        }

        public int Count
        {
            get
            {
                return _elems.Count;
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

        /// <summary>
        /// Returns the index of the new block.
        /// </summary>
        public int Add(fenlerenViewBlock block)
        {
            return _elems.Add(block);
        }

        public void Clear()
        {
            _elems.Clear();
            _height = 0;
        }
    }
}
