// Stand-in ICQ server: builds the byte blocks of its replies (big-endian words unless R, the
// little-endian META data).
using System.IO;
using System.Text;

namespace StandInServers
{
    public class IcqBuffer
    {
        private readonly MemoryStream ms = new MemoryStream();

        public IcqBuffer Byte(int v) { ms.WriteByte((byte)v); return this; }
        public IcqBuffer Word(int v) { Byte(v >> 8); return Byte(v); }
        public IcqBuffer DWord(uint v) { Word((int)(v >> 16)); return Word((int)(v & 0xFFFF)); }
        public IcqBuffer RWord(int v) { Byte(v); return Byte(v >> 8); }
        public IcqBuffer RDWord(uint v) { RWord((int)(v & 0xFFFF)); return RWord((int)(v >> 16)); }
        public IcqBuffer Bytes(byte[] b) { ms.Write(b, 0, b.Length); return this; }
        public IcqBuffer BString(string s) { byte[] b = Encoding.UTF8.GetBytes(s); Byte(b.Length); return Bytes(b); }
        public IcqBuffer WString(string s) { byte[] b = Encoding.UTF8.GetBytes(s); Word(b.Length); return Bytes(b); }
        public IcqBuffer Tlv(int type, byte[] v) { Word(type); Word(v.Length); return Bytes(v); }
        public IcqBuffer Tlv(int type, string v) { return Tlv(type, Encoding.UTF8.GetBytes(v)); }
        /// <summary>A little-endian length (counting the closing zero), the text and a zero.</summary>
        public IcqBuffer Lnts(byte[] text) { RWord(text.Length + 1); Bytes(text); return Byte(0); }
        public IcqBuffer Lnts(string s) { return Lnts(Encoding.UTF8.GetBytes(s)); }
        public int Length { get { return (int)ms.Length; } }
        public byte[] ToArray() { return ms.ToArray(); }
    }
}
