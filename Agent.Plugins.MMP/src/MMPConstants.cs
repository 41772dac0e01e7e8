using System;
namespace Agent.Plugins.MMP
{
	/// <summary>
	/// Содержит уникальные идентификаторы типов пакетов
	/// взаимодействия клиент-сервер
	/// </summary>
	public class MMPConstants
	{
		/////////////////////////////////////////////////////////////
		//  Commands used by client  to interact with the server.
		/////////////////////////////////////////////////////////////

		/////////////////////////////////////////////////////////////
		//  Version information.
		/////////////////////////////////////////////////////////////
		public const UInt64 PROTO_VERSION_MAJOR = 1;
		public const UInt64 PROTO_VERSION_MINOR = 11;
		/// <summary>
		/// Major goes in the high 16 bits and minor in the low 16: 0x10000 + 11 = 0x1000B. The
		/// major part is the literal 0x10000, so changing PROTO_VERSION_MAJOR alone leaves this
		/// value unchanged.
		/// </summary>
		public const UInt64 PROTO_VERSION = 0x10000 + PROTO_VERSION_MINOR; // 1.11
		/// <summary>
		/// Идентификатор клиента
		/// </summary>
		public const UInt64 CS_MAGIC = 0xDEADBEEF;
		/// <summary>
		/// Приветствие сервера
		/// </summary>
		public const UInt64 MRIM_CS_HELLO = 0x1001;
		/// <summary>
		/// Ответ клиента на приветствие сервера
		/// </summary>
		public const UInt64 MRIM_CS_HELLO_ACK = 0x1002;
		/// <summary>
		/// Ответ сервера об удачной авторизации
		/// </summary>
		public const UInt64 MRIM_CS_LOGIN_ACK = 0x1004;
		// Ответ сервера о не авторизации
		public const UInt64 MRIM_CS_LOGIN_REJ = 0x1005;
	
		/// <summary>
		/// The MRIM_CS_* values go in the msg header field and identify the packet type.
		/// </summary>
		public const UInt64 MRIM_CS_PING = 0x1006;
		public const UInt64 MRIM_CS_MESSAGE = 0x1008;
		
		/// <summary>
		/// Message flags are single bits that can be OR-combined; for example, RTF | NORECV = 0x84.
		/// </summary>
		public const UInt64  MESSAGE_FLAG_OFFLINE = 0x00000001;
		public const UInt64  MESSAGE_FLAG_NORECV = 0x00000004; // if this flag is set, the server cannot send notification of message delivery
		public const UInt64  MESSAGE_FLAG_AUTHORIZE = 0x00000008;
		public const UInt64  MESSAGE_FLAG_SYSTEM = 0x00000040; // system notification
		public const UInt64  MESSAGE_FLAG_RTF = 0x00000080; // message is rich text
		public const UInt64  MESSAGE_FLAG_CONTACT = 0x00000200; // message is containing contact list
		public const UInt64  MESSAGE_FLAG_NOTIFY = 0x00000400; // notification message
		public const UInt64  MESSAGE_FLAG_MULTICAST = 0x00001000; // multi-cast message to users list
		public const UInt64  MAX_MULTICAST_RECIPIENTS = 50; // 50 users per multicast message max
		/// <summary>
		/// 0x36A8 is the bits 0x2000, 0x1000, 0x400, 0x200, 0x80, 0x20 and 0x8. So MULTICAST,
		/// NOTIFY, CONTACT, RTF and AUTHORIZE pass, while OFFLINE, NORECV and SYSTEM do not.
		/// </summary>
		public const UInt64  MESSAGE_USERFLAGS_MASK = 0x000036A8; // these flags are allowed for comming from the client and being passed to a receiver

		public const UInt64 MRIM_CS_MESSAGE_ACK = 0x1009;
		public const UInt64 MRIM_CS_MESSAGE_RECV = 0x1011;
		public const UInt64 MRIM_CS_MESSAGE_STATUS = 0x1012;
		/// <summary>
		/// Delivered is zero, and every rejection code has the 0x8000 bit set.
		/// </summary>
		public const UInt64  MESSAGE_DELIVERED = 0x0000;
		public const UInt64  MESSAGE_REJECTED_NOUSER = 0x8001;
		public const UInt64  MESSAGE_REJECTED_INTERR = 0x8003;
		public const UInt64  MESSAGE_REJECTED_LIMIT_EXCEEDED = 0x8004; // offline message limit
		public const UInt64  MESSAGE_REJECTED_TOO_LARGE = 0x8005; // offline message is too large
		public const UInt64  MESSAGE_REJECTED_DENY_OFFMSG = 0x8006; // rcpt had disabled offline messages feature

		public const UInt64 MRIM_CS_USER_STATUS = 0x100F;
		/// <summary>
		/// Base statuses are plain numbers compared by equality. INVISIBLE is a bit OR-ed on top:
		/// AWAY | INVISIBLE = 0x80000002.
		/// </summary>
		public const UInt64  STATUS_OFFLINE = 0x00000000; // no sense as stauts but is used for contact list chaneges
		public const UInt64  STATUS_ONLINE = 0x0000001;
		public const UInt64  STATUS_AWAY = 0x0000002;
		public const UInt64  STATUS_UNDETERMINATED = 0x0000003;
		public const UInt64  STATUS_FLAG_INVISIBLE = 0x80000000; // flags all contacts a invisible

		public const UInt64 MRIM_CS_LOGOUT = 0x1013;
		/// <summary>
		/// This is a bit flag, tested with a mask rather than by equality.
		/// </summary>
		public const UInt64  LOGOUT_NO_RELOGIN_FLAG = 0x0010;

		public const UInt64 MRIM_CS_CONNECTION_PARAMS = 0x1014; // received from server only

		public const UInt64 MRIM_CS_USER_INFO = 0x1015;
		public const UInt64 MRIM_CS_ADD_CONTACT = 0x1019;
		/// <summary>
		/// Unlike its neighbours this is a static field rather than a const. It cannot be a switch
		/// case label and can be reassigned at run time.
		/// </summary>
		public static UInt64 MRIM_CS_ADD_CONTACT_ACK = 0x101A;

		/// <summary>
		/// Contact flags are independent bits; for example, GROUP | REMOVED = 0x3.
		/// </summary>
		public const UInt64 CONTACT_FLAG_REMOVED = 0x00000001;
		public const UInt64  CONTACT_FLAG_GROUP = 0x00000002;
		public const UInt64  CONTACT_FLAG_INVISIBLE = 0x00000004;
		public const UInt64  CONTACT_FLAG_VISIBLE = 0x00000008;
		public const UInt64  CONTACT_FLAG_IGNORE = 0x00000010;
		public const UInt64  CONTACT_FLAG_SHADOW = 0x00000020; // user with "Not in list" status.
		public const UInt64  CONTACT_FLAG_AUTHORIZED = 0x00000040; // client is authorized by user in that contact.
		public const UInt64  CONTACT_FLAG_PHONE = 0x00100000; // contact flag - mra_it is phone.
		public const UInt64  CONTACT_AWAITING_AUTHORIZATION_USER = 0x00000100;
		public const UInt64  CONTACT_FLAG_TEMPORARY = 0x00010000; // contact will be removed when connection closed
		public const UInt64  CONTACT_FLAG_UNICODE_NAME = 0x00000200; // nick for this contact in utf16
		// Types of replies to update contact list request operations.
		public const UInt64  CONTACT_OPER_SUCCESS = 0x0000;
		/// <summary>
		/// Contact operation results are plain codes, with zero for success, not bit flags.
		/// </summary>
		public const UInt64  CONTACT_OPER_ERROR = 0x0001;
		public const UInt64  CONTACT_OPER_INTERR = 0x0002;
		public const UInt64  CONTACT_OPER_NO_SUCH_USER = 0x0003;
		public const UInt64  CONTACT_OPER_INVALID_INFO = 0x0004;
		public const UInt64  CONTACT_OPER_USER_EXISTS = 0x0005;
		public const UInt64  CONTACT_OPER_GROUP_LIMIT = 0x0006;

		public const UInt64 MRIM_CS_MODIFY_CONTACT = 0x101B;
		public const UInt64 MRIM_CS_MODIFY_CONTACT_ACK = 0x101C;
		public const UInt64 MRIM_CS_OFFLINE_MESSAGE_ACK = 0x101D;
		public const UInt64 MRIM_CS_DELETE_OFFLINE_MESSAGE = 0x101E;
		public const UInt64 MRIM_CS_AUTHORIZE = 0x1020;
		public const UInt64 MRIM_CS_AUTHORIZE_ACK = 0x1021;
		public const UInt64 MRIM_CS_CHANGE_STATUS = 0x1022;
		public const UInt64 MRIM_CS_GET_MPOP_SESSION = 0x1024;
		public const UInt64 MRIM_CS_MPOP_SESSION = 0x1025;
		// Types of replies to MPOP session request operations.
		public const UInt64  MRIM_GET_SESSION_FAIL = 0;
		/// <summary>
		/// Session results are plain 0/1 codes, where 1 means success.
		/// </summary>
		public const UInt64  MRIM_GET_SESSION_SUCCESS = 1;
		public const UInt64 MRIM_CS_WP_REQUEST = 0x1029;
		/////////////////////////////////////////////////////////////
		//  Anketa (whois) information
		/////////////////////////////////////////////////////////////
		public const UInt64  PARAMS_NUMBER_LIMIT = 50;
		/// <summary>
		/// These are limits on the number of whois parameters and on the length of each value.
		/// </summary>
		public const UInt64  PARAM_VALUE_LENGTH_LIMIT = 64;
		public const UInt64 MRIM_CS_ANKETA_INFO = 0x1028;
		public const UInt64  MRIM_ANKETA_INFO_STATUS_OK = 1;
		/// <summary>
		/// For anketa status, OK is 1 and NOUSER is 0, so zero does not mean success here.
		/// </summary>
		public const UInt64  MRIM_ANKETA_INFO_STATUS_NOUSER = 0;
		public const UInt64  MRIM_ANKETA_INFO_STATUS_DBERR = 2;
		public const UInt64  MRIM_ANKETA_INFO_STATUS_RATELIMERR = 3;
		public const UInt64 MRIM_CS_MAILBOX_STATUS = 0x1033;

		/////////////////////////////////////////////////////////////
		//  Multiprotocol features.
		/////////////////////////////////////////////////////////////
		public const UInt64 MRIM_CS_CONTACT_LIST2 = 0x1037;
		/// <summary>
		/// For the contact list, 0 means success, the opposite of the anketa status.
		/// </summary>
		public const UInt64  GET_CONTACTS_OK = 0;
		public const UInt64  GET_CONTACTS_ERROR = 1;
		public const UInt64  GET_CONTACTS_INTERR = 2;
		// contact_intflags;
		public const UInt64  CONTACT_INTFLAG_NOT_AUTHORIZED = 0x0001;

		public const UInt64 MRIM_CS_LOGIN2 = 0x1038;
		public const UInt64  MAX_CLIENT_DESCRIPTION = 256;
		public const UInt64 MRIM_CS_SEND_SMS = 0x1039;
		public const UInt64 MRIM_CS_SENT_SMS = 0x1040;
		public const UInt64 MRIM_CS_UNREAD_MAIL = 0x1048;
		/////////////////////////////////////////////////////////////
		//  Useragent features
		/////////////////////////////////////////////////////////////
		// feature flags
		public const UInt64  FEATURE_FLAG_RTF_MESSAGE = 0x00000001;
		public const UInt64  FEATURE_FLAG_BASE_SMILES = 0x00000002;
		public const UInt64  FEATURE_FLAG_ADVANCED_SMILES = 0x00000004;
		public const UInt64  FEATURE_FLAG_CONTACTS_EXCH = 0x00000008;
		public const UInt64  FEATURE_FLAG_WAKEUP = 0x00000010;
		public const UInt64  FEATURE_FLAG_MULTS = 0x00000020;
		public const UInt64  FEATURE_FLAG_FILE_TRANSFER = 0x00000040;
		public const UInt64  FEATURE_FLAG_VOICE = 0x00000080;
		public const UInt64  FEATURE_FLAG_VIDEO = 0x00000100;
		public const UInt64  FEATURE_FLAG_GAMES = 0x00000200;
		/// <summary>
		/// LAST equals the highest defined flag (GAMES). MASK 0x3FF covers all ten bits from 0x001
		/// to 0x200.
		/// </summary>
		public const UInt64  FEATURE_FLAG_LAST = 0x00000200;
		public const UInt64  FEATURE_UA_FLAG_MASK = 0x000003ff;
	}
}
