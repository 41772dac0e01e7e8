using System;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// ComboBox control styles
	/// </summary>
    [Flags]
    public enum CBS : int
    {
        /// <summary>
        /// Shows a list box below the edit control only when the control
        /// is selected. The edit control displays the current selection of the list box
        /// </summary>
        DROPDOWN            = 0x0002,

        /// <summary>
        /// Similar to CBS_DROPDOWN, but the user cannot edit text in the selection 
        /// field.  The selection field displays the current list box selection
        /// </summary>
        DROPDOWNLIST        = 0x0003,

        /// <summary>
        /// Automatically scrolls the text in the edit control to the right when the user
        /// enters a character at the end of the line
        /// </summary>
        AUTOHSCROLL         = 0x0040,

        /// <summary>
        /// Converts text entered in the combo box edit control from the Unicode
        /// character set to the Windows character set and then back to the Unicode
        /// character set. This ensures proper character conversion when the application
        /// calls the CharToOem function to convert a Unicode string to the OEM character
        /// set. This style is most useful for combo boxes that contain filenames and
        /// applies only to combo boxes created with the CBS_DROPDOWN or CBS_DROPDOWNLIST style.
        /// </summary>
        OEMCONVERT          = 0x0080,

        /// <summary>
        /// Automatically sorts strings added to the list box
        /// </summary>
        SORT                = 0x0100,

        /// <summary>
        /// Specifies that the list box contains items consisting of strings
        /// </summary>
        HASSTRINGS          = 0x0200,

        /// <summary>
        /// Specifies that the combo box has no height requirements. The size 
        /// specified is the actual size of the combo box. If not specified, the
        /// combo box adjusts the height of its list box to an integral of the item height
        /// </summary>
        NOINTEGRALHEIGHT    = 0x0400,

        /// <summary>
        /// Prevents a combo box from hiding its scrollbar when the list box is not
        /// completely filled.  Without this style, the scroll bar is hidden when the list box
        /// is not filled
        /// </summary>
        DISABLENOSCROLL     = 0x0800,

        /// <summary>
        /// Converts all characters to uppercase as they are typed into the edit control.
        /// </summary>
        UPPERCASE           = 0x2000,

        /// <summary>
        /// Converts all characters to lowercase as they are typed into the edit control.
        /// </summary>
        LOWERCASE           = 0x4000
    }
}
