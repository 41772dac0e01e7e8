namespace OpenNETCF.Win32
{
	/// <summary>
	/// The state of daylight saving time.
	///	</summary>
    public enum TimeZoneState : int
	{
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown  	= 0,
		
		/// <summary>
		/// Standard Time
		/// </summary>
		Standard	= 1,

		/// <summary>
		/// Daylight Time
		/// </summary>
		Daylight	= 2
	}
}
