using System;
using System.Runtime.InteropServices;

namespace OpenNETCF.Win32
{
	/// <summary>
	/// Contains information about a notification message.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NMHDR
	{
		/// <summary>
		/// Sequential layout keeps native field order: sender window, sender ID, code.
		/// </summary>
		public IntPtr  hwndFrom;
		public int     idFrom;
		public int     code;
	}
}
