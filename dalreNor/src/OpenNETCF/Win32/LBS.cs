using System;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// ListBox control styles
	/// </summary>
    [Flags]
    public enum LBS : int
    {
        /// <summary>
        /// Sends LBN_SELCHANGE notifications
        /// </summary>
        NOTIFY              =  0x0001,

        /// <summary>
        /// Sorts data in the list box
        /// </summary>
        SORT                =  0x0002,

        /// <summary>
        /// Prevents the list box from being redrawn when changes are made
        /// </summary>
        NOREDRAW            =  0x0004,
        
        /// <summary>
        /// Allows multiple items to be selected
        /// </summary>
        MULTIPLESEL         =  0x0008,

        /// <summary>
        /// The list box contains items consisting of strings
        /// </summary>
        HASSTRINGS          =  0x0040,

        /// <summary>
        /// Expands tab characters in the item strings
        /// </summary>
        USETABSTOPS         =  0x0080,

        /// <summary>
        /// The size of the list box is exactly the size specified
        /// </summary>
        NOINTEGRALHEIGHT    =  0x0100,

        /// <summary>
        /// The list box has multiple columns
        /// </summary>
        MULTICOLUMN         =  0x0200,

        /// <summary>
        /// The owner receives WM_VKEYTOITEM messages
        /// </summary>
        WANTKEYBOARDINPUT   =  0x0400,

        /// <summary>
        /// Allows multiple items to be selected by using the SHIFT key
        /// </summary>
        EXTENDEDSEL         =  0x0800,

        /// <summary>
        /// Shows a disabled vertical scroll bar when the list box does not contain enough items to scroll
        /// </summary>
        DISABLENOSCROLL     =  0x1000,
        
        /// <summary>
        /// Specifies a no-data list box
        /// </summary>
        NODATA              =  0x2000,

        /// <summary>
        /// Sorts items, sends notifications and has a vertical scroll bar and a border
        /// </summary>
        STANDARD            = (NOTIFY | SORT | 0x00200000 | 0x00800000)
    }
}
