using System;
using System.Text;
using System.IO;
namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Класс для создания (сборки) данных пакета осуществляет мелкие значения, 
	/// обычного формата при последнем обращении формирует данные
	/// </summary>
	class MMPClientPacketBuilder
	{
		// создаеть объект пакета
		public MMPPacket packet
		{
			get {
				// Reading this property resets dlen to the number of bytes written so far. The
				// value is fixed at the moment the property is read, not while the Add methods
				// run.
				_packet.dlen = (UInt64)_buf.Length; // корректируем длину пакета
				// GetBuffer returns the stream's whole internal array, which can be longer than
				// dlen. Consumers must bound reads by dlen, not by packetdata.Length.
				_packet.packetdata = _buf.GetBuffer();
				return _packet; 
			}
		}

		MMPPacket _packet = new MMPPacket();

		MemoryStream _buf = new MemoryStream();
		/// <summary>
		/// создает объект пакета и инициализирует его
		/// </summary>
		public MMPClientPacketBuilder(ulong PacketType, UInt64 sequence)
		{			
			packet.msg = PacketType;
			packet.seq = sequence;
		}
		// Добавление LPS/длина+строка, с конвертацией в 1251
		public void AddLPS_1251(string data)
		{						
			// Code page 1251 uses one byte per character, so the length prefix equals the
			// character count.
			byte[] b = System.Text.Encoding.Convert(System.Text.Encoding.Unicode, 
				System.Text.Encoding.GetEncoding(1251), System.Text.Encoding.Unicode.GetBytes(data));
			Write_ULONG((UInt64)b.Length);
			_buf.Write(b, 0, b.Length);
			packet.dlen += (UInt64)b.Length + 4;
		}
		public void AddLPS(string data)
		{
			AddLPS_1251(data);
		}
		// Добавление двойного слова
		public void AddUL(UInt64 data)
		{
			Write_ULONG(data);
			packet.dlen += 4;			
		}
		// Служебное - запись в буфер слова
		private void Write_USHORT(UInt16 Value)
		{
			// Little-endian: 0x1234 is written as 34 12.
			byte vh = (byte)(Value / 256);
			byte vl = (byte)(Value - vh * 256);
			_buf.WriteByte(vl);
			_buf.WriteByte(vh);
		}
		// Служебное - запись в буфер двойного слова
		private void Write_ULONG(UInt64 Value)
		{
			// Only the low 32 bits go out, low half first: 0x12345678 is written as 78 56 34 12.
			UInt16 vh = (UInt16)(Value / 65536);
			UInt16 vl = (UInt16)(Value - (UInt64)vh * 65536);
			Write_USHORT(vl);
			Write_USHORT(vh);
		}
	}
}
