using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading;
namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Класс, объединяющий и отправляющий пакеты в мраковском 
	/// формате, использующий внутреннюю очередь
	/// </summary>
	class MMPClientServerSender
	{
		// Очередь пакетов
		private ArrayList packets = new ArrayList();

		// Включен ли сендер
		public Boolean Enabled = true;
		// Сервер
		public Socket ServerSocket;
		// Поток отправителя
		public Thread SenderThread;
		/// <summary>
		/// Guards packets. SendPacket runs on caller threads while SendQueue drains the list on
		/// SenderThread.
		/// </summary>
		private Object LockObj = new Object();
		/// <summary>
		/// Событие при возникновении ошибки сети
		/// </summary>
		public event MMPEvent OnNetworkError;

		// Функция добавления пакета в очередь
		// с поточной синхронизацией чтения/записи
		public void SendPacket(MMPPacket packet)
		{
			lock (LockObj)
			{
				packets.Add(packet);
			}
		}
		// Функция добавления пакета в очередь
		// с поточной синхронизацией чтения/записи
		public void SendPacket(MMPClientPacketBuilder packet)
		{
			// Reading .packet at this point sets dlen and packetdata from what the builder has
			// written so far.
			SendPacket(packet.packet);
		}

		// Функция-главный цикл потока отправки пакетов
		public void SendQueue()
		{
			MMPPacket CurrentPacket = null;
			// With an empty queue this polls every 100 ms. Clearing Enabled stops the loop after
			// the current send or sleep.
			while (this.Enabled)
			{
				lock (LockObj)
				{
					if (packets.Count > 0)
					{
						// Packets leave strictly in the order they were added.
						CurrentPacket = ((MMPPacket)packets[0]);
						packets.RemoveAt(0);
					}
					else
						CurrentPacket = null;
				}

				if (CurrentPacket == null)
				{
					Thread.Sleep(100);
					continue;
				}
				// отсылаем признак пакета
				byte[] buf = PreparePacketHeader(CurrentPacket);
				try
				{
					// отправляем
					ServerSocket.Send(buf, 0, buf.Length, SocketFlags.None);
					// дополнительно
					if (CurrentPacket.dlen > 0)
					{
						// dlen bounds the send because builder packets carry the whole
						// MemoryStream array, which can be longer.
						ServerSocket.Send(CurrentPacket.packetdata, 0, (Int32)CurrentPacket.dlen, SocketFlags.None);
						WritePackToLog(CurrentPacket.packetdata, CurrentPacket.seq,"data");
					}
				}
				catch (Exception ex)
				{					
					// Ошибка сети произошла
					if (this.OnNetworkError != null)
						this.OnNetworkError(this, ex);
				}
			}
		}

		// Служебное - подготовка буфера пакета
		private byte[] PreparePacketHeader(MMPPacket packet)
		{
			// This uses the same 44-byte layout the receiver parses. Bytes 28 to 43 are left zero.
			byte[] buf = new byte[44];
			// fromport is overwritten with the local port on every send, so the socket must
			// already be connected.
			packet.fromport = (UInt64)(ServerSocket.LocalEndPoint as System.Net.IPEndPoint).Port;
			Write_ULONG(buf, 0, packet.magic);
			Write_ULONG(buf, 4, packet.proto);
			Write_ULONG(buf, 8, packet.seq);
			Write_ULONG(buf, 12, packet.msg);
			Write_ULONG(buf, 16, packet.dlen);
			Write_ULONG(buf, 20, packet.from);
			Write_ULONG(buf, 24, packet.fromport);
			WritePackToLog(buf, packet.seq, "header");
			return buf;
		}
		void WritePackToLog(byte[] pck, ulong counter, string prefix)
		{
			if (!global::dalreNor.Core.Global.Config.settings_WriteDebugLog)
				return;

			string filename = counter.ToString() + ".pck";
			if (counter < 10)
				filename = "0" + filename;
			// Outgoing dumps use the "out_" prefix so they don't overwrite the receiver's "in_"
			// files for the same seq.
			filename = "out_" + prefix + filename;
			try
			{
				System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write);
				fs.Write(pck, 0, pck.Length);
				fs.Close();
			}
			catch { }
		}
		// Служебное - запись в буфер слова
		private void Write_USHORT(byte[] buf,Int32 offset, UInt16 Value)
		{
			
			byte vh = (byte)(Value / 256);
			byte vl = (byte)(Value - vh * 256);
			buf[offset] = vl;
			buf[offset + 1] = vh;
		}
		// Служебное - запись в буфер двойного слова
		private void Write_ULONG(byte[] buf, Int32 offset, UInt64 Value)
		{
			UInt16 vh = (UInt16)(Value / 65536);
			// Only the low 32 bits are kept, low half first.
			UInt16 vl = (UInt16)(Value - (UInt64)vh * 65536);
			Write_USHORT(buf, offset, vl);
			Write_USHORT(buf, offset + 2, vh);
		}
	}
}
