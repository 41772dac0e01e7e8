using System;
using System.Text;
using System.Net.Sockets;
namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Класс для приема данные в мраковском формате
	/// </summary>
	class MMPClientServerReceiver
	{
		/// <summary>
		/// Сервер
		/// </summary>
		public Socket ServerSocket;
		/// <summary>
		/// Событие при возникновении ошибки сети
		/// </summary>
		public event MMPEvent OnNetworkError;
		/// <summary>
		/// Событие о получении пакета
		/// </summary>
		public event MMPEventPacket OnReceivePacket;

		/// <summary>
		/// Прием нужного кол-ва байт
		/// </summary>
		/// <returns>true-пошло, false-отвалился</returns>
		bool Receive(byte[] buf, int offset, int len)
		{
			// Socket.Receive may return fewer bytes than asked for, so this loops until len bytes
			// are filled. A return of 0 means the peer closed.
			int lenleft = len;
			int recive = 0;
			while (lenleft > 0)
			{
				int r = ServerSocket.Receive(buf, offset + recive, lenleft, SocketFlags.None);
				if (r == 0) // сервер вырубился
					return false;
				lenleft -= r;
				recive += r;
			}
			return true;
		}

		/// <summary>
		/// Запуск потока приема данных /в потоке
		/// </summary>
		public void StartReceiving()
		{
			try
			{
				// The header is 44 bytes: seven little-endian 32-bit fields at offsets 0 to 24 (28
				// bytes), then 16 reserved bytes.
				byte[] buf = new byte[44];
				while (true)
				{
					// Ждем получения 44 байт (заголовок)
					if (!Receive(buf, 0, buf.Length))
						break;

					// The header must be parsed first because its dlen says how many data bytes
					// follow.
					MMPPacket p = ParsePacketHeader(buf);

					// Ждем данные пакета
					if (ReceivePacketData(p))
					{
						WritePackToLog(p.packetdata, p.seq, "data");
						if (this.OnReceivePacket != null)
							this.OnReceivePacket(this, p);
					}
				}
				// Ошибка сети произошла
				if (this.OnNetworkError != null)
					this.OnNetworkError(this, null);				
			}
			catch (Exception ex)
			{
				// An exception ends receiving and is passed on. A clean close passes null instead.
				if (this.OnNetworkError != null)
					this.OnNetworkError(this, ex);
			}
		}

		/// <summary>
		/// Чтение данных из пакета
		/// </summary>
		/// <param name="buf">Полученные данные</param>
		MMPPacket ParsePacketHeader(byte[] buf)
		{
			MMPPacket mp = new MMPPacket();
			// Bytes 28 to 43 are not read.
			mp.magic = Read_ULONG(buf, 0);
			mp.proto = Read_ULONG(buf, 4);
			mp.seq = Read_ULONG(buf, 8);
			mp.msg = Read_ULONG(buf, 12);
			mp.dlen = Read_ULONG(buf, 16);
			mp.from = Read_ULONG(buf, 20);
			mp.fromport = Read_ULONG(buf, 24);
			WritePackToLog(buf, mp.seq, "header");
			return mp;
		}

		/// <summary>
		/// Прием данных пакета частями по мере их поступления
		/// </summary>
		/// <returns>true-пошло, false-отвалился</returns>
		bool ReceivePacketData(MMPPacket p)
		{
			// Data arrives in 4096-byte pieces. For example, dlen 10000 is read as 4096 + 4096 +
			// 1808.
			byte[] chunk = new byte[4096];
			System.IO.MemoryStream data = new System.IO.MemoryStream();
			UInt64 left = p.dlen;
			while (left > 0)
			{
				// When left is below 4096, it fits in an int.
				int part = left < (UInt64)chunk.Length ? (int)left : chunk.Length;
				if (!Receive(chunk, 0, part))
					return false;
				data.Write(chunk, 0, part);
				left -= (UInt64)part;
			}
			p.packetdata = data.ToArray();
			return true;
		}

		void WritePackToLog(byte[] pck, ulong counter, string prefix)
		{
			// Logging only happens when the debug-log setting is on. Write errors are swallowed,
			// so logging never stops reception.
			if(!global::dalreNor.Core.Global.Config.settings_WriteDebugLog)
				return;
			string filename = counter.ToString() + ".pck";
			// Counters below 10 get a leading zero: seq 7 of a header becomes in_header07.pck, and
			// seq 12 becomes in_header12.pck.
			if (counter < 10)
				filename = "0" + filename;
			filename = "in_"+prefix+ filename;
			try
			{
				System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
				fs.Write(pck, 0, pck.Length);
				fs.Close();
			}
			catch { }
		}
		
		// Read_ULONG - читает двойное слово
		public UInt64 Read_ULONG(byte[] buf, Int32 offset)
		{
			// Little-endian: bytes 78 56 34 12 give 0x12345678.
			return (UInt64)Read_USHORT(buf, offset) + (UInt64)Read_USHORT(buf, offset + 2) * 65536;
		}
		// Read_ULONG - читает двойное слово (с контролем положения)
		public UInt64 Read_ULONG(byte[] buf, ref Int32 offset)
		{
			UInt64 res = (UInt64)Read_USHORT(buf, offset) + (UInt64)Read_USHORT(buf, offset + 2) * 65536;
			offset += 4;
			return res;
		}
		// Read_ULONG_Revert - читает двойное слово с реверсом )
		public UInt64 Read_ULONG_Revert(byte[] buf, ref Int32 offset)
		{
			// The two 16-bit halves are swapped, not the bytes: 78 56 34 12 gives 0x56781234.
			UInt64 res = (UInt64)Read_USHORT(buf, offset + 2) + (UInt64)Read_USHORT(buf, offset) * 65536;
			offset += 4;
			return res;
		}

		// Функция выковыривает строки utf16/1251
		public String Read_LPS(byte[] buf, Int32 offset, ref UInt64 strlen)
		{
			// strlen gets the string's byte count without the 4-byte prefix, so the next field
			// starts at offset + 4 + strlen.
			UInt64 len = Read_ULONG(buf, offset);
			strlen = len;
			if (len == 0)
				return String.Empty;
			System.Text.Encoding WINDOWS1251 = System.Text.Encoding.GetEncoding(1251);
			byte[] dest = System.Text.Encoding.Convert(WINDOWS1251, System.Text.Encoding.Unicode, buf, offset + 4, (Int32)len);			
			return System.Text.Encoding.Unicode.GetString(dest,0,dest.Length);
		}
		// Функция выковыривает строки utf16/1251 с установкой 
		// инкремента курсора
		public String Read_LPS(byte[] buf, ref Int32 offset)
		{
			UInt64 len = Read_ULONG(buf, offset);
			// The offset moves past the prefix and then, after decoding, past len bytes; "abc"
			// advances it by 7.
			offset += 4;
			if (len == 0)
				return String.Empty;
			System.Text.Encoding WINDOWS1251 = System.Text.Encoding.GetEncoding(1251);
			byte[] dest = System.Text.Encoding.Convert(WINDOWS1251, System.Text.Encoding.Unicode, buf, offset, (Int32)len);
			offset += (Int32)len;
			return System.Text.Encoding.Unicode.GetString(dest, 0, dest.Length);
		}
		public String Read_LPS(byte[] buf, Int32 offset)
		{
			UInt64 l = 0;
			return Read_LPS(buf, offset, ref l);
		}
		// Read_USHORT - читает слово
		public UInt16 Read_USHORT(byte[] buf, Int32 offset)
		{
			// Low byte first: bytes 34 12 give 0x1234.
			return (UInt16)(buf[offset] + buf[offset + 1] * 256);
		}
		// Read_USHORT_Revert - читает слово с реверсом )
		public UInt16 Read_USHORT_Revert(byte[] buf, Int32 offset)
		{
			// High byte first: bytes 12 34 give 0x1234.
			return (UInt16)(buf[offset + 1] + buf[offset] * 256);
		}
	}
}
