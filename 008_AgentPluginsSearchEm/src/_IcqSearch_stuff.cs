using System;
using System.Collections;

namespace Agent.Plugins.SearchEm
{
    public class ICQ_Search_Params
    {
        /// <summary>
        /// No check here keeps uminage at or below umaxage.
        /// </summary>
        public ushort uminage;
        public ushort umaxage;

        /// <summary>
        /// Text criteria start as empty strings rather than null.
        /// </summary>
        public string scity = String.Empty;
        public string sstate = String.Empty;
        public string scompany = String.Empty;
        public string sdepartment = String.Empty;
        public string sposition = String.Empty;
        public string sfirstname = String.Empty;
        public string slastname = String.Empty;
        public string snickname = String.Empty;
        public string semail = String.Empty;
        public byte bytegender = 0;
        public bool bonlsearch = false;
    }

    public class ICQ_Search_Result
    {
        public ICQ_Search_Result() { }
        public string sUserUIN = String.Empty;
        public string sNickName = String.Empty;
        public string sFirstName = String.Empty;
        public string sLastName = String.Empty;
        public string sEMail = String.Empty;
        public string sAuthFlag = String.Empty;
        public string sOnStat = String.Empty;
        public string sGender = String.Empty;
        public string sAge = String.Empty;
    }

    public class ICQ_Search_ResultCollection
    {
        public int Count { get { return _elems.Count; } }

        /// <summary>
        /// The cast cannot fail for items added through Add, since that only accepts
        /// ICQ_Search_Result; an index outside 0 to Count-1 throws ArgumentOutOfRangeException.
        /// </summary>
        public ICQ_Search_Result this[int key] { get { return (ICQ_Search_Result)_elems[key]; } }

        public int Add(ICQ_Search_Result val)
        {
            _elems.Add(val);
            // Returns the index the item was stored at, which is the count minus one after
            // appending; the first item added gets 0.
            return _elems.Count - 1;
        }

        private ArrayList _elems = new ArrayList();
    }
}
