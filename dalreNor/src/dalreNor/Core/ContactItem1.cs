namespace dalreNor.Core
{
    /// <summary>
    /// A contact as the old semicolon contacts file held it; ContactList2 converts it.
    /// </summary>
    public class ContactItem1
    {
        public string group = string.Empty;
        public string nickname = string.Empty;
        public string uin = string.Empty;
        public string pID = string.Empty;
        public string icoPrefix = string.Empty;
        public string PhoneNumber = string.Empty;
        public ulong grouptag = 0;
        public ulong ID = 0;
        public bool invList = false;
        public bool AutoAdded = false;
        public dalreNorProtocolStatus status = dalreNorProtocolStatus.Offline;
    }
}
