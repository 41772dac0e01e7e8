using System;
using System.IO;
using System.Text;

namespace dalreNor.common
{
    /// <summary>
    /// Binary fields of network packets. Word/DWord are big-endian (network order), the "R"
    /// variants little-endian.
    /// </summary>
    public class bindata
    {
        public static void WriteWord(Stream s, ushort value)
        {
            s.WriteByte((byte)(value >> 8));
            s.WriteByte((byte)value);
        }

        public static void WriteRWord(Stream s, ushort value)
        {
            s.WriteByte((byte)value);
            s.WriteByte((byte)(value >> 8));
        }

        public static void WriteDWord(Stream s, long value)
        {
            // Only the low 32 bits are written: 0x01020304 gives 01 02 03 04.
            WriteWord(s, (ushort)(value >> 16));
            WriteWord(s, (ushort)value);
        }

        public static void WriteRDWord(Stream s, uint value)
        {
            // The low word goes first: 0x01020304 gives 04 03 02 01.
            WriteRWord(s, (ushort)value);
            WriteRWord(s, (ushort)(value >> 16));
        }

        public static ushort ReadWord(Stream s)
        {
            int hi = s.ReadByte();
            return (ushort)((hi << 8) | s.ReadByte());
        }

        public static ushort ReadRWord(Stream s)
        {
            int lo = s.ReadByte();
            return (ushort)(lo | (s.ReadByte() << 8));
        }

        public static string ByteToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
