using System;

namespace ExtControls
{
    /// <summary>
    /// One row of a PropertyTree: a section header (Key null) or a setting whose Value is an int,
    /// a bool or a Color.
    /// </summary>
    public class PropertyTreeRow
    {
        public string Key;
        public string Caption;
        public object Value;
        /// <summary>
        /// For a header: the rows of its section are hidden.
        /// </summary>
        public bool Collapsed = false;
    }
}
