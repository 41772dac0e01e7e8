using System;
using System.Drawing;

namespace dalreNor.Core
{
    /// <summary>
    /// An icon strip: square icons of ImageSize pixels side by side, row after row.
    /// </summary>
    public class fenlerenBitmap
    {
        public Bitmap ImageData;
        public int ImageSize = 16;

        public fenlerenBitmap()
        {
        }
    }
}
