namespace OpenNETCF.Win32
{
	/// <summary>
	/// Windows DateTimePicker notification values
	/// </summary>
    public enum DTN : int
	{
		/// <summary>
		/// The date or time has changed
		/// </summary>
		DATETIMECHANGE = -759+0,

		/// <summary>
		/// The month calendar is about to open
		/// </summary>
		DROPDOWN	   = -759+5,
		
		/// <summary>
		/// The month calendar is about to close
		/// </summary>
		CLOSEUP		   = -759+6,
		
		/// <summary>
		/// The user has finished editing a string in the control
		/// </summary>
		USERSTRINGW    = -759+14,
		
		/// <summary>
		/// WM_KEYDOWN notification
		/// </summary>
		WMKEYDOWNW     = -759+15,
		
		/// <summary>
		/// Requests formatting assistance
		/// </summary>
		FORMATW        = -759+16,

		/// <summary>
		/// Retrieves formatting size information
		/// </summary>
		FORMATQUERYW   = -759+17
	}

}
