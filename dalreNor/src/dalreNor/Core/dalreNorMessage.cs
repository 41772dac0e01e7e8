/*
 * Carries one message between contacts: its text, sender, recipient, time and type, plus flags,
 * all false by default, for denying interface display, protocol sending or history writing, or
 * dropping the message.
 */
namespace dalreNor.Core
{
	/// <summary>
	/// Входное сообщение
	/// </summary>
	public class dalreNorMessage
	{
		public string msgtext = string.Empty;
		public string networktext = string.Empty;
		public dalreNorContactInfo info;
		/// <summary>
		/// Отправитель
		/// </summary>
		public ContactItem frommsg;
		/// <summary>
		/// Получатель
		/// </summary>
		public ContactItem tomsg;
		/// <summary>
		/// Время сообщения
		/// </summary>
		public string msgtime;
		public dalreNorMessageType type;
		/// <summary>
		/// Starts as incoming.
		/// </summary>
		public dalreNorMessageDirection direction = dalreNorMessageDirection.Incoming;
		public uint RequestID;
		public dalreNorMessageNotificationType InterfaceNotification = dalreNorMessageNotificationType.Standart;
		public bool InterfaceShow = false;
		public bool DenyInterfaceShow = false;
		public bool MessageSend = false;
		public bool DenyProtocolSend = false;
		public bool DenyWriteToHistory = false;
		public bool DropMessage = false;
	}
}
