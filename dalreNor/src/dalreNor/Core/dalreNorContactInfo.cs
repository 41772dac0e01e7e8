/*
 * Holds a contact's descriptive details as strings that start empty, with the ContactItem it
 * describes and an avatar bitmap that is null until set.
 */
using System.Drawing;
namespace dalreNor.Core
{
	/// <summary>
	/// Габаритное инфо о контакте
	/// </summary>
	public class dalreNorContactInfo 
	{
		/// <summary>
		/// Not set here, so it is null until assigned.
		/// </summary>
		public ContactItem ci;
		public string nickname = string.Empty;
		public string first = string.Empty;
		public string last = string.Empty;
		public string email = string.Empty;
		public string city = string.Empty;
		public string state = string.Empty;
		public string phone = string.Empty;
		public string fax = string.Empty;
		public string street = string.Empty;
		public string cellular = string.Empty;
		public string zip = string.Empty;
		public string other = "";
		public string StatusText = string.Empty;
		public string ExtendedInfo = string.Empty;
		public Bitmap Avatar = null;
	}
	
}
