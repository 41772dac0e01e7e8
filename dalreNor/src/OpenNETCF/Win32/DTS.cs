using System;

namespace OpenNETCF.Win32
{
        /// <summary>
        /// Styles for the DateTimePicker control
        /// </summary>
        [Flags]
        internal enum DTS : int
        {
        /// <summary>Provides an updown control to change the date
        /// and time value.
        /// </summary>
        UPDOWN = unchecked((int)1),

        ///<summary>Enables the check box that determines whether a date
        /// is null.
        ///</summary>
        SHOWNONE = unchecked((int)2),

        ///<summary>Sets the format to the user's short date format.
        ///</summary>
        SHORTDATEFORMAT = unchecked((int)0),

        ///<summary>Sets the format to the user's long date format.
        ///</summary>
        LONGDATEFORMAT = unchecked((int)4),

        ///<summary>Sets the format to the user's time format.
        ///</summary>
        TIMEFORMAT = unchecked((int)9),

        ///<summary>Allows the owner to parse date-time strings.
        ///</summary>
        APPCANPARSE = unchecked((int)16),

        ///<summary>Right aligns the drop-down month calendar with the
        /// right edge of the control.
        ///</summary>
        RIGHTALIGN = unchecked((int)32),

        ///<summary>Hides the down arrow of the date and time value drop-down.
        ///</summary>
        NONEBUTTON = unchecked((int)128)
        }
}
