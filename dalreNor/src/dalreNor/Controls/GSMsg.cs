using System;

namespace dalreNor.Controls
{
    /// <summary>
    /// Template numbers of a fenlerenView (AddItem) and the select modes of a fenlerenViewItem.
    /// </summary>
    public class GSMsg
    {
        // templates of new fenlerenView(rect, true)
        public const int CENTERTEXT = 0;
        public const int MAIL = 1;

        // SelectMode: 3 marks the first item of a range, 4 each following one
        public const int USEALERT = 3;
        public const int USEALERT2 = 4;
    }
}
