using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// One laid-out cell of a view: a run of text or one icon. ClientRectangle is in content
    /// coordinates (Y counted from the first row); AbsTop is the top on the control at the last
    /// layout or paint. ImageRectangle is the source cell in the view's Images strip and OffsetLeft,
    /// OffsetTop place the icon inside the block. HOffset is the left edge of the column the block
    /// belongs to (0 in the first column).
    /// </summary>
    public class fenlerenViewBlock
    {
        public object owner = null;
        public fenlerenViewBlockType Type = fenlerenViewBlockType.Text;
        public fenlerenViewBlockStyle style = fenlerenViewBlockStyle.Normal;
        public string Text = string.Empty;
        public Font font = null;
        public Color ForeColor = Color.Black;
        public Color BackColor = Color.Empty;

        public Rectangle ClientRectangle = Rectangle.Empty;
        public Rectangle ImageRectangle = Rectangle.Empty;
        public int OffsetLeft = 0;
        public int OffsetTop = 0;
        public int HOffset = 0;
        public int AbsTop = 0;
        public int ItemNo = -1;

        /// <summary>
        /// Highlight set by the view itself (clicked block, selected tree node).
        /// </summary>
        public bool Selected = false;
        /// <summary>
        /// Item selection: 0 none, 1 start of a range, 2 end of a range, 3 whole block. Painted with
        /// SelectedBackColor and SelectedForeColor.
        /// </summary>
        public int SelectMode = 0;
        public Color SelectedBackColor = SystemColors.Highlight;
        public Color SelectedForeColor = SystemColors.HighlightText;
        public Color BorderColor = Color.Black;

        // Animation: frames of CustomSmile side by side, each shown for FramesTiming[frame] ticks.
        public Bitmap CustomSmile = null;
        public int CurrentFrame = 0;
        public int CurrentFrameTime = 0;
        public int CurrentWorkCycle = 0;
        public int MaxWorkCycles = 0;
        public int TotalFrames = 0;
        public int FrameWidth = 0;
        public int FrameHeight = 0;
        public byte[] FramesTiming = null;
        public event EventHandler OnAnimationEnd;

        public fenlerenViewBlock()
        {
        }

        /// <summary>
        /// One animation tick. Returns true when the shown frame changed. After MaxWorkCycles full
        /// cycles (0 = endless) the animation stops and OnAnimationEnd is raised.
        /// </summary>
        internal bool Animate()
        {
            if (CustomSmile == null || TotalFrames < 2 || FramesTiming == null) return false;
            CurrentFrameTime--;
            if (CurrentFrameTime > 0) return false;
            CurrentFrame++;
            if (CurrentFrame >= TotalFrames)
            {
                CurrentFrame = 0;
                CurrentWorkCycle++;
                if (MaxWorkCycles > 0 && CurrentWorkCycle >= MaxWorkCycles)
                {
                    CustomSmile = null;
                    if (OnAnimationEnd != null) OnAnimationEnd(this, EventArgs.Empty);
                    return true;
                }
            }
            CurrentFrameTime = FramesTiming[CurrentFrame % FramesTiming.Length];
            return true;
        }
    }
}
