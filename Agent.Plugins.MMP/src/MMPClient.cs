/*
 * Runs one client session of a messaging protocol over a TCP socket: it finds the real server
 * address, connects, logs in, keeps the link alive, and turns incoming packets into contacts,
 * statuses and messages for the host's notify queue. Connect starts a chain of callbacks on worker
 * threads: server lookup, then socket connect, then a receiver, a sender and a keep-alive timer,
 * each on its own thread, with a hello packet sent last. Received packets come back through
 * srvrecv_OnReceivePacket, which picks a handler by code. A hello answer triggers the login, and a
 * login answer sets the authenticated flag that gates pings and status changes. The _connecting
 * and _connected flags are shared by Connect, the network error handler and SrvDisconnect, and
 * they keep a second connect attempt from starting while one is running.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Agent.Plugins.MMP
{
    /// <summary>
    /// The socket-facing objects (srvrecv, srvsend, srvtimer) exist only after the first successful
    /// connect, so the send methods and handlers below assume a connection has been made at least
    /// once.
    /// </summary>
    public class MMPClient
    {
        /// <summary>
        /// Host plugin that owns this client; its protocol ID tags status notices and scopes
        /// contact lookups, and it is handed to Contacts.Add as the owner of new contacts.
        /// </summary>
        public dalreNor.Core.dalreNorProtocolPlugin owner;

        /// <summary>
        /// Message flag bits tested with a bitwise AND on the flags word of incoming messages.
        /// </summary>
        const ulong MESSAGE_FLAG_NORECV = 0x00000004;
        const ulong MESSAGE_FLAG_NOTIFY = 0x00000400;
        const ulong MESSAGE_FLAG_AUTHORIZE = 0x00000008;

        /// <summary>
        /// Codes that srvrecv_OnReceivePacket matches against packet.msg to pick a handler.
        /// </summary>
        const ulong MRIM_CS_HELLO_ACK_CODE = 0x00001002;
        const ulong MRIM_CS_LOGIN_ACK_CODE = 0x00001004;
        const ulong MRIM_CS_LOGIN_REJ_CODE = 0x00001005;
        /// <summary>
        /// From client to server. Client ping to server.
        /// </summary>
        const ulong MRIM_CS_PING = 0x00001006;
        /// <summary>
        /// Outgoing codes, each passed to MMPClientPacketBuilder together with a fresh sequence
        /// number.
        /// </summary>
        const ulong MRIM_CS_MESSAGE = 0x00001008;
        const ulong MRIM_CS_MESSAGE_ACK_CODE = 0x00001009;
        const ulong MRIM_CS_USER_STATUS_CODE = 0x0000100F;
        const ulong MRIM_CS_MESSAGE_RECV = 0x00001011;
        const ulong MRIM_CS_CONNECTION_PARAMS = 0x00001014;
        const ulong MRIM_CS_USER_INFO_CODE = 0x00001015;
        const ulong MRIM_CS_ADD_CONTACT = 0x00001019;
        const ulong MRIM_CS_OFFLINE_MESSAGE_ACK_CODE = 0x0000101D;
        const ulong MRIM_CS_AUTHORIZE_CODE = 0x00001020;
        const ulong MRIM_CS_CHANGE_STATUS = 0x00001022;
        const ulong MRIM_CS_MAILBOX_STATUS_CODE = 0x00001033;
        const ulong MRIM_CS_CONTACT_LIST2_CODE = 0x00001037;
        /// <summary>
        /// Client-server login
        /// </summary>
        const ulong MRIM_CS_LOGIN = 0x00001038;
        const ulong MRIM_CS_SMS = 0x00001039;
        const ulong MRIM_CS_SENT_SMS_CODE = 0x00001040;
        const ulong MRIM_CS_UNREAD_MAIL_CODE = 0x00001048;

        /// <summary>
        /// Status words sent by the login and by SendStatus.
        /// </summary>
        const ulong StatusOnline = 0x00000001;
        const ulong StatusAway = 0x00000002;
        const ulong StatusInvisible = 0x80000000;

        /// <summary>
        /// Seconds taken off the keep-alive interval the server announces, so pings go out ahead of
        /// the server's timeout; for example 30 from the server with an offset of 5 gives a 25 000
        /// ms timer.
        /// </summary>
        public int ka_offset;
        /// <summary>
        /// Backing counter for the sequence property; it is never reset, so numbers keep rising
        /// across reconnects.
        /// </summary>
        private ulong _sequence;

        /// <summary>
        /// Localized text pieces, read once when the object is built, that the mail notice handlers
        /// join into sentences.
        /// </summary>
        private string messages_preamble_beforenick = 
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_preamble_beforenick");
        private string messages_preamble_afternick =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_preamble_afternick");
        private string messages_total =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_total");
        private string messages_nounread =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_nounread");
        private string messages_nomes =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_nomes");
        private string messages_preamble_wonick =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_preamble_wonick");
        private string messages_unread5 =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_unread5");
        private string messages_unread1 =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_unread1");
        private string messages_unread21 =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_unread21");
        private string messages_unread2 =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_unread2");
        private string messages_new =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_new");
        private string messages_from =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_from");
        private string messages_subj =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_subj");
        private string messages_date =
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]messages_date");

        /// <summary>
        /// Login name and password; Connect does nothing while either is empty.
        /// </summary>
        public string _username = "";
        public string _userpass = "";
        string client_vers = "2.0";

        string mrim_ident = 
            dalreNor.Core.Global.Config.GetLangValue("[plug.mmp]mrim_ident");

        public MMPClient()
        {
        }

        /// <summary>
        /// Address and port given to the server lookup, which returns the real address used for the
        /// socket.
        /// </summary>
        public string ConnectServer = "mrim.mail.ru";
        public int ConnectPort = 2042;

        /// <summary>
        /// When true, a disconnect caused by a network error starts a new Connect.
        /// </summary>
        public bool AutoReconnect = true;

        /// <summary>
        /// Starts a connection without blocking: the server lookup runs on a new thread and the
        /// rest of the chain continues from its callbacks.
        /// </summary>
        public void Connect()
        {
            if ( _username == String.Empty )
                return;
            if ( _userpass == String.Empty )
                return;
            // A reconnect already under way (the client's own, or the Dialer's) is not started twice.
            if (_connecting || _connected)
                return;
            // Set before the lookup thread starts, so a second call made while the lookup is
            // running returns early; the connect callback or the error handler clears it again.
            _connecting = true;

            SendProtocolStatus("@ Получение адреса сервера...");

            // On success the lookup raises OnGetRealServer with the address string; on failure it
            // raises OnNetworkError with itself as sender, which the error handler treats as a
            // failed attempt.
            MMPClientRealServerGet RS = new MMPClientRealServerGet();
            RS.OnGetRealServer += new MMPEvent(MMPClientRealServerGet_OnGetRealServer);
            RS.OnNetworkError += new MMPEvent(ServerData_OnNetworkError);
            RS.ConnectPort = ConnectPort;
            RS.ConnectServer = ConnectServer;

            Thread ST = new Thread(new ThreadStart(RS.GetServer));
            ST.Start();
        }
        /// <summary>
        /// Posts a progress text for this protocol to the host, always with state Error and the
        /// text in message; the leading "@" in most texts comes from the callers.
        /// </summary>
        private void SendProtocolStatus(string msg)
        {
            dalreNor.Core.dalreNorProtocolStatusMessage status_msg = new dalreNor.Core.dalreNorProtocolStatusMessage();
            status_msg.status = dalreNor.Core.dalreNorProtocolState.Error;
            status_msg.message = msg;
            status_msg.protocol = this.owner.GetProtocolID();
            dalreNor.Core.Global.NotifyQueue.onProtocolNotify(status_msg);
        }

        /// <summary>
        /// Each read returns a new value and advances the counter, so reading it twice for one
        /// packet uses up two numbers; SendProtocolOnlineStatus reads it too.
        /// </summary>
        ulong sequence
        {
            get
            {
                _sequence++;
                return _sequence;
            }
        }

        bool _connected = false;
        bool _connecting = false;
        public bool Connected
        {
            get
            {
                return _connected;
            }
        }

        bool _authentificated = false;
        public bool Authentificated
        {
            get
            {
                return _authentificated;
            }
        }

        /// <summary>
        /// Second step of the connect chain: receives the resolved address as args and opens the
        /// socket on another worker thread.
        /// </summary>
        void MMPClientRealServerGet_OnGetRealServer(object Sender, object args)
        {
            SendProtocolStatus("@Коннект на основной...");

            MMPClientServerConnector MSC = new MMPClientServerConnector();
            MSC.RealAddr = (string)args;
            MSC.OnServerConnect += new MMPEvent(MMPClientServerConnector_OnServerConnect);
            MSC.OnNetworkError += new MMPEvent(ServerData_OnNetworkError);
            Thread ST = new Thread(new ThreadStart(MSC.ConnectToServer));
            ST.Start();
        }

        /// <summary>
        /// Created anew on every successful connect; older instances are replaced, not reused.
        /// </summary>
        MMPClientServerReceiver srvrecv;
        MMPClientServerSender srvsend;
        MMPClientTimer srvtimer;
        Thread SenderThread, ReceiverThread, TimerThread;

        /// <summary>
        /// Final step of the connect chain: args is the connected socket, which receiver and sender
        /// share.
        /// </summary>
        void MMPClientServerConnector_OnServerConnect(object Sender, object args)
        {
            Socket sock = (Socket)(args);

            srvrecv = new MMPClientServerReceiver();
            srvrecv.ServerSocket = sock;
            srvrecv.OnReceivePacket += new MMPEventPacket(srvrecv_OnReceivePacket);
            srvrecv.OnNetworkError += new MMPEvent(ServerData_OnNetworkError);
            // The receiver is started before anything is sent, so the server's answer to the hello
            // cannot arrive before a handler is attached.
            ReceiverThread = new Thread(new ThreadStart(srvrecv.StartReceiving));
            ReceiverThread.Start();

            srvsend = new MMPClientServerSender();
            srvsend.ServerSocket = sock;
            srvsend.OnNetworkError += new MMPEvent(ServerData_OnNetworkError);
            SenderThread = new Thread(new ThreadStart(srvsend.SendQueue));
            // The sender is given its own thread object before the thread starts.
            srvsend.SenderThread = SenderThread;
            SenderThread.Start();

            // The timer starts at once, but SendServerAliveTick sends nothing until login
            // succeeds, and its real interval is set only when the hello answer arrives.
            srvtimer = new MMPClientTimer();
            srvtimer.OnTick += new MMPEvent(SendServerAliveTick);
            TimerThread = new Thread(new ThreadStart(srvtimer.Start));
            TimerThread.Start();

            // The hello is a bare packet with only a sequence number; its answer starts the login
            // in MRIM_CS_HELLO_ACK.
            MMPPacket hello = new MMPPacket();
            hello.seq = sequence;
            srvsend.SendPacket(hello);

            // _connected goes true only after all three threads run, so the error handler
            // disconnects only sessions that were fully set up.
            _connected = true;
            _connecting = false;

            SendProtocolStatus("@ Запрос авторизации...");
        }

        /// <summary>
        /// When true, the mailbox, unread mail and user info handlers return before producing any
        /// notice.
        /// </summary>
        public bool DisableMailNotify = false;
        /// <summary>
        /// Timer callback: sends a ping only while logged in, so ticks between the hello and the
        /// login answer are skipped.
        /// </summary>
        void SendServerAliveTick(object Sender, object args)
        {
            if (_authentificated)
            {
                MMPPacket p = new MMPPacket(MRIM_CS_PING);
                srvsend.SendPacket(p);
            }
        }
        
        /// <summary>
        /// Runs on the receiver thread; codes not listed here are ignored without any notice.
        /// </summary>
        void srvrecv_OnReceivePacket(object Sender, MMPPacket packet)
        {
            switch (packet.msg)
            {
                case MRIM_CS_HELLO_ACK_CODE:
                // A connection params packet carries the same keep-alive value as the hello answer
                // and shares its handler, so it resets the ping interval; since the flag is
                // already set by then, no second login is sent.
                case MRIM_CS_CONNECTION_PARAMS:
                    MRIM_CS_HELLO_ACK(packet);
                    break;
                case MRIM_CS_LOGIN_ACK_CODE:
                    MRIM_CS_LOGIN_ACK(packet);
                    break;
                case MRIM_CS_LOGIN_REJ_CODE:
                    MRIM_CS_LOGIN_REJ(packet);
                    break;
                case MRIM_CS_MESSAGE_ACK_CODE:
                    MRIM_CS_MESSAGE_ACK(packet);
                    break;
                case MRIM_CS_CONTACT_LIST2_CODE:
                    MRIM_CS_CONTACT_LIST2(packet);
                    break;
                case MRIM_CS_USER_STATUS_CODE:
                    MRIM_CS_USER_STATUS(packet);
                    break;
                case MRIM_CS_MAILBOX_STATUS_CODE:
                    MRIM_CS_MAILBOX_STATUS(packet);
                    break;
                case MRIM_CS_SENT_SMS_CODE:
                    MRIM_CS_SENT_SMS(packet);
                    break;
                case MRIM_CS_USER_INFO_CODE:
                    MRIM_CS_USER_INFO(packet);
                    break;
                case MRIM_CS_UNREAD_MAIL_CODE:
                    MRIM_CS_UNREAD_MAIL(packet);
                    break;
                case MRIM_CS_OFFLINE_MESSAGE_ACK_CODE:
                    MRIM_CS_OFFLINE_MESSAGE_ACK(packet);
                    break;
                case MMPConstants.MRIM_CS_ANKETA_INFO:
                    MRIM_CS_ANKETA_INFO(packet);
                    break;
            }
        }

        /// <summary>
        /// Shared error handler for the lookup, the connector, the receiver and the sender; it
        /// decides from the sender and from _connected whether the error gets reported.
        /// </summary>
        void ServerData_OnNetworkError(object Sender, object args)
        {
            // After a disconnect asked for (_connected already false) the closed socket is no error;
            // failing to reach the server at all is.
            bool lost = _connected || Sender is MMPClientRealServerGet || Sender is MMPClientServerConnector;
            // Only the two connect steps end an attempt that is running; clearing the flag lets a
            // later Connect try again.
            if (Sender is MMPClientRealServerGet || Sender is MMPClientServerConnector)
                _connecting = false;
            // SrvDisconnect(false) tears down the session and, with AutoReconnect on, starts a new
            // Connect before the offline status below is posted.
            if (_connected)
                SrvDisconnect(false);
            // The local status is set to Offline in every case, even when the error is not
            // reported.
            SendProtocolOnlineStatus(dalreNor.Core.dalreNorProtocolStatus.Offline, 0);
            dalreNor.Core.dalreNorNetworkErrorMessage nem = new dalreNor.Core.dalreNorNetworkErrorMessage();
            nem.status = dalreNor.Core.dalreNorNetworkStatus.Error;
            nem.ErrorString = "network error";
            nem.protocol = "MMP";
            if (lost)
                dalreNor.Core.Global.NotifyQueue.onNetworkError(nem);
        }

        /// <summary>
        /// Reads the keep-alive seconds from the first four bytes, takes off ka_offset and sets the
        /// timer in milliseconds; then sends the login (name, password, online status) unless the
        /// session is already authenticated.
        /// </summary>
        void MRIM_CS_HELLO_ACK(MMPPacket packet)
        {
            ulong ka_timeout = srvrecv.Read_ULONG(packet.packetdata, 0);
            ka_timeout  -= (ulong)ka_offset;
            srvtimer.Interval = (int)ka_timeout * 1000;
            if (!_authentificated)
            {
            // отправляем аутентификацию
            MMPClientPacketBuilder Login = new MMPClientPacketBuilder(MRIM_CS_LOGIN, sequence);
            Login.AddLPS(_username);
            Login.AddLPS(_userpass);
            Login.AddUL(StatusOnline);
            srvsend.SendPacket(Login);
        }
        }

        /// <summary>
        /// Marks the session as logged in, which lets pings and SendStatus through, and reports the
        /// local status as Online.
        /// </summary>
        void MRIM_CS_LOGIN_ACK(MMPPacket packet)
        {
            _authentificated = true;
            SendProtocolOnlineStatus(dalreNor.Core.dalreNorProtocolStatus.Online, 0);
            SendProtocolStatus("@ Авторизация подтверждена");
        }

        /// <summary>
        /// Shows the server's rejection text in a modal box on the receiver thread, then
        /// disconnects as a normal disconnect, so AutoReconnect does not retry with the same
        /// credentials.
        /// </summary>
        void MRIM_CS_LOGIN_REJ(MMPPacket packet)
        {
            string text = srvrecv.Read_LPS(packet.packetdata, 0);
            MessageBox.Show(text);
            SrvDisconnect(true);
        }

        /// <summary>
        /// Reads message ID and flags, then sender, text and an optional third string; confirms
        /// receipt if asked, then delivers the text, reroutes it, or treats it as typing notice.
        /// </summary>
        void MRIM_CS_MESSAGE_ACK(MMPPacket packet)
        {
            int offset = 0;
            ulong msg_id = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            ulong msg_flags = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            // Receipt is confirmed unless the NORECV bit is set; for example flags 0x4 need no
            // answer, while flags 0x8 (authorization request) are confirmed.
            bool need_confirm = ((msg_flags & MESSAGE_FLAG_NORECV) == 0);
            bool notify_message = ((msg_flags & MESSAGE_FLAG_NOTIFY) != 0);
            bool is_auth = ((msg_flags & MESSAGE_FLAG_AUTHORIZE) != 0);

            // The sender is lowercased so that contact lookups match entries stored in lowercase.
            string from_email = srvrecv.Read_LPS(packet.packetdata, ref offset).ToLower();
            string msg = srvrecv.Read_LPS(packet.packetdata, ref offset);
            string msg_rtf = string.Empty;
            // Reading the third string is allowed to fail, so a packet that ends after the text is
            // still delivered.
            try
            {
                msg_rtf = srvrecv.Read_LPS(packet.packetdata, ref offset);
            }
            catch { }

            if (need_confirm)
            {
                // The receipt names the sender and echoes the message ID the server gave.
                MMPClientPacketBuilder mmpm = new MMPClientPacketBuilder(MRIM_CS_MESSAGE_RECV, sequence);
                mmpm.AddLPS(from_email);
                mmpm.AddUL(msg_id);
                srvsend.SendPacket(mmpm);
            }
            if (!notify_message)
            {
                // A sender with an "@" after the first character is a normal contact; one that is
                // unknown is added through Contacts.Add with the address as both ID and name.
                if (from_email.IndexOf("@") > 0) 
                {
                    dalreNor.Core.ContactItem ci =
                        dalreNor.Core.Global.Contacts.Find(from_email, owner.GetProtocolID());
                    if (ci == null)
                        ci = dalreNor.Core.Global.Contacts.Add(from_email, from_email, owner, true);
                    dalreNor.Core.dalreNorMessage mess = new dalreNor.Core.dalreNorMessage();
                    mess.frommsg = ci;
                    // Null characters are stripped from the text before delivery.
                    mess.msgtext = msg.Replace("\0", "");
                    mess.msgtime = DateTime.Now.ToShortTimeString();
                    if (is_auth)
                        mess.type = dalreNor.Core.dalreNorMessageType.AUTHORIZATION;
                    mess.direction = dalreNor.Core.dalreNorMessageDirection.Incoming;
                    dalreNor.Core.Global.NotifyQueue.onIncomingMessage(mess);
                } 
                else 
                {
                    // Senders without a usable "@" are shown under the fixed contact "telderia",
                    // created on first use, with the sender's name put in front of the text.
                    string caption = "telderia";
                    dalreNor.Core.ContactItem ci =
                        dalreNor.Core.Global.Contacts.Find(caption, owner.GetProtocolID());
                    if (ci == null)
                        ci = dalreNor.Core.Global.Contacts.Add(caption,
                            caption, owner, true);
                    dalreNor.Core.dalreNorMessage mess = new dalreNor.Core.dalreNorMessage();
                    mess.frommsg = ci;
                    mess.msgtext = from_email + ". " + msg;
                    mess.msgtime = DateTime.Now.ToShortTimeString();
                    mess.direction = dalreNor.Core.dalreNorMessageDirection.Incoming;
                    dalreNor.Core.Global.NotifyQueue.onIncomingMessage(mess);
                }
            }
            else
            {
                // A notify-flagged message carries no text to show: it sets TypingNotify on a
                // known contact and posts a status change, and an unknown sender is ignored.
                dalreNor.Core.ContactItem ci =
                    dalreNor.Core.Global.Contacts.Find(from_email, owner.GetProtocolID());
                if (ci == null)
                    return;
                ci.nsave["TypingNotify"] =
                    "ON";
                dalreNor.Core.Global.NotifyQueue.onContactChangeStatus(ci);
            }
        }

        /// <summary>
        /// Sends consent to the given address; the server expects nothing else in this packet.
        /// </summary>
        void MRIM_CS_AUTHORIZE(string email)
        {
            MMPClientPacketBuilder cpb = new MMPClientPacketBuilder(MRIM_CS_AUTHORIZE_CODE, sequence);
            cpb.AddLPS(email);
            srvsend.SendPacket(cpb);
        }

        /// <summary>
        /// Parses the full contact list: a header with status, group count and two field masks,
        /// then group records, then contact records up to the end of the data.
        /// </summary>
        void MRIM_CS_CONTACT_LIST2(MMPPacket packet)
        {
            SendProtocolStatus("@ Получаем контакт-лист");
            bool addedcontacts = true;
            int offset = 0;
            ulong groups_status = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            ulong group_count = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            string groupsmask = srvrecv.Read_LPS(packet.packetdata, ref offset);
            string contactmask = srvrecv.Read_LPS(packet.packetdata, ref offset);
            ArrayList fields = new ArrayList();
            ArrayList fields2 = new ArrayList();
            System.Collections.Hashtable groups = new System.Collections.Hashtable();

            // The first group field is read as 'W' whatever letter the server sent, which consumes
            // four bytes and keeps only the two read at offset + 2 as the group number.
            if (groupsmask.Length > 0)
                groupsmask = "W" + groupsmask.Substring(1);
            
            // The loop stops at the stated count or at the end of the data, so a count larger than
            // the data cannot read past it.
            for (int i = 0; i < (int)group_count && offset < packet.packetdata.Length; i++)
            {
                ReadMask(groupsmask, fields, packet, ref offset);
                // A group record needs a number first and a name second; anything else means the
                // mask does not match and group parsing stops.
                if (fields.Count < 2 || !(fields[0] is ulong) || !(fields[1] is string))
                    break;
                MMPClientContactGroup grp = new MMPClientContactGroup();
                grp.name = (string)fields[1];
                grp.id =(ulong)fields[0];
                // Numbers above 2 are lowered by 2, and any number already taken is raised until
                // it is free; for example server numbers 0, 1, 2, 3 end up as 0, 1, 2, 3, because
                // 3 becomes 1, which is taken, then 2, which is taken, then 3.
                if (grp.id > 2)
                    grp.id -= 2;

                while (groups[grp.id] != null)
                    grp.id++;
                groups.Add(grp.id, grp);

                fields.Clear();
            }
            // Contact records fill the rest of the packet; no count is given for them.
            while (offset < packet.packetdata.Length)
            {
                int start = offset;
                ReadMask(contactmask, fields2, packet, ref offset);
                // Stops if a record used no bytes, which a mask with no reading letters would
                // cause and which would otherwise loop forever, or if the fields have the wrong
                // types at positions 1, 2, 3 or 5.
                if (offset <= start || fields2.Count < 6 ||
                    !(fields2[1] is ulong) || !(fields2[2] is string) ||
                    !(fields2[3] is string) || !(fields2[5] is ulong))
                    break;
                // Fields used: 0 server ID, 1 group number, 2 address, 3 display name, 5 status.
                // The lookup uses the lowercased address, but a new contact is added with the
                // address as received.
                dalreNor.Core.ContactItem ci = dalreNor.Core.Global.Contacts.Find(((string)fields2[2]).ToLower(),owner.GetProtocolID());
                if (ci == null)
                {
                    ci = dalreNor.Core.Global.Contacts.Add((string)fields2[2], (string)fields2[3], owner, false);
                    // The server ID is stored only for contacts added here; RemoveContactFromList
                    // needs it to name the contact to the server.
                    ci.options["ServerID"] = fields2[0].ToString();
                    addedcontacts = true;
                }

                // The group is looked up by the raw number from the contact record, not by the
                // adjusted ID stored in the table, so contacts pointing at a renumbered group may
                // find another group or none.
                MMPClientContactGroup grp = (MMPClientContactGroup)groups[fields2[1]];
                if (grp != null)
                {
                    ci.options["GroupName"] = grp.name;
                    ci.options["ServerGrpID"] = grp.id.ToString();
                }

                // Name and status are refreshed on every contact, new or known; any status code
                // not listed counts as Offline.
                ci.DisplayName = (string)fields2[3];
                ulong st = (ulong)fields2[5];
                switch (st)
                {
                    case MMPConstants.STATUS_OFFLINE: ci.status = dalreNor.Core.dalreNorProtocolStatus.Offline; break;
                    case MMPConstants.STATUS_ONLINE: ci.status = dalreNor.Core.dalreNorProtocolStatus.Online; break;
                    case MMPConstants.STATUS_AWAY: ci.status = dalreNor.Core.dalreNorProtocolStatus.Away; break;
                    case MMPConstants.STATUS_FLAG_INVISIBLE: ci.status = dalreNor.Core.dalreNorProtocolStatus.Invisible; break;
                    default: ci.status = dalreNor.Core.dalreNorProtocolStatus.Offline; break;
                }
                fields2.Clear();
            }

            fields = null;
            fields2 = null;
            // The host is told that the contact list changed, then the progress text is replaced.
            if (addedcontacts)
            {
                dalreNor.Core.dalreNorProtocolStatusMessage msg = new dalreNor.Core.dalreNorProtocolStatusMessage();
                msg.protocol = "MMP";
                msg.status = dalreNor.Core.dalreNorProtocolState.ContactListUpdatedEvent;
                dalreNor.Core.Global.NotifyQueue.onProtocolNotify(msg);
            }
            SendProtocolStatus("Контакты");
        }

        /// <summary>
        /// Reads one record from the packet as the mask letters say, appending each value to data:
        /// 'u' and 'U' read four bytes with Read_ULONG and Read_ULONG_Revert, 'W' reads four bytes
        /// and keeps two, 's' reads a length-prefixed string; 'V', 't' and every other letter read
        /// nothing.
        /// </summary>
        void ReadMask(string mask, ArrayList data, MMPPacket packet, ref int offset)
        {
            int length = packet.packetdata.Length;
            for (int i = 0; i < mask.Length; i++)
            {
                switch (mask[i])
                {
                    case 'V': // DWORD
                    case 't':
                        continue;
                    case 'u':
                        {
                            // When too few bytes are left, offset is set to the end and the record
                            // stops early; the callers' loops end because offset is no longer
                            // below the length.
                            if (offset < 0 || offset + 4 > length)
                            {
                                offset = length;
                                return;
                            }
                            ulong dw = srvrecv.Read_ULONG(packet.packetdata, ref offset);
                            data.Add(dw);
                            break;
                        }
                    case 'U':
                        {
                            if (offset < 0 || offset + 4 > length)
                            {
                                offset = length;
                                return;
                            }
                            ulong dw = srvrecv.Read_ULONG_Revert(packet.packetdata, ref offset);
                            data.Add(dw);
                            break;
                        }
                    case 'W':
                        {
                            if (offset < 0 || offset + 4 > length)
                            {
                                offset = length;
                                return;
                            }
                            // The first two bytes of the four are skipped; the value comes from
                            // the last two, and offset moves past all four.
                            offset += 2;
                            ulong dw = srvrecv.Read_USHORT_Revert(packet.packetdata, offset);
                            offset += 2;
                            data.Add(dw);
                            break;
                        }
                    case 's':
                        {
                            // A string needs four bytes for its length, and the length must fit in
                            // what remains; for example with 10 bytes left a stated length of 7
                            // passes (7 <= 6 is false, so it fails), and a length of 6 or less
                            // passes.
                            if (offset < 0 || offset + 4 > length ||
                                srvrecv.Read_ULONG(packet.packetdata, offset) > (ulong)(length - offset - 4))
                            {
                                offset = length;
                                return;
                            }
                            string s = srvrecv.Read_LPS(packet.packetdata, ref offset);
                            data.Add(s);
                            break;
                        }
                    default:
                        {
                            continue;
                        }
                }
            }
        }

        /// <summary>
        /// Status change for one contact: reads the status word and the lowercased address, adds
        /// the contact if unknown, and posts the change.
        /// </summary>
        void MRIM_CS_USER_STATUS(MMPPacket packet)
        {
            int offset = 0;
            ulong status = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            string from_name = srvrecv.Read_LPS(packet.packetdata, ref offset).ToLower();

            dalreNor.Core.ContactItem ci = 
                dalreNor.Core.Global.Contacts.Find(from_name, owner);
            if ( ci == null )
                ci = 
                    dalreNor.Core.Global.Contacts.Add(from_name,from_name, owner, true);

            switch (status)
            {
                case MMPConstants.STATUS_OFFLINE:
                    ci.status = dalreNor.Core.dalreNorProtocolStatus.Offline;
                    break;
                case MMPConstants.STATUS_ONLINE:
                    ci.status = dalreNor.Core.dalreNorProtocolStatus.Online;
                    break;
                case MMPConstants.STATUS_FLAG_INVISIBLE:
                    ci.status = dalreNor.Core.dalreNorProtocolStatus.Invisible;
                    break;
                case MMPConstants.STATUS_AWAY:
                    ci.status = dalreNor.Core.dalreNorProtocolStatus.Away;
                    break;
                // Here an unknown status code counts as Online, unlike the contact list, where it
                // counts as Offline.
                default:
                    ci.status = dalreNor.Core.dalreNorProtocolStatus.Online;
                    break;
            }
            dalreNor.Core.Global.NotifyQueue.onContactChangeStatus(ci);
            SendProtocolStatus("Контакты");
        }

        /// <summary>
        /// Offline messages arrive as a mail-style text: header lines give sender, flags, date and
        /// a boundary, and the body after the first empty line is base64 text in code page 1251.
        /// </summary>
        void MRIM_CS_OFFLINE_MESSAGE_ACK(MMPPacket packet)
        {
            SendProtocolStatus("@ Оффлайн-сообщение...");
            int offset = 0;

            ulong msg_id = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            ulong msg_flags = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            string offmsg = srvrecv.Read_LPS(packet.packetdata, ref offset);

            string[] lines = offmsg.Split('\n');
            string from = string.Empty;
            string msg_flags_hex = string.Empty, b64_boundary = string.Empty;
            string msg_date = string.Empty;
            bool active = false;

            string decoded;
            offmsg = string.Empty;

            // Headers are matched only at the start of a line; lines before a Boundary header are
            // otherwise ignored.
            foreach (string line in lines)
            {
                if (line.IndexOf("From: ") == 0)
                {
                    from = line.Substring(6).ToLower();
                    continue;
                }
                if (line.IndexOf("X-MRIM-Flags: ") == 0)
                {
                    msg_flags_hex = line.Substring(14);
                    continue;
                }
                if (line.IndexOf("Date: ") == 0) {
                    msg_date = line.Substring(6);
                    continue;
                }
                if (line.IndexOf("Boundary: ") == 0)
                {
                    b64_boundary = line.Substring(10);
                    continue;
                }
                if (b64_boundary == string.Empty)
                    continue;
                // The first line containing the boundary ends the body and clears the boundary, so
                // later parts are skipped.
                if (line.IndexOf(b64_boundary) != -1)
                {
                    active = false;
                    b64_boundary = string.Empty;
                    continue;
                }
                // Collection starts on the line after the first empty line following the boundary;
                // lines are joined without separators, which suits base64.
                if (active)
                    offmsg += line;
                
                if (line == string.Empty)
                {
                    active = true;
                    continue;
                }
            }
            // The flags header is hex text; a last hex digit from 8 to F means bit 0x8, the
            // authorization flag, is set, for example "00000008" marks an authorization request.
            bool is_auth = "89ABCDEF".IndexOf(msg_flags_hex.Substring(7)) != -1;

            decoded = "";
            byte[] bytes = null;
            // If the body is not valid base64 the raw joined text is shown instead.
            try
            {
                bytes = Convert.FromBase64String(offmsg);
                decoded = Encoding.GetEncoding(1251).GetString(bytes, 0, bytes.Length);
            }
            catch { 
                decoded = offmsg;
            }

                // Only the part after the last null character is shown, so leading parts separated
                // by nulls are dropped.
                string[] attach_splitter = decoded.Split('\0');
                dalreNor.Core.ContactItem ci =
                    dalreNor.Core.Global.Contacts.Find(from, owner);
                if (ci == null)
                    ci = 
                        dalreNor.Core.Global.Contacts.Add(from,from, owner, true);
                dalreNor.Core.dalreNorMessage mess = new dalreNor.Core.dalreNorMessage();
                mess.frommsg = ci;
                mess.msgtext = attach_splitter[attach_splitter.Length - 1];
                // The header date text is used as the message time instead of the time of arrival.
                mess.msgtime = msg_date;
                if (is_auth)
                    mess.type = dalreNor.Core.dalreNorMessageType.AUTHORIZATION;
                mess.direction = dalreNor.Core.dalreNorMessageDirection.Incoming;
                dalreNor.Core.Global.NotifyQueue.onIncomingMessage(mess);
                SendProtocolStatus("@");
            }

        /// <summary>
        /// Answer to a sent SMS: shows a fixed confirmation box and reads nothing from the packet.
        /// </summary>
        void MRIM_CS_SENT_SMS(MMPPacket packet)
        {
            String caption = "mail.ru";
            String message_text = "Сервер получил Ваше SMS-сообщение.";
            MessageBox.Show(message_text, caption,
                 MessageBoxButtons.OK, MessageBoxIcon.Asterisk,
                 MessageBoxDefaultButton.Button1);
        }

        /// <summary>
        /// Account info: expects the first two keys to be the total and the unread count, skips the
        /// fifth string, takes the sixth as the nick, and builds a greeting with the counts.
        /// </summary>
        void MRIM_CS_USER_INFO(MMPPacket packet)
        {
            if (DisableMailNotify)
                return;
            
            int offset = 0;

            string key = srvrecv.Read_LPS(packet.packetdata, ref offset);
            string val = srvrecv.Read_LPS(packet.packetdata, ref offset);
            string key1 = srvrecv.Read_LPS(packet.packetdata, ref offset);
            string val1 = srvrecv.Read_LPS(packet.packetdata, ref offset);
            srvrecv.Read_LPS(packet.packetdata, ref offset);
            string nick = srvrecv.Read_LPS(packet.packetdata, ref offset);

            if (key != "MESSAGES.TOTAL" || key1 != "MESSAGES.UNREAD")
                return;

            string caption = "telderia";
            dalreNor.Core.ContactItem ci =
                    dalreNor.Core.Global.Contacts.Find(caption, owner);
            if (ci == null)
                ci = dalreNor.Core.Global.Contacts.Add(caption, caption, owner, true);

            string mes = string.Empty;
            int total, unread;
            // Start message---------------
            if (nick.Length > 0)
                mes = messages_preamble_beforenick + " " +
                    nick + ", " + messages_preamble_afternick + " ";
            else
                mes = messages_preamble_beforenick + " " +
                    messages_preamble_wonick + ", " + messages_preamble_afternick + " ";

            // Both counts are parsed as integers from the text values.
            total = Convert.ToInt32(val);
            unread = Convert.ToInt32(val1);
            if (total > 0)
            {
                if (unread != 0)
                {

                    // Chooses the word form by the number's last digits: for example 12 and 25
                    // take messages_unread5, 1 takes messages_unread1, 21 takes messages_unread21,
                    // and 3 takes messages_unread2.
                    if (unread % 10 < 1 || unread % 10 > 4 || unread % 100 > 10 & unread % 100 < 15)
                        mes = mes + val1 + " " + messages_unread5 + ". ";
                    else
                        if (unread == 1)
                            mes = mes + val1 + " " + messages_unread1 + ". ";
                        else
                            if (unread % 10 == 1)
                                mes = mes + val1 + " " + messages_unread21 + ". ";
                            else
                                if (unread % 10 > 1 && unread % 10 < 5)
                                    mes = mes + val1 + " " + messages_unread2 + ". ";
                }
                else
                    mes = mes + messages_nounread + ". ";

                mes = mes + messages_total + ": " + val + ".";
            }
            else
                mes = mes + messages_nomes + ".";
            // End message---------------

            dalreNor.Core.dalreNorMessage mess = new dalreNor.Core.dalreNorMessage();
            mess.frommsg = ci;
            mess.msgtext = mes;
            mess.msgtime = DateTime.Now.ToShortTimeString();
            mess.direction = dalreNor.Core.dalreNorMessageDirection.Incoming;
            // The notice is posted only when there is unread mail; the text built for zero unread
            // is never shown.
            if (unread > 0)
                dalreNor.Core.Global.NotifyQueue.onIncomingMessage(mess);
        }

        /// <summary>
        /// New mail notice: reads the unread count, the sender, the subject and a date that is not
        /// used, and shows them under the "telderia" contact.
        /// </summary>
        void MRIM_CS_UNREAD_MAIL(MMPPacket packet)
        {
            if (DisableMailNotify)
                return;
            int offset = 0;
            ulong messages_unread = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            string fromwhom = srvrecv.Read_LPS(packet.packetdata, ref offset);
            string subj = srvrecv.Read_LPS(packet.packetdata, ref offset);
            ulong unixdate = srvrecv.Read_ULONG(packet.packetdata, ref offset);

            string caption = "telderia";
            dalreNor.Core.ContactItem ci = 
                    dalreNor.Core.Global.Contacts.Find(caption, owner);
            if ( ci == null )
                ci = dalreNor.Core.Global.Contacts.Add(caption, caption, owner, true);

            string mes = messages_new + ":\r\n" + messages_from + ": " +
                fromwhom + "\r\n" + messages_subj + ": " + subj + "\r\n";
            // Same word-form choice as in MRIM_CS_USER_INFO, here on an unsigned count; a count of
            // 0 would take messages_unread5, but that notice is not sent.
            if (messages_unread % 10 < 1 || messages_unread % 10 > 4 || messages_unread % 100 > 10 & messages_unread % 100 < 15)
                mes = mes + messages_unread.ToString() + " " + messages_unread5 + ".";
            else
                if (messages_unread == 1)
                    mes = mes + messages_unread.ToString() + " " + messages_unread1 + ".";
                else
                    if (messages_unread % 10 == 1)
                        mes = mes + messages_unread.ToString() + " " + messages_unread21 + ".";
                    else
                        if (messages_unread % 10 > 1 && messages_unread % 10 < 5)
                            mes = mes + messages_unread.ToString() + " " + messages_unread2 + ".";

            dalreNor.Core.dalreNorMessage mess = new dalreNor.Core.dalreNorMessage();
            mess.frommsg = ci;
            mess.msgtext = mes;
            mess.msgtime = DateTime.Now.ToShortTimeString();
            mess.direction = dalreNor.Core.dalreNorMessageDirection.Incoming;
            if (messages_unread > 0)
                dalreNor.Core.Global.NotifyQueue.onIncomingMessage(mess);
        }

        /// <summary>
        /// Mailbox status: reads only the unread count from the first four bytes.
        /// </summary>
        void MRIM_CS_MAILBOX_STATUS(MMPPacket packet)
        {
            if (DisableMailNotify)
                return;

            ulong messages_unread = srvrecv.Read_ULONG(packet.packetdata, 0);

            string caption = "telderia";
            dalreNor.Core.ContactItem ci =
                    dalreNor.Core.Global.Contacts.Find(caption, owner);
            if (ci == null)
                ci = dalreNor.Core.Global.Contacts.Add(caption, caption, owner, true);

            string mes = string.Empty;

            if (messages_unread != 0)
            {
                if (messages_unread % 10 < 1 || messages_unread % 10 > 4 || messages_unread % 100 > 10 & messages_unread % 100 < 15)
                    mes = mes + messages_unread.ToString() + " " + messages_unread5 + ".";
                else
                    if (messages_unread == 1)
                        mes = mes + messages_unread.ToString() + " " + messages_unread1 + ".";
                    else
                        if (messages_unread % 10 == 1)
                            mes = mes + messages_unread.ToString() + " " + messages_unread21 + ".";
                        else
                            if (messages_unread % 10 > 1 && messages_unread % 10 < 5)
                                mes = mes + messages_unread.ToString() + " " + messages_unread2 + ".";
            }
            else
                mes = mes + messages_nounread + ".";

            dalreNor.Core.dalreNorMessage mess = new dalreNor.Core.dalreNorMessage();
            mess.frommsg = ci;
            mess.msgtext = mes;
            mess.msgtime = DateTime.Now.ToShortTimeString();
            mess.direction = dalreNor.Core.dalreNorMessageDirection.Incoming;
            // Unlike the other two mail notices, this one is posted even when the count is 0, with
            // the no-unread text.
            dalreNor.Core.Global.NotifyQueue.onIncomingMessage(mess);
        }
        
        /// <summary>
        /// A text starting with "sms:" or the same prefix in Cyrillic, in any case, goes out as an
        /// SMS whose number runs from position 4 to the first space; any other text goes out as a
        /// normal message to email.
        /// </summary>
        public void SendMessage(string email, string msg)
        {
            MMPClientPacketBuilder packet = null;
            if ( (msg.ToLower().StartsWith("sms:") | msg.ToLower().StartsWith("смс:")))
            {
                // No space, a space inside the prefix, or a space right after it (an empty number)
                // means nothing is sent.
                int delimetr = msg.IndexOf(" ");
                if (delimetr < 4)
                    return;
                if (delimetr == 4)
                    return;
                // The config value's length plus 2 is counted as part of the SMS length.
                int sim_uin_length =
                    dalreNor.Core.Global.Config.ReadConfigValue("mmp_uin", "").Length + 2;
                //Calculate message length
                int first_wide_char = 0, msg_size_truncate = 0;

                // The text after the space plus that count is cut to 160 characters; for example
                // with a count of 10 and the space at 7, the whole msg is kept to at most 7 + 1 +
                // 150 characters.
                if (msg.Length + sim_uin_length - delimetr - 1 > 160)
                    msg = msg.Substring(0, delimetr + 1 + 160 - sim_uin_length);
                //Calculate message length

                for (int i = delimetr + 1; i < msg.Length; i++)
                    if (msg[i] > 255)
                    {
                        first_wide_char = i;
                        break;
                    }
                if (first_wide_char > 0)
                {
                    // If the text before the first wide character already goes past 70 the cut is
                    // made right there; otherwise the whole text is cut to 70. Example: count 10,
                    // space at 7, wide character at 20, 100 characters of text: 10 + 12 is within
                    // 70, but 10 + 100 is not, so msg_size_truncate = 70 - 10 + 8 = 68 and 60
                    // characters are kept.
                    if (sim_uin_length + first_wide_char - delimetr - 1 > 70)
                        msg_size_truncate = first_wide_char;
                    else
                        if (sim_uin_length + msg.Length - delimetr - 1 > 70)
                            msg_size_truncate = 70 - sim_uin_length + delimetr + 1;
                }
           
                string message = string.Empty;
                if (msg_size_truncate == 0)
                    message = msg.Substring(delimetr + 1);
                else
                    message = msg.Substring(delimetr + 1,
                        msg_size_truncate - delimetr - 1);

                // A cut text is shown to the user first, and answering No sends nothing.
                if (msg_size_truncate != 0)
                {
                    String caption = "dalreNor";
                    String message_text = "Сообщение будет укорочено: \"" +
                        message + "\". Отправить?";
                    DialogResult truncate_result = MessageBox.Show(message_text, caption,
                         MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                         MessageBoxDefaultButton.Button1);
                    if (truncate_result == DialogResult.No)
                        return;
                }
                packet = new MMPClientPacketBuilder(MRIM_CS_SMS, sequence);
                // SMS layout: flags 0, number, text.
                packet.AddUL(0);
                packet.AddLPS(msg.Substring(4, delimetr - 4));
                packet.AddLPS(message);
            }
            else
            {
                // Messages to the "telderia" notice contact are dropped, since it only collects
                // server notices.
                if (email == "telderia")
                    return;
                packet = new MMPClientPacketBuilder(MRIM_CS_MESSAGE, sequence);
                // Message layout: flags 0, address, text, and a one-space third string where an
                // incoming message may carry its optional third string.
                packet.AddUL(0);
                packet.AddLPS(email);
                packet.AddLPS(msg);
                packet.AddLPS(" ");
            }
            if ( packet!=null)
                srvsend.SendPacket(packet);
        }

        /// <summary>
        /// Asks the server to add the contact as visible in group 2, with its ID as the address and
        /// its display name.
        /// </summary>
        public void AddContactToList(dalreNor.Core.ContactItem ci)
        {
            MMPClientPacketBuilder pbld = new MMPClientPacketBuilder(MRIM_CS_ADD_CONTACT, sequence);
            pbld.AddUL(MMPConstants.CONTACT_FLAG_VISIBLE);
            pbld.AddUL(2);
            pbld.AddLPS(ci.ID);
            pbld.AddLPS(ci.DisplayName);
            pbld.AddLPS("");

            srvsend.SendPacket(pbld);
        }

        /// <summary>
        /// Ends the session. normal = true is a disconnect asked for, which also ends a connect
        /// attempt under way; normal = false comes from a network error and may reconnect.
        /// </summary>
        public void SrvDisconnect(bool normal)
        {
            // Offline also ends the guard of an attempt under way, so the next Online connects.
            if (normal)
                _connecting = false;
            // When not connected, nothing is torn down and no reconnect starts, even for an error.
            if (!_connected) return;
            try
            {
                // Flags are cleared before the socket is shut down, so the receiver's error on the
                // closed socket finds _connected false and is not reported.
                _connected = false;
                _authentificated = false;
                srvsend.Enabled = false;
                srvtimer.Enabled = false;
                // Throws on a connection the server has reset.
                srvrecv.ServerSocket.Shutdown(SocketShutdown.Both);
            }
            catch
            {
            }
            // A reconnect follows only an error disconnect, and only if AutoReconnect is on.
            if (!normal && AutoReconnect)
                Connect();
        }

        /// <summary>
        /// Sends consent when auth is true; when false nothing goes to the server.
        /// </summary>
        public void SendAuthMessage(string email, bool auth, string reason)
        {
            if (auth)
                MRIM_CS_AUTHORIZE(email);
        }

        /// <summary>
        /// Does nothing before login; Away and Invisible have their own codes, and every other
        /// status is sent as Online.
        /// </summary>
        public void SendStatus(dalreNor.Core.dalreNorProtocolStatus stat)
        {
            if (!Authentificated)
                return;
            MMPClientPacketBuilder pbld = new MMPClientPacketBuilder(MRIM_CS_CHANGE_STATUS, sequence);
            switch (stat)
            {
                case dalreNor.Core.dalreNorProtocolStatus.Away:
                    pbld.AddUL(StatusAway);
                    break;
                case dalreNor.Core.dalreNorProtocolStatus.Invisible:
                    pbld.AddUL(StatusInvisible);
                    break;
                case dalreNor.Core.dalreNorProtocolStatus.Online:
                    pbld.AddUL(StatusOnline);
                    break;
                default:
                    pbld.AddUL(StatusOnline);
                    break;
            }
            srvsend.SendPacket(pbld);
        }

        /// <summary>
        /// An authorization request is an ordinary message with the authorize flag set, carrying
        /// the reason as its text.
        /// </summary>
        public void RequestAuth(string email, string reason)
        {
            MMPClientPacketBuilder msg = new MMPClientPacketBuilder(MMPConstants.MRIM_CS_MESSAGE, sequence);
            msg.AddUL(MMPConstants.MESSAGE_FLAG_AUTHORIZE);
            msg.AddLPS(email);
            msg.AddLPS(reason);
            msg.AddLPS(" ");
            srvsend.SendPacket(msg);
        }

        /// <summary>
        /// The address must split into exactly two parts at "@"; the search sends user and domain
        /// as separate parameters, and the answer arrives as MRIM_CS_ANKETA_INFO.
        /// </summary>
        public void RequestInfo(string email)
        {
            string[] user_domain = email.Split('@');
            if (user_domain.Length != 2)
                return;
            MMPClientPacketBuilder req = new MMPClientPacketBuilder(MMPConstants.MRIM_CS_WP_REQUEST, sequence);
            req.AddUL((ulong)MMPWhitePagesRequest.MRIM_CS_WP_REQUEST_PARAM_USER);
            req.AddLPS(user_domain[0]);
            req.AddUL((ulong)MMPWhitePagesRequest.MRIM_CS_WP_REQUEST_PARAM_DOMAIN);
            req.AddLPS(user_domain[1]);
            srvsend.SendPacket(req);
        }

        /// <summary>
        /// The server ID saved from the contact list names the contact; if it does not parse,
        /// TryParse leaves 0. The flags mark it removed and the group is 0.
        /// </summary>
        public void RemoveContactFromList(dalreNor.Core.ContactItem ci)
        {
            MMPClientPacketBuilder pbld = new MMPClientPacketBuilder(MMPConstants.MRIM_CS_MODIFY_CONTACT, sequence);
            ulong id = 0;
            ulong.TryParse(ci.options["ServerID"], out id);
            pbld.AddUL(id);
            pbld.AddUL(MMPConstants.CONTACT_FLAG_REMOVED);
            pbld.AddUL(0);
            pbld.AddLPS(ci.ID);
            pbld.AddLPS(ci.DisplayName);
            pbld.AddLPS("");
            srvsend.SendPacket(pbld);
        }

        /// <summary>
        /// Answer to RequestInfo: a status, a field count and two words that are skipped, then the
        /// field names, then one row with as many values in the same order.
        /// </summary>
        void MRIM_CS_ANKETA_INFO(MMPPacket packet)
        {
            int offset = 0;
            ulong status = srvrecv.Read_ULONG(packet.packetdata, ref offset);
            int fields_num = (int)srvrecv.Read_ULONG(packet.packetdata, ref offset);
            srvrecv.Read_ULONG(packet.packetdata, ref offset);
            srvrecv.Read_ULONG(packet.packetdata, ref offset);
            // Any status other than OK ends handling, with nothing read after the header.
            if (status != MMPConstants.MRIM_ANKETA_INFO_STATUS_OK)
                return;
            string[] names = new string[fields_num];
            for (int i = 0; i < fields_num; i++)
                names[i] = srvrecv.Read_LPS(packet.packetdata, ref offset);
            dalreNor.Core.dalreNorContactInfo info = new dalreNor.Core.dalreNorContactInfo();
            string user = string.Empty, domain = string.Empty;
            for (int i = 0; i < fields_num; i++)
            {
                string val = srvrecv.Read_LPS(packet.packetdata, ref offset);
                switch (names[i])
                {
                    case "Username": user = val; break;
                    case "Domain": domain = val; break;
                    case "Nickname": info.nickname = val; break;
                    case "FirstName": info.first = val; break;
                    case "LastName": info.last = val; break;
                    case "Phone": info.phone = val; break;
                }
            }
            // The address is rebuilt from the Username and Domain fields and lowercased; the
            // answer is shown only for a contact already on the list.
            info.email = (user + "@" + domain).ToLower();
            info.ci = dalreNor.Core.Global.Contacts.Find(info.email, owner.GetProtocolID());
            if (info.ci == null)
                return;
            dalreNor.Core.dalreNorMessage mess = new dalreNor.Core.dalreNorMessage();
            mess.frommsg = info.ci;
            mess.type = dalreNor.Core.dalreNorMessageType.ICQInfo;
            mess.info = info;
            // The text is the nickname when present, otherwise the contact ID; the message is kept
            // out of the history.
            mess.msgtext = info.nickname != string.Empty ? info.nickname : info.ci.ID;
            mess.msgtime = DateTime.Now.ToShortTimeString();
            mess.DenyWriteToHistory = true;
            dalreNor.Core.Global.NotifyQueue.onIncomingMessage(mess);
        }

        /// <summary>
        /// Reports a local status change to the host; code is not used, and reading sequence here
        /// uses up a sequence number.
        /// </summary>
        void SendProtocolOnlineStatus(dalreNor.Core.dalreNorProtocolStatus status, int code)
        {
            dalreNor.Core.dalreNorProtocolStatusMessage msg = new dalreNor.Core.dalreNorProtocolStatusMessage();
            msg.status = dalreNor.Core.dalreNorProtocolState.ChangeLocalStatus;
            msg.data = status;
            msg.idata[0] = (int)sequence;
            msg.protocol = "MMP";
            dalreNor.Core.Global.NotifyQueue.onProtocolNotify(msg);
        }
    }
}
