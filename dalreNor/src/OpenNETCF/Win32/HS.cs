using System;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// Contains styles used by the Html Control
	/// </summary>
	[Flags]
    internal enum HS : int
	{
		/// <summary>
		/// Each style is its own bit, so styles combine with OR. For example, NOSCROLL | NOIMAGES
		/// equals 96.
		/// </summary>
		NOFITTOWINDOW	= 1 << 0,
		CONTEXTMENU	    = 1 << 1,
		CLEARTYPE       = 1 << 2,
		NOSCRIPTING     = 1 << 3,
		INTEGRALPAGING  = 1 << 4,
		NOSCROLL	    = 1 << 5,	/* vert scroll bar */
		NOIMAGES	    = 1 << 6,	/* dont load images */
		NOSOUNDS	    = 1 << 7,	/* dont play sounds */
		NOACTIVEX	    = 1 << 8,
		NOSELECTION	    = 1 << 9,	/* Selectable link */
		NOFOCUSRECT	    = 1 << 10	/* No focus rectangle */
	}
}
