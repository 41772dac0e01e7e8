using System.Drawing;

namespace dalreNor.Core
{
    /// <summary>
    /// An animation strip: FramesCount frames of Width x Height side by side in smiley, each
    /// shown for its FramesTiming ticks; MaxWorkCycles limits the rounds (0 = endless).
    /// </summary>
    public class fenlerenAnimatedSmile
    {
        public Bitmap smiley = null;
        public int FramesCount = 1;
        public int Width = 0;
        public int Height = 0;
        public int MaxWorkCycles = 0;
        public byte[] FramesTiming = new byte[] { 1 };
    }
}
