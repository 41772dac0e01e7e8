using System;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// The laid-out blocks of a view in paint order. Height is the height of the laid-out content,
    /// reset by Clear.
    /// </summary>
    public interface ImgsViewBlockCollection
    {
        fenlerenViewBlock this[int index] { get; set; }
        int Count { get; }
        int Height { get; set; }
        int Add(fenlerenViewBlock block);
        void Clear();
    }
}
