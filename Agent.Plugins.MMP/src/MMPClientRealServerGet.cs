using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Получим адрес рального прокси-сервера для соеденения
	/// </summary>
	class MMPClientRealServerGet
	{
		// Сервер-прокси для подключения
		public String ConnectServer = "";
		// Порт-прокси для подключения
		public Int32 ConnectPort;
		// Событие при приходе результата
		public event MMPEvent OnGetRealServer;
		// Событие при возникновении ошибки сети
		public event MMPEvent OnNetworkError;

		/// <summary>
		/// Получим адрес сервера для подключения
		/// </summary>
		public void GetServer()
		{
			Socket sConnection = null;
			try
			{
				String res = String.Empty;
				
				// Only the first resolved address is tried.
				IPHostEntry ipHostInfo = Dns.Resolve(ConnectServer);
				IPEndPoint ipEndPoint = new IPEndPoint(ipHostInfo.AddressList[0], ConnectPort);
				sConnection = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				sConnection.Connect(ipEndPoint);
				Byte[] b = new Byte[256];
				// A single Receive of at most 256 bytes is taken as the whole reply. Nothing is
				// reassembled.
				Int32 reslen = sConnection.Receive(b, 0, b.Length, SocketFlags.None);
				sConnection.Shutdown(SocketShutdown.Both);
				sConnection.Close();
				// Детектирукм недоступность
				if (reslen == 0)
				{
					// Zero bytes means the peer closed without answering. This is reported as a
					// network error with a null argument.
					if (this.OnNetworkError != null)
						this.OnNetworkError(this, null);
					return;
				}
				res = System.Text.Encoding.ASCII.GetString(b, 0, reslen);
				// Newlines are stripped from the address text, so "host\n" becomes "host".
				res = res.Replace("\n", "");
				if (this.OnGetRealServer != null)
					this.OnGetRealServer(this, res);
			}
			catch (Exception ex)
			{
				// An exception can occur before the Close above, so the socket is closed here too.
				if (sConnection != null)
					sConnection.Close();
				if (this.OnNetworkError != null)
					this.OnNetworkError(this, ex);
			}
		}
	}
}
