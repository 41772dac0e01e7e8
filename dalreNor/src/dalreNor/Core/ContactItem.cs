using System.Collections;

namespace dalreNor.Core
{
    /// <summary>
    /// One contact. options is saved to contacts.cdb, nsave is not. The indexer holds transient
    /// objects such as "interface" (the ContactIFace).
    /// </summary>
    public class ContactItem
    {
        public string ID = string.Empty;
        public string DisplayName = string.Empty;
        public dalreNorProtocolPlugin owner = null;
        public dalreNorProtocolStatus status = dalreNorProtocolStatus.Offline;
        public int ImageIndex = 0;
        public ContactItemOptions options = new ContactItemOptions();
        public ContactItemOptions nsave = new ContactItemOptions();
        private Hashtable objects = new Hashtable();

        /// <summary>
        /// The key of the contact in ContactList2, e.g. "ICQ\12345".
        /// </summary>
        public string FullID
        {
            get { return options["Proto"] + "\\" + ID; }
        }

        public object this[string name]
        {
            get { return objects[name]; }
            set { objects[name] = value; }
        }
    }
}
