namespace Agent.Plugins.Icq
{
    /// <summary>
    /// One item of the server contact list: a group, a buddy, a permit/deny/ignore record or the
    /// privacy settings. Data holds the item's TLV block as it goes on the wire.
    /// </summary>
    public class SSI_Item
    {
        public string Name = string.Empty;
        public icqSSIType Type = icqSSIType.Buddy;
        public ushort GroupID;
        public ushort ItemID;
        public byte[] Data = new byte[0];
    }
}
