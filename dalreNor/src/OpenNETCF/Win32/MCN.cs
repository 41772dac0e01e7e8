namespace OpenNETCF.Win32
{
	/// <summary>
	/// MonthCalendar notifications
	/// </summary>
    internal enum MCN : int
	{
		/// <summary>
		/// First month calendar notification code
		/// </summary>
		FIRST			= -750,

		/// <summary>
		/// The selected date or range has changed
		/// </summary>
		SELCHANGE		= -749,

		/// <summary>
		/// Requests information about how individual days should be displayed
		/// </summary>
		GETDAYSTATE		= -747,

		/// <summary>
		/// The user has made an explicit date selection
		/// </summary>
		SELECT			= -746,

		/// <summary>
		/// The selection has been cleared
		/// </summary>
		SELECTNONE		= -745
	}
}
