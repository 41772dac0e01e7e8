using System;

namespace dalreNor.Controls
{
    /// <summary>
    /// Positions in the skin palette (colors.png, top row) read by fenlerenSkinControl.getColor(int).
    /// 3 and 4 are the list fore and back colours.
    /// </summary>
    public class GSColor
    {
        public const int ViewSelBG = 5;
        public const int ViewSelMessageBG = 6;
        public const int MailListBack = 7;
        public const int MailListDate = 8;
        public const int MailListSbj = 9;
    }
}
