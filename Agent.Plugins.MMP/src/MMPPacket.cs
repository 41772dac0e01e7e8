/*
 * Holds one transport packet: header fields that default to the client magic, protocol version and
 * hello type, plus the payload bytes.
 */
using System;

namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Транспортный пакет 
	/// </summary>
	public class MMPPacket
	{		
		public UInt64 magic = MMPConstants.CS_MAGIC;
		public UInt64 proto = MMPConstants.PROTO_VERSION;
		public UInt64 seq = 0;
		public UInt64 msg = MMPConstants.MRIM_CS_HELLO;
		/// <summary>
		/// The sender sends exactly dlen bytes of packetdata, and the receiver reads that many
		/// after the header.
		/// </summary>
		public UInt64 dlen = 0;
		public UInt64 from;
		public UInt64 fromport;
		public Byte[] reserved = new Byte[16];
		// полезные данные
		public Byte[] packetdata;

		// конструктор
		public MMPPacket(UInt64 type)
		{
			this.msg = type;
		}
		public MMPPacket() { }
	}
}
