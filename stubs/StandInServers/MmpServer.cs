// Stand-in for the MMP instant-messaging servers: the address port (hands out the main server's
// address) and the main port (login, server contact lists, presence, messages, offline messages,
// authorization, contact info, SMS, mail counters). Listens on 127.0.0.1 only; keeps its state in
// memory and takes the accounts from the accounts file.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInServers
{
    public class MmpServer
    {
        const uint HELLO = 0x1001, HELLO_ACK = 0x1002, LOGIN_ACK = 0x1004, LOGIN_REJ = 0x1005, PING = 0x1006;
        const uint MESSAGE = 0x1008, MESSAGE_ACK = 0x1009, MESSAGE_RECV = 0x1011, MESSAGE_STATUS = 0x1012;
        const uint USER_STATUS = 0x100F, USER_INFO = 0x1015, ADD_CONTACT = 0x1019, ADD_CONTACT_ACK = 0x101A;
        const uint MODIFY_CONTACT = 0x101B, MODIFY_CONTACT_ACK = 0x101C, OFFLINE_MESSAGE_ACK = 0x101D;
        const uint AUTHORIZE = 0x1020, AUTHORIZE_ACK = 0x1021, CHANGE_STATUS = 0x1022;
        const uint ANKETA_INFO = 0x1028, WP_REQUEST = 0x1029, MAILBOX_STATUS = 0x1033, CONTACT_LIST2 = 0x1037;
        const uint LOGIN2 = 0x1038, SEND_SMS = 0x1039, SENT_SMS = 0x1040, UNREAD_MAIL = 0x1048;

        const uint FLAG_NORECV = 0x4, FLAG_AUTHORIZE = 0x8, FLAG_NOTIFY = 0x400, USERFLAGS_MASK = 0x36A8;
        const uint CONTACT_FLAG_REMOVED = 0x1, CONTACT_INTFLAG_NOT_AUTHORIZED = 0x1;
        const int KEEP_ALIVE_SECONDS = 30;

        private Accounts accounts;
        private int addrPort, mainPort;
        private TcpListener addrListener, mainListener;
        private Encoding cp1251 = Encoding.GetEncoding(1251);
        private object sync = new object();
        private uint msg_id = 0;

        // e-mail -> Socket of the logged-in session
        private Hashtable sessions = new Hashtable();
        // e-mail -> status of the logged-in session
        private Hashtable statuses = new Hashtable();
        // e-mail -> ArrayList of string[] { e-mail, nick, group }
        private Hashtable lists = new Hashtable();
        // e-mail -> ArrayList of offline message texts
        private Hashtable offline = new Hashtable();
        // "owner watcher": owner has authorized watcher to see its status
        private Hashtable authorized = new Hashtable();

        /// <summary>The SMS texts taken from clients, "phone text", as an SMS gateway would send them.</summary>
        public ArrayList SentSms = new ArrayList();
        /// <summary>The mail stand-in whose inbox counters are pushed to the account (none: no mail).</summary>
        public HttpServer Mail;

        public MmpServer(Accounts accounts, int addrPort, int mainPort)
        {
            this.accounts = accounts;
            this.addrPort = addrPort;
            this.mainPort = mainPort;
        }

        public void Start()
        {
            addrListener = new TcpListener(IPAddress.Loopback, addrPort);
            addrListener.Start();
            mainListener = new TcpListener(IPAddress.Loopback, mainPort);
            mainListener.Start();
            StartThread(new ThreadStart(AddressLoop));
            StartThread(new ThreadStart(MainLoop));
        }

        public void Stop()
        {
            addrListener.Stop();
            mainListener.Stop();
            lock (sync)
                foreach (Socket s in sessions.Values)
                    s.Close();
        }

        private static void StartThread(ThreadStart start)
        {
            Thread t = new Thread(start);
            t.IsBackground = true;
            t.Start();
        }

        private void AddressLoop()
        {
            try
            {
                while (true)
                {
                    Socket s = addrListener.AcceptSocket();
                    byte[] answer = Encoding.ASCII.GetBytes("127.0.0.1:" + mainPort + "\n");
                    s.Send(answer);
                    s.Shutdown(SocketShutdown.Both);
                    s.Close();
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void MainLoop()
        {
            try
            {
                while (true)
                {
                    Socket s = mainListener.AcceptSocket();
                    Thread t = new Thread(new ParameterizedThreadStart(Serve));
                    t.IsBackground = true;
                    t.Start(s);
                }
            }
            catch (Exception)
            {
                // listener stopped
            }
        }

        private void Serve(object param)
        {
            Socket s = (Socket)param;
            string email = null;
            try
            {
                byte[] header = new byte[44];
                while (ReadFull(s, header))
                {
                    uint seq = BitConverter.ToUInt32(header, 8);
                    uint msg = BitConverter.ToUInt32(header, 12);
                    byte[] body = new byte[BitConverter.ToUInt32(header, 16)];
                    if (!ReadFull(s, body))
                        break;
                    BinaryReader r = new BinaryReader(new MemoryStream(body));
                    if (msg == HELLO)
                        Send(s, HELLO_ACK, seq, Body((uint)KEEP_ALIVE_SECONDS));
                    else if (msg == LOGIN2)
                        email = Login(s, seq, r);
                    else if (email != null)
                        Handle(s, email, msg, seq, r);
                }
            }
            catch (Exception)
            {
                // connection lost or a malformed packet: the session ends
            }
            s.Close();
            if (email != null)
                Logout(s, email);
        }

        private string Login(Socket s, uint seq, BinaryReader r)
        {
            string email = ReadLPS(r).ToLower();
            string password = ReadLPS(r);
            uint status = r.ReadUInt32();
            if (accounts.GetPassword("mmp", email) == null || accounts.GetPassword("mmp", email) != password)
            {
                Send(s, LOGIN_REJ, seq, Body("Invalid login"));
                Console.WriteLine("MMP: login of " + email + " rejected");
                return null;
            }
            // A second login of the account takes over its messages; the first connection stays open.
            lock (sync)
            {
                sessions[email] = s;
                statuses[email] = status;
            }
            Send(s, LOGIN_ACK, seq, new byte[0]);
            Console.WriteLine("MMP: " + email + " logged in");
            Send(s, CONTACT_LIST2, 0, ContactList(email));
            ArrayList pending;
            lock (sync)
            {
                pending = (ArrayList)offline[email];
                offline.Remove(email);
            }
            if (pending != null)
                foreach (string text in pending)
                    Send(s, OFFLINE_MESSAGE_ACK, 0, Body(0u, 0u, text));
            string nick = email.Substring(0, email.IndexOf('@') < 0 ? email.Length : email.IndexOf('@'));
            Send(s, USER_INFO, 0, Body("MESSAGES.TOTAL", MailCount(email, false).ToString(),
                "MESSAGES.UNREAD", MailCount(email, true).ToString(), "MRIM.NICKNAME", nick));
            NotifyWatchers(email);
            return email;
        }

        private void Logout(Socket s, string email)
        {
            lock (sync)
            {
                if (sessions[email] != s)
                    return;
                sessions.Remove(email);
                statuses.Remove(email);
            }
            Console.WriteLine("MMP: " + email + " logged out");
            NotifyWatchers(email);
        }

        private void Handle(Socket s, string email, uint msg, uint seq, BinaryReader r)
        {
            switch (msg)
            {
                case MESSAGE:
                    {
                        uint flags = r.ReadUInt32();
                        string to = ReadLPS(r).ToLower();
                        string text = ReadLPS(r);
                        string rtf = ReadLPS(r);
                        Send(s, MESSAGE_STATUS, seq, Body(Deliver(email, to, flags, text, rtf)));
                        Console.WriteLine("MMP: message 0x" + flags.ToString("X") + " " + email + " -> " + to + ": " + text);
                        break;
                    }
                case CHANGE_STATUS:
                    lock (sync)
                        statuses[email] = r.ReadUInt32();
                    Console.WriteLine("MMP: " + email + " status 0x" + ((uint)statuses[email]).ToString("X"));
                    NotifyWatchers(email);
                    break;
                case ADD_CONTACT:
                    {
                        r.ReadUInt32();
                        uint group = r.ReadUInt32();
                        string contact = ReadLPS(r).ToLower();
                        string nick = ReadLPS(r);
                        if (accounts.GetPassword("mmp", contact) == null)
                        {
                            Send(s, ADD_CONTACT_ACK, seq, Body(3u, 0u)); // CONTACT_OPER_NO_SUCH_USER
                            break;
                        }
                        int id;
                        lock (sync)
                        {
                            ArrayList list = List(email);
                            id = Find(list, contact);
                            if (id < 0)
                            {
                                list.Add(new string[] { contact, nick, group.ToString() });
                                id = list.Count - 1;
                            }
                        }
                        Send(s, ADD_CONTACT_ACK, seq, Body(0u, (uint)(20 + id)));
                        Console.WriteLine("MMP: " + email + " added " + contact);
                        SendStatus(email, contact);
                        break;
                    }
                case MODIFY_CONTACT:
                    {
                        r.ReadUInt32();
                        uint flags = r.ReadUInt32();
                        uint group = r.ReadUInt32();
                        string contact = ReadLPS(r).ToLower();
                        string nick = ReadLPS(r);
                        lock (sync)
                        {
                            ArrayList list = List(email);
                            int i = Find(list, contact);
                            if (i >= 0)
                            {
                                if ((flags & CONTACT_FLAG_REMOVED) != 0)
                                    list.RemoveAt(i);
                                else
                                    list[i] = new string[] { contact, nick, group.ToString() };
                            }
                        }
                        Send(s, MODIFY_CONTACT_ACK, seq, Body(0u));
                        break;
                    }
                case AUTHORIZE:
                    {
                        string watcher = ReadLPS(r).ToLower();
                        lock (sync)
                            authorized[email + " " + watcher] = true;
                        Console.WriteLine("MMP: " + email + " authorized " + watcher);
                        Socket ws;
                        lock (sync)
                            ws = (Socket)sessions[watcher];
                        if (ws != null)
                            Send(ws, AUTHORIZE_ACK, 0, Body(email));
                        SendStatus(watcher, email);
                        break;
                    }
                case WP_REQUEST:
                    {
                        string user = string.Empty, domain = string.Empty;
                        // Only exact user and domain keys are used; any other search key is read
                        // past and ignored, unlike a real directory search.
                        while (r.BaseStream.Position < r.BaseStream.Length)
                        {
                            uint key = r.ReadUInt32();
                            string val = ReadLPS(r);
                            if (key == 0) user = val.ToLower();
                            if (key == 1) domain = val.ToLower();
                        }
                        string found = user + "@" + domain;
                        if (accounts.GetPassword("mmp", found) == null)
                        {
                            Send(s, ANKETA_INFO, seq, Body(0u, 0u, 0u, 0u)); // MRIM_ANKETA_INFO_STATUS_NOUSER
                            break;
                        }
                        // The found entry carries just user name, domain and nickname, with the
                        // user name as nickname.
                        Send(s, ANKETA_INFO, seq, Body(1u, 3u, 1u, (uint)UnixTime(DateTime.UtcNow),
                            "Username", "Domain", "Nickname", user, domain, user));
                        break;
                    }
                case SEND_SMS:
                    {
                        // Unlike a real SMS service, the text goes nowhere but SentSms, and every
                        // phone number and text gets the same answer.
                        r.ReadUInt32();
                        string phone = ReadLPS(r);
                        string text = ReadLPS(r);
                        lock (SentSms)
                            SentSms.Add(phone + " " + text);
                        Console.WriteLine("MMP: SMS from " + email + " to " + phone + ": " + text);
                        Send(s, SENT_SMS, seq, Body(1u));
                        break;
                    }
                case PING:
                case MESSAGE_RECV:
                    break;
            }
        }

        /// <summary>Hands a message on to a logged-in recipient, or keeps it for it as offline message.</summary>
        private uint Deliver(string from, string to, uint flags, string text, string rtf)
        {
            if (accounts.GetPassword("mmp", to) == null)
                return 0x8001; // MESSAGE_REJECTED_NOUSER
            Socket ts;
            uint id;
            lock (sync)
            {
                ts = (Socket)sessions[to];
                id = ++msg_id;
            }
            if (ts != null)
            {
                Send(ts, MESSAGE_ACK, 0, Body(id, flags & USERFLAGS_MASK, from, text, rtf));
                return 0;
            }
            if ((flags & FLAG_NOTIFY) != 0)
                return 0;
            string boundary = "B" + id.ToString() + "B";
            string mail = "From: " + from + "\n" +
                "Date: " + DateTime.Now.ToString("ddd, d MMM yyyy HH:mm:ss") + "\n" +
                "X-MRIM-Flags: " + (flags & USERFLAGS_MASK).ToString("X8") + "\n" +
                "Boundary: " + boundary + "\n" +
                "\n" +
                Convert.ToBase64String(cp1251.GetBytes(text)) + "\n" +
                "--" + boundary + "--\n";
            lock (sync)
            {
                if (offline[to] == null)
                    offline[to] = new ArrayList();
                ((ArrayList)offline[to]).Add(mail);
            }
            return 0;
        }

        private byte[] ContactList(string email)
        {
            ArrayList list;
            lock (sync)
                list = (ArrayList)List(email).Clone();
            int groups = 1;
            foreach (string[] c in list)
                groups = Math.Max(groups, int.Parse(c[2]) + 1);
            ArrayList fields = new ArrayList();
            fields.Add(0u); // GET_CONTACTS_OK
            fields.Add((uint)groups);
            fields.Add("us");
            fields.Add("uussuus");
            for (int i = 0; i < groups; i++)
            {
                fields.Add(0u);
                fields.Add("Group " + i);
            }
            for (int i = 0; i < list.Count; i++)
            {
                string[] c = (string[])list[i];
                bool allowed;
                lock (sync)
                    allowed = authorized[c[0] + " " + email] != null;
                fields.Add((uint)(20 + i));
                fields.Add(uint.Parse(c[2]));
                fields.Add(c[0]);
                fields.Add(c[1]);
                fields.Add(allowed ? 0u : CONTACT_INTFLAG_NOT_AUTHORIZED);
                fields.Add(StatusOf(c[0], email));
                fields.Add(string.Empty);
            }
            return Body(fields.ToArray());
        }

        /// <summary>The status of an account as one watcher may see it: offline unless it has authorized the watcher.</summary>
        private uint StatusOf(string email, string watcher)
        {
            lock (sync)
            {
                if (authorized[email + " " + watcher] == null || statuses[email] == null)
                    return 0;
                return (uint)statuses[email];
            }
        }

        /// <summary>Sends the watcher the status of the contact, if the contact is in its list.</summary>
        private void SendStatus(string watcher, string contact)
        {
            Socket ws;
            lock (sync)
            {
                ws = (Socket)sessions[watcher];
                if (ws == null || Find(List(watcher), contact) < 0)
                    return;
            }
            Send(ws, USER_STATUS, 0, Body(StatusOf(contact, watcher), contact));
        }

        private void NotifyWatchers(string email)
        {
            ArrayList watchers = new ArrayList();
            lock (sync)
                watchers.AddRange(sessions.Keys);
            foreach (string watcher in watchers)
                if (watcher != email)
                    SendStatus(watcher, email);
        }

        private int MailCount(string email, bool unread)
        {
            return Mail == null ? 0 : Mail.InboxCount(email, unread);
        }

        /// <summary>Called by the mail stand-in: a new message (pushes its notice) or other inbox change (pushes the counter).</summary>
        public void MailChanged(string email, Hashtable newMessage)
        {
            Socket s;
            lock (sync)
                s = (Socket)sessions[email.ToLower()];
            if (s == null)
                return;
            if (newMessage != null)
                Send(s, UNREAD_MAIL, 0, Body((uint)MailCount(email, true), (string)newMessage["FromEmail"],
                    (string)newMessage["Subject"], (uint)long.Parse((string)newMessage["Date"])));
            else
                Send(s, MAILBOX_STATUS, 0, Body((uint)MailCount(email, true)));
        }

        private ArrayList List(string email)
        {
            if (lists[email] == null)
                lists[email] = new ArrayList();
            return (ArrayList)lists[email];
        }

        private static int Find(ArrayList list, string email)
        {
            for (int i = 0; i < list.Count; i++)
                if (((string[])list[i])[0] == email)
                    return i;
            return -1;
        }

        private static long UnixTime(DateTime utc)
        {
            return (long)(utc - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        private string ReadLPS(BinaryReader r)
        {
            if (r.BaseStream.Position + 4 > r.BaseStream.Length)
                return string.Empty;
            int len = (int)r.ReadUInt32();
            return cp1251.GetString(r.ReadBytes(len));
        }

        /// <summary>A packet body from UL (uint) and LPS (string) values.</summary>
        private byte[] Body(params object[] values)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            foreach (object v in values)
            {
                if (v is uint)
                {
                    w.Write((uint)v);
                    continue;
                }
                byte[] b = cp1251.GetBytes((string)v);
                w.Write((uint)b.Length);
                w.Write(b);
            }
            return m.ToArray();
        }

        private void Send(Socket s, uint msg, uint seq, byte[] body)
        {
            MemoryStream m = new MemoryStream();
            BinaryWriter w = new BinaryWriter(m);
            w.Write(0xDEADBEEF);
            w.Write(0x1000Bu);
            w.Write(seq);
            w.Write(msg);
            w.Write((uint)body.Length);
            w.Write(new byte[24]);
            w.Write(body);
            try
            {
                lock (s)
                    s.Send(m.ToArray());
            }
            catch (Exception)
            {
                // the receiving session has gone; its own thread cleans up
            }
        }

        private static bool ReadFull(Socket s, byte[] buf)
        {
            int got = 0;
            while (got < buf.Length)
            {
                int n = s.Receive(buf, got, buf.Length - got, SocketFlags.None);
                if (n == 0)
                    return false;
                got += n;
            }
            return true;
        }
    }
}
