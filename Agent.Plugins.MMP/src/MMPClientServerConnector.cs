using System;
using System.Net;
using System.Net.Sockets;
namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Коннектор к серверу
	/// </summary>
	class MMPClientServerConnector
	{
		// Адрес реального прокси-сервера
		public String RealAddr = String.Empty;
 
		/// <summary>
		/// Событие при установке соединения
		/// сокет уже готов к работе
		/// </summary>
		public event MMPEvent OnServerConnect;
		/// <summary>
		/// Событие при возникновении ошибки сети
		/// </summary>
		public event MMPEvent OnNetworkError;

		/// <summary>
		/// Подключение к реальному серверу
		/// </summary>
		public void ConnectToServer()
		{
			try
			{
				String[] rs;
				// RealAddr must be "IP literal:port". A host name fails IPAddress.Parse, and a
				// missing port throws on rs[1]. Both end up in OnNetworkError.
				rs = RealAddr.Split(':');
				IPAddress ip = IPAddress.Parse(rs[0]);
				IPEndPoint ipEndPoint = new IPEndPoint(ip, Convert.ToInt32(rs[1]));
				Socket sConnection = new Socket(ipEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
				sConnection.Connect(ipEndPoint);
				// The connected socket goes to the handler. This method keeps no reference to it.
				if (this.OnServerConnect != null)
					this.OnServerConnect(this, sConnection);
			}
			catch (Exception ex)
			{
				if (this.OnNetworkError != null)
					this.OnNetworkError(this, ex);
			}
		}
	}
}
