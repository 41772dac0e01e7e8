/*
 * Holds input and output of an ICQ user search: parameters with zero or empty defaults, result
 * rows made of strings, and a growing collection of those rows.
 */
namespace Agent.Plugins.SearchEm
{
	public class ICQ_Search_ResultCollection
	{
		private System.Collections.ArrayList _elems = new System.Collections.ArrayList();

		public int Count
		{
			get
			{
				return _elems.Count;
			}
		}
		public ICQ_Search_Result this[int key]
		{
			get
			{
				return ( (ICQ_Search_Result)_elems[ key ] );
			}
		}
		/// <summary>
		/// Appends the row and returns its zero-based index, which the indexer accepts back.
		/// </summary>
		public int Add(ICQ_Search_Result val)
		{
			_elems.Add ( val );
			return _elems.Count-1;
		}
	}

	public class ICQ_Search_Params
	{
		public ushort uminage=0;
		public ushort umaxage=0;
		public byte bytegender=0;
		public bool bonlsearch=false;
		public string scity=string.Empty,sstate=string.Empty,scompany=string.Empty,sdepartment=string.Empty,sposition=string.Empty,
			sfirstname=string.Empty,slastname=string.Empty,snickname=string.Empty,semail=string.Empty;
	}
	
	public class ICQ_Search_Result
	{
		/// <summary>
		/// All fields are strings, age and gender included, and start empty rather than null.
		/// </summary>
		public string sUserUIN=string.Empty,
			sNickName=string.Empty,
			sFirstName=string.Empty,
			sLastName=string.Empty,
			sEMail=string.Empty,
			sAuthFlag=string.Empty,
			sOnStat=string.Empty,
			sGender=string.Empty,
			sAge=string.Empty;
	}

}
