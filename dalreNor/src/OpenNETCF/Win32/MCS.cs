namespace OpenNETCF.Win32
{
	/// <summary>
	/// MonthCalendar control styles
	/// </summary>
    internal enum MCS : int
	{
		/// <summary>
		/// The control requests day state information
		/// </summary>
		DAYSTATE		= 1,

		/// <summary>
		/// Allows a range of dates to be selected
		/// </summary>
		MULTISELECT		= 2,

		/// <summary>
		/// Displays week numbers
		/// </summary>
		WEEKNUMBERS		= 4,

		/// <summary>
		/// Allows the selection to be cleared
		/// </summary>
		SHOWNONE		= 128,

		/// <summary>
		/// Does not circle today's date
		/// </summary>
		NOTODAYCIRCLE	= 8,

		/// <summary>
		/// Does not display today's date
		/// </summary>
		NOTODAY			= 16
	}
}
