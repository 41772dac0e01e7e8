namespace OpenNETCF.Win32
{
	/// <summary>
	/// TabControl notifications
	/// </summary>
    public enum TCN : int
	{
		/// <summary>
		/// First tab control notification code
		/// </summary>
		FIRST			= -550,
		
        /// <summary>
        /// The selected tab has changed.
        /// </summary>
		SELCHANGED      = (TCN.FIRST-1),
		
        /// <summary>
		/// The selected tab is about to change.
		/// </summary>
		SELCHANGING     = (TCN.FIRST-2)
	}

}
