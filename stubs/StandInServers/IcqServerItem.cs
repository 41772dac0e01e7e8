// Stand-in ICQ server: one item of an account's server contact list (SSI).
namespace StandInServers
{
    public class IcqServerItem
    {
        public string Name;
        public int GroupId;
        public int ItemId;
        public int Type;
        public byte[] Data;

        public bool HasTlv(int type)
        {
            return new IcqReader(Data).Tlvs().ContainsKey(type);
        }

        public byte[] ToBytes()
        {
            return new IcqBuffer().WString(Name).Word(GroupId).Word(ItemId).Word(Type).Word(Data.Length).Bytes(Data).ToArray();
        }
    }
}
