using System;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// EditControl control styles
	/// </summary>
    [Flags]
    public enum ES : int
    {
        /// <summary>
        /// Left-aligns text
        /// </summary>
        LEFT            = 0x0000,

        /// <summary>
        /// Centers text
        /// </summary>
        CENTER          = 0x0001,

        /// <summary>
        /// Right-aligns text
        /// </summary>
        RIGHT           = 0x0002,

        /// <summary>
        /// Designates a multiple-line edit control. Without this style, the edit control has a single line.
        /// </summary>
        MULTILINE       = 0x0004,

        /// <summary>
        /// Converts all characters to uppercase
        /// </summary>
        UPPERCASE       = 0x0008,

        /// <summary>
        /// Converts all characters to lowercase
        /// </summary>
        LOWERCASE       = 0x0010,

        /// <summary>
        /// Displays an asterisk (*) for each typed character
        /// </summary>
		PASSWORD        = 0x0020,

        /// <summary>
        /// Automatically scrolls the text up one page when the user presses ENTER on the last line
        /// </summary>
        AUTOVSCROLL     = 0x0040,

        /// <summary>
        /// Automatically scrolls the text horizontally by 10 characters when the user types past the right edge of the control
        /// </summary>
		AUTOHSCROLL		= 0x0080,
		
        /// <summary>
        /// Keeps the selection visible when the control loses focus
        /// </summary>
		NOHIDESEL		= 0x0100,

        /// <summary>
        /// Indicates that the edit control is part of a combo box
        /// </summary>
        COMBOBOX        = 0x0200,

        /// <summary>
        /// Converts text entered in the control to the OEM character set and back
        /// </summary>
        OEMCONVERT      = 0x0400,
		
        /// <summary>
        /// Prevents the user from typing or editing text in the edit control
        /// </summary>
        READONLY        = 0x0800,
		
        /// <summary>
        /// Specifies that a carriage return be inserted when the user presses
		/// the ENTER key while typing text into a multiple-line control in a dialog box
        /// </summary>
		WANTRETURN      = 0x1000,
		
        /// <summary>
        /// Allows you to enter only numbers in the edit control
        /// </summary>
		NUMBER			= 0x2000
    }
}
