namespace Agent.Plugins.Icq
{
    using System.Collections;
    using System.Text;

    /// <summary>
    /// One incoming SNAC, read from its data part on. Words and dwords are big-endian unless
    /// the method name carries R (the little-endian META data).
    /// </summary>
    public class fenlerenPacket
    {
        public ushort Family;
        public ushort Subtype;
        public ushort Flags;
        public uint RequestID;
        public byte[] Data;
        public int Position;

        public fenlerenPacket(byte[] data, int position)
        {
            Data = data;
            Position = position;
        }

        /// <summary>
        /// Reads the SNAC header of a FLAP channel 2 payload and skips the optional block that
        /// flag 0x8000 announces.
        /// </summary>
        public static fenlerenPacket FromSNAC(byte[] snac)
        {
            fenlerenPacket p = new fenlerenPacket(snac, 0);
            p.Family = p.ReadWord();
            p.Subtype = p.ReadWord();
            p.Flags = p.ReadWord();
            p.RequestID = p.ReadDWord();
            if ((p.Flags & 0x8000) != 0) p.Position += p.ReadWord();
            return p;
        }

        public int Left
        {
            get { return Data.Length - Position; }
        }

        public byte ReadByte()
        {
            return Data[Position++];
        }

        public ushort ReadWord()
        {
            ushort v = (ushort)((Data[Position] << 8) | Data[Position + 1]);
            Position += 2;
            return v;
        }

        public ushort ReadRWord()
        {
            ushort v = (ushort)(Data[Position] | (Data[Position + 1] << 8));
            Position += 2;
            return v;
        }

        public uint ReadDWord()
        {
            uint v = ((uint)ReadWord() << 16);
            return v | ReadWord();
        }

        public uint ReadRDWord()
        {
            uint v = ReadRWord();
            return v | ((uint)ReadRWord() << 16);
        }

        public byte[] ReadBytes(int count)
        {
            if (count > Left) count = Left;
            byte[] b = new byte[count];
            System.Array.Copy(Data, Position, b, 0, count);
            Position += count;
            return b;
        }

        /// <summary>
        /// A string with a one-byte length, as screen names are sent.
        /// </summary>
        public string ReadBString()
        {
            return Encoding.UTF8.GetString(ReadBytes(ReadByte()));
        }

        /// <summary>
        /// A string with a big-endian word length.
        /// </summary>
        public string ReadWString()
        {
            return Encoding.UTF8.GetString(ReadBytes(ReadWord()));
        }

        /// <summary>
        /// Reads TLVs into a table of type to value: count of them, or up to the end with -1.
        /// </summary>
        public Hashtable ReadTLVs(int count)
        {
            Hashtable t = new Hashtable();
            while (count != 0 && Left >= 4)
            {
                ushort type = ReadWord();
                byte[] v = ReadBytes(ReadWord());
                if (!t.ContainsKey((int)type)) t[(int)type] = v;
                count--;
            }
            return t;
        }
    }
}
