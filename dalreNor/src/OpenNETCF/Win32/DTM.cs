namespace OpenNETCF.Win32
{
    /// <summary>
    /// Messages for the DateTimePicker control
    /// </summary>
    internal enum DTM : int
    {
        /// <summary>
        /// Retrieves the currently selected date and time string and fills in the given SYSTEMTIME structure with the selected date and time.
        /// </summary>
        GETSYSTEMTIME = (int)4097,

        /// <summary>
        /// Sets the currently selected date and time string to a value specified by a SYSTEMTIME structure.
        /// </summary>
        SETSYSTEMTIME = (int)4098,

        /// <summary>
        /// Retrieves the date control's minimum and maximum allowable dates.
        /// </summary>
        GETRANGE = (int)4099,
        
        /// <summary>
        /// Sets minimum and maximum allowable dates supported by the date and time picker (DateTimePicker) control.
        /// </summary>
        SETRANGE = (int)4100,

        /// <summary>
        /// Sets the display format for the control based on the ANSI string formatting codes.
        /// </summary>
        SETFORMATA = (int)4101,

        /// <summary>
        /// Sets the display format for the control based on the Unicode string formatting codes.
        /// </summary>
        SETFORMATW = (int)4146,

        /// <summary>
        /// Sets the color for a given portion of the month calendar within the date and time picker (DateTimePicker) control.
        /// </summary>
        SETMCCOLOR = (int)4102,

        /// <summary>
        /// Gets the color for a given portion of the month calendar within the date and time picker (DateTimePicker) control.
        /// </summary>
        GETMCCOLOR = (int)4103,

        /// <summary>
        /// Gets the handle to the child month component in the date and time picker (DateTimePicker) control.
        /// </summary>
        GETMONTHCAL = (int)4104,

        /// <summary>
        /// Sets the font that the child month calendar control for a date and time picker (DateTimePicker) control uses.
        /// </summary>
        SETMCFONT = (int)4105,

        /// <summary>
        /// Gets the font that the child month calendar control for a date and time picker (DateTimePicker) control uses.
        /// </summary>
        GETMCFONT = (int)4106
    }
}
