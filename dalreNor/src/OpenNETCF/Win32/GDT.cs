namespace OpenNETCF.Win32
{
	/// <summary>
	/// Contains values returned from MSG_GETDATETIMEPICKERSTATE  calls
	///	</summary>
    internal enum GDT : int
	{
		/// <summary>
		/// Value is invalid
		/// </summary>
		ERROR = -1,

		/// <summary>
		/// Valid date/time string
		/// </summary>
		VALID = 0,

		/// <summary>
		/// Field is not set
		/// </summary>
		NONE = 1
	}
}
