/*
 * Holds one mail's sender and title; the mail cache saves them as two lines, sender first.
 */
using System;

namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Хедер письма
	/// </summary>
	public class MMPMailHeader
	{
		public String title;
		public String from;
		// конструктор
		public MMPMailHeader(String t, String f)
		{	
			title = t;
			from = f;
		}
		public MMPMailHeader() { }
	}
}
