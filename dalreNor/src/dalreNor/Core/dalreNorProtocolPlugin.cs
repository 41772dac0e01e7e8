namespace dalreNor.Core
{
    /// <summary>
    /// A plugin that connects to a network. GetProtocolID gives the id that contacts keep in
    /// options["Proto"], e.g. "ICQ".
    /// </summary>
    public interface dalreNorProtocolPlugin : dalreNorPlugin
    {
        string GetProtocolID();
        bool Connected();
        void Connect();
        void RequestInfo(ContactItem ci);
        void RequestAuth(ContactItem ci, string reason);
        void SendAuthReply(ContactItem ci, string reason, bool accept);
        void SaveContact(ContactItem ci);
        void RemoveContact(ContactItem ci);
        void SrvDisconnect(bool normal, string reason);
    }
}
