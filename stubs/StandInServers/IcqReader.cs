// Stand-in ICQ server: reads the byte blocks the client sends.
using System;
using System.Collections.Generic;
using System.Text;

namespace StandInServers
{
    public class IcqReader
    {
        public readonly byte[] Data;
        public int Pos;

        public IcqReader(byte[] data, int pos = 0) { Data = data; Pos = pos; }

        public int Left { get { return Data.Length - Pos; } }
        public int Byte() { return Data[Pos++]; }
        public int Word() { int v = (Data[Pos] << 8) | Data[Pos + 1]; Pos += 2; return v; }
        public uint DWord() { uint v = (uint)Word() << 16; return v | (uint)Word(); }
        public int RWord() { int v = Data[Pos] | (Data[Pos + 1] << 8); Pos += 2; return v; }
        public uint RDWord() { uint v = (uint)RWord(); return v | ((uint)RWord() << 16); }

        public byte[] Bytes(int n)
        {
            n = Math.Max(0, Math.Min(n, Left));
            byte[] b = new byte[n];
            Array.Copy(Data, Pos, b, 0, n);
            Pos += n;
            return b;
        }

        public string BString() { return Encoding.UTF8.GetString(Bytes(Byte())); }
        public string WString() { return Encoding.UTF8.GetString(Bytes(Word())); }

        /// <summary>A little-endian length-prefixed, zero-terminated text, without its zero.</summary>
        public byte[] Lnts()
        {
            byte[] b = Bytes(RWord());
            if (b.Length > 0 && b[b.Length - 1] == 0) Array.Resize(ref b, b.Length - 1);
            return b;
        }

        /// <summary>TLVs up to the end (count -1) or count of them; the first of each type wins.</summary>
        public Dictionary<int, byte[]> Tlvs(int count = -1)
        {
            Dictionary<int, byte[]> t = new Dictionary<int, byte[]>();
            while (count != 0 && Left >= 4)
            {
                int type = Word();
                byte[] v = Bytes(Word());
                if (!t.ContainsKey(type)) t[type] = v;
                count--;
            }
            return t;
        }
    }
}
