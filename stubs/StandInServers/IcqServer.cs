// Stand-in for the ICQ (OSCAR) servers: the authorization (login) port, which checks the
// password and hands out the main server's address with a cookie, and the main (BOS) port:
// server contact lists (SSI), presence, privacy modes, messages between logged-in accounts and
// offline messages, authorization, user info, white-pages search, password change, and new-account
// registration with a generated captcha image. Listens on 127.0.0.1 only; keeps its state in memory
// and takes the accounts ("icq <uin> <password>") from the accounts file.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace StandInServers
{
    public class IcqServer
    {
        const int TYPE_BUDDY = 0, TYPE_GROUP = 1, TYPE_PERMIT = 2, TYPE_DENY = 3, TYPE_PRIVACY = 4, TYPE_IGNORE = 0x0E;
        static readonly byte[] Hello = { 0, 0, 0, 1 };
        static readonly byte[] Roast = { 0xF3, 0x26, 0x81, 0xC4, 0x39, 0x86, 0xDB, 0x92, 0x71, 0xA3, 0xB9, 0xE6, 0x53, 0x7A, 0x95, 0x7C };

        private readonly Accounts accounts;
        private readonly int authPort, mainPort;
        private TcpListener authListener, mainListener;
        private readonly object sync = new object();
        private readonly Random random = new Random();
        private volatile bool running;

        // cookie (hex) -> uin, handed out by the login port and taken by the main port
        private readonly Dictionary<string, string> cookies = new Dictionary<string, string>();
        // uin -> the signed-on main connection
        private readonly Dictionary<string, IcqServerSession> sessions = new Dictionary<string, IcqServerSession>();
        // uin -> server contact list
        private readonly Dictionary<string, List<IcqServerItem>> lists = new Dictionary<string, List<IcqServerItem>>();
        // uin -> offline message records (META 0x0041 data)
        private readonly Dictionary<string, List<byte[]>> offline = new Dictionary<string, List<byte[]>>();
        // "owner>requester": owner has authorized requester to add it
        private readonly HashSet<string> granted = new HashSet<string>();
        private readonly List<IcqServerSession> all = new List<IcqServerSession>();

        /// <summary>The text of the last captcha image handed out, as a person reads it off the image.</summary>
        public string LastCaptcha { get; private set; }

        public IcqServer(Accounts accounts, int authPort, int mainPort)
        {
            this.accounts = accounts;
            this.authPort = authPort;
            this.mainPort = mainPort;
        }

        public void Start()
        {
            running = true;
            authListener = new TcpListener(IPAddress.Loopback, authPort);
            mainListener = new TcpListener(IPAddress.Loopback, mainPort);
            authListener.Start();
            mainListener.Start();
            StartThread(() => Accept(authListener, ServeAuth));
            StartThread(() => Accept(mainListener, ServeMain));
        }

        public void Stop()
        {
            running = false;
            authListener.Stop();
            mainListener.Stop();
            lock (sync)
            {
                foreach (IcqServerSession s in all.ToArray()) s.Close();
                all.Clear();
            }
        }

        private static void StartThread(ThreadStart start)
        {
            Thread t = new Thread(start);
            t.IsBackground = true;
            t.Start();
        }

        private void Accept(TcpListener listener, Action<IcqServerSession> serve)
        {
            while (running)
            {
                Socket s;
                try { s = listener.AcceptSocket(); }
                catch (Exception) { return; }
                IcqServerSession c = new IcqServerSession(s);
                lock (sync) all.Add(c);
                StartThread(() =>
                {
                    try { serve(c); }
                    catch (Exception e) { Console.WriteLine("icq: " + e.Message); }
                    c.Close();
                    lock (sync) all.Remove(c);
                });
            }
        }

        #region login port

        private void ServeAuth(IcqServerSession c)
        {
            c.SendFlap(1, Hello);
            while (true)
            {
                int ch;
                byte[] data = c.ReadFlap(out ch);
                if (data == null || ch == 4) return;
                if (ch == 1 && data.Length > 4)
                {
                    // Old-style login: the password XOR-roasted in TLV 2, answered on channel 4.
                    Dictionary<int, byte[]> t = new IcqReader(data, 4).Tlvs();
                    string uin = Get(t, 1);
                    byte[] pw = t.ContainsKey(2) ? t[2] : new byte[0];
                    for (int i = 0; i < pw.Length; i++) pw[i] ^= Roast[i % Roast.Length];
                    c.SendFlap(4, LoginReply(uin, Encoding.ASCII.GetString(pw) == accounts.GetPassword("icq", uin)));
                    return;
                }
                if (ch != 2) continue;
                IcqReader r = new IcqReader(data);
                int fam = r.Word(), sub = r.Word();
                r.Word();
                uint reqid = r.DWord();
                if (fam != 0x17) continue;
                switch (sub)
                {
                    case 0x06:
                        c.Key = random.Next(100000000, 999999999).ToString();
                        c.SendSnac(0x17, 0x07, 0, reqid, new IcqBuffer().WString(c.Key).ToArray());
                        break;
                    case 0x02:
                        {
                            Dictionary<int, byte[]> t = r.Tlvs();
                            string uin = Get(t, 1);
                            string pw = accounts.GetPassword("icq", uin);
                            bool ok = pw != null && c.Key != null && t.ContainsKey(0x25) &&
                                Convert.ToBase64String(t[0x25]) == Convert.ToBase64String(Md5Hash(c.Key, pw, t.ContainsKey(0x4C)));
                            c.SendSnac(0x17, 0x03, 0, reqid, LoginReply(uin, ok));
                            break;
                        }
                    case 0x0C:
                        c.Captcha = random.Next(10000, 99999).ToString();
                        LastCaptcha = c.Captcha;
                        c.SendSnac(0x17, 0x0D, 0, reqid, new IcqBuffer().Tlv(1, "image/jpeg").Tlv(2, CaptchaImage(c.Captcha)).ToArray());
                        break;
                    case 0x04:
                        Register(c, reqid, r.Tlvs());
                        break;
                }
            }
        }

        private static string Get(Dictionary<int, byte[]> t, int type)
        {
            return t.ContainsKey(type) ? Encoding.UTF8.GetString(t[type]) : string.Empty;
        }

        private static byte[] Md5Hash(string key, string password, bool hashedPassword)
        {
            using (MD5 md5 = MD5.Create())
            {
                byte[] pw = Encoding.ASCII.GetBytes(password);
                if (hashedPassword) pw = md5.ComputeHash(pw);
                return md5.ComputeHash(new IcqBuffer().Bytes(Encoding.ASCII.GetBytes(key)).Bytes(pw)
                    .Bytes(Encoding.ASCII.GetBytes("AOL Instant Messenger (SM)")).ToArray());
            }
        }

        /// <summary>TLV 5 the main server, TLV 6 its cookie; or TLV 8 error 5 (wrong password).</summary>
        private byte[] LoginReply(string uin, bool ok)
        {
            IcqBuffer b = new IcqBuffer().Tlv(1, uin);
            if (!ok) return b.Tlv(8, new IcqBuffer().Word(5).ToArray()).Tlv(4, "http://127.0.0.1/").ToArray();
            byte[] cookie = new byte[256];
            random.NextBytes(cookie);
            lock (sync) cookies[Convert.ToBase64String(cookie)] = uin;
            return b.Tlv(5, "127.0.0.1:" + mainPort).Tlv(6, cookie).ToArray();
        }

        private static byte[] CaptchaImage(string text)
        {
            using (Bitmap bmp = new Bitmap(120, 40))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Font f = new Font(FontFamily.GenericSansSerif, 18, FontStyle.Bold))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawString(text, f, Brushes.Black, 8, 6);
                bmp.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>(17,04): TLV 1 the registration block (password LNTS at 38), TLV 9 the captcha
        /// text. A new numeric UIN comes back in (17,05), little-endian 8 bytes before the end.</summary>
        private void Register(IcqServerSession c, uint reqid, Dictionary<int, byte[]> t)
        {
            if (c.Captcha == null || !t.ContainsKey(1) || !t.ContainsKey(9) || Get(t, 9).Trim() != c.Captcha)
            {
                c.SendSnac(0x17, 0x01, 0, reqid, new IcqBuffer().Word(0x0E).ToArray());
                return;
            }
            c.Captcha = null;
            IcqReader r = new IcqReader(t[1], 38);
            string password = Encoding.ASCII.GetString(r.Lnts());
            uint uin;
            lock (sync)
            {
                uin = 100000;
                foreach (string id in accounts.Ids("icq"))
                {
                    uint n;
                    if (uint.TryParse(id, out n) && n >= uin) uin = n + 1;
                }
                accounts.SetPassword("icq", uin.ToString(), password);
            }
            byte[] block = new IcqBuffer().RWord(0).RWord(0x2D).RWord(3).Bytes(new byte[16]).RDWord(uin).RDWord(0).ToArray();
            c.SendSnac(0x17, 0x05, 0, reqid, new IcqBuffer().Tlv(1, block).ToArray());
        }

        #endregion

        #region main port

        private void ServeMain(IcqServerSession c)
        {
            c.SendFlap(1, Hello);
            int ch;
            byte[] data = c.ReadFlap(out ch);
            if (data == null || ch != 1) return;
            Dictionary<int, byte[]> t = new IcqReader(data, 4).Tlvs();
            string uin;
            lock (sync)
            {
                if (!t.ContainsKey(6) || !cookies.TryGetValue(Convert.ToBase64String(t[6]), out uin)) return;
                cookies.Remove(Convert.ToBase64String(t[6]));
                IcqServerSession old;
                // The older session is closed with an empty channel 4 frame. A real OSCAR server
                // adds a TLV there saying the account signed on elsewhere.
                if (sessions.TryGetValue(uin, out old)) { old.SendFlap(4, new byte[0]); old.Close(); }
                sessions[uin] = c;
                if (!lists.ContainsKey(uin)) lists[uin] = new List<IcqServerItem>();
            }
            c.Uin = uin;
            IcqBuffer fams = new IcqBuffer();
            foreach (int f in new int[] { 0x01, 0x02, 0x03, 0x04, 0x09, 0x13, 0x15 }) fams.Word(f);
            c.SendSnac(0x01, 0x03, 0, 0, fams.ToArray());
            try
            {
                while ((data = c.ReadFlap(out ch)) != null && ch != 4)
                {
                    if (ch == 2 && data.Length >= 10) Snac(c, data);
                }
            }
            finally
            {
                bool gone;
                lock (sync)
                {
                    gone = sessions.ContainsKey(uin) && sessions[uin] == c;
                    if (gone) sessions.Remove(uin);
                }
                c.Ready = false;
                if (gone) Broadcast(uin);
            }
        }

        private void Snac(IcqServerSession c, byte[] data)
        {
            IcqReader r = new IcqReader(data);
            int fam = r.Word(), sub = r.Word(), flags = r.Word();
            uint reqid = r.DWord();
            if ((flags & 0x8000) != 0) r.Pos += r.Word();
            byte[] empty = new byte[0];
            switch ((fam << 16) | sub)
            {
                // The client's family versions are echoed back, where a real OSCAR server lists
                // its own.
                case 0x00010017: c.SendSnac(0x01, 0x18, 0, reqid, r.Bytes(r.Left)); break;
                // This rate reply lists no rate classes, so no limits apply. A real OSCAR server
                // sends its classes and their limits.
                case 0x00010006: c.SendSnac(0x01, 0x07, 0, reqid, new IcqBuffer().Word(0).ToArray()); break;
                case 0x0001000E: c.SendSnac(0x01, 0x0F, 0, reqid, UserInfo(c)); break;
                case 0x0001001E:
                    {
                        Dictionary<int, byte[]> t = r.Tlvs();
                        if (t.ContainsKey(6) && t[6].Length == 4) c.Status = t[6];
                        if (t.ContainsKey(0x1D)) c.Mood = t[0x1D];
                        if (c.Ready) Broadcast(c.Uin);
                        break;
                    }
                case 0x00010002:
                    c.Ready = true;
                    Broadcast(c.Uin);
                    SendPresenceOfBuddies(c);
                    break;
                // The rights replies here (02,03), (03,03), (09,03) and (13,03) carry no limit
                // TLVs. Real OSCAR servers list maximums such as buddy list and profile sizes in
                // them.
                case 0x00020002: c.SendSnac(0x02, 0x03, 0, reqid, empty); break;
                case 0x00020004:
                    {
                        Dictionary<int, byte[]> t = r.Tlvs();
                        if (t.ContainsKey(5)) c.Caps = t[5];
                        if (c.Ready) Broadcast(c.Uin);
                        break;
                    }
                case 0x00030002: c.SendSnac(0x03, 0x03, 0, reqid, empty); break;
                case 0x00030004:
                    while (r.Left > 0) c.ClientBuddies.Add(r.BString());
                    if (c.Ready) SendPresenceOfBuddies(c);
                    break;
                case 0x00040004:
                    c.SendSnac(0x04, 0x05, 0, reqid, new IcqBuffer().Word(2).DWord(3).Word(8000).Word(999).Word(999).Word(0).Word(0).ToArray());
                    break;
                // No (04,0C) acknowledgement is sent here, even when the sender asks for one with
                // TLV 3. A real OSCAR server sends that acknowledgement.
                case 0x00040006: Message(c, r); break;
                case 0x0004000B:
                    {
                        byte[] cookie = r.Bytes(8);
                        int channel = r.Word();
                        string to = r.BString();
                        IcqServerSession target = Online(to);
                        if (target != null)
                            target.SendSnac(0x04, 0x0B, 0, 0, new IcqBuffer().Bytes(cookie).Word(channel).BString(c.Uin).Bytes(r.Bytes(r.Left)).ToArray());
                        break;
                    }
                case 0x00090002: c.SendSnac(0x09, 0x03, 0, reqid, empty); break;
                case 0x00130002: c.SendSnac(0x13, 0x03, 0, reqid, empty); break;
                case 0x00130004:
                // The check (05) always gets the whole list, even when the client's timestamp is
                // current. A real OSCAR server may answer (13,0F) instead.
                case 0x00130005: c.SendSnac(0x13, 0x06, 0, reqid, Roster(c.Uin)); break;
                case 0x00130008:
                case 0x00130009:
                case 0x0013000A: Edit(c, sub, reqid, r); break;
                case 0x00130018:
                    {
                        string to = r.BString();
                        string reason = r.WString();
                        IcqServerSession target = Online(to);
                        if (target != null) target.SendSnac(0x13, 0x19, 0, 0, new IcqBuffer().BString(c.Uin).WString(reason).Word(0).ToArray());
                        break;
                    }
                case 0x0013001A:
                    {
                        string to = r.BString();
                        int flag = r.Byte();
                        string reason = r.WString();
                        lock (sync)
                        {
                            if (flag == 1) granted.Add(c.Uin + ">" + to);
                            else granted.Remove(c.Uin + ">" + to);
                        }
                        IcqServerSession target = Online(to);
                        if (target != null) target.SendSnac(0x13, 0x1B, 0, 0, new IcqBuffer().BString(c.Uin).Byte(flag).WString(reason).ToArray());
                        break;
                    }
                case 0x00150002: Meta(c, reqid, r.Tlvs()); break;
            }
        }

        private IcqServerSession Online(string uin)
        {
            lock (sync)
            {
                IcqServerSession s;
                return sessions.TryGetValue(uin, out s) && s.Ready ? s : null;
            }
        }

        private List<IcqServerItem> List(string uin)
        {
            List<IcqServerItem> l;
            if (!lists.TryGetValue(uin, out l)) { l = new List<IcqServerItem>(); lists[uin] = l; }
            return l;
        }

        private byte[] Roster(string uin)
        {
            IcqBuffer b = new IcqBuffer().Byte(0);
            lock (sync)
            {
                List<IcqServerItem> l = List(uin);
                b.Word(l.Count);
                foreach (IcqServerItem i in l) b.Bytes(i.ToBytes());
            }
            // The timestamp is the time of this reply. A real OSCAR server gives the time the list
            // last changed.
            return b.DWord((uint)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToArray();
        }

        /// <summary>SSI add (08), update (09), delete (0A); one result word per item in (13,0E).
        /// A buddy added without "awaiting authorization" (TLV 0x66) gets 0x0E unless that
        /// account has authorized the adder.</summary>
        private void Edit(IcqServerSession c, int sub, uint reqid, IcqReader r)
        {
            IcqBuffer results = new IcqBuffer();
            List<string> added = new List<string>();
            while (r.Left >= 10)
            {
                IcqServerItem item = new IcqServerItem();
                item.Name = r.WString();
                item.GroupId = r.Word();
                item.ItemId = r.Word();
                item.Type = r.Word();
                item.Data = r.Bytes(r.Word());
                int result = 0;
                lock (sync)
                {
                    List<IcqServerItem> l = List(c.Uin);
                    IcqServerItem old = l.Find(i => i.GroupId == item.GroupId && i.ItemId == item.ItemId && (i.Type == TYPE_GROUP) == (item.Type == TYPE_GROUP));
                    if (sub == 0x08)
                    {
                        if (old != null) result = 3;
                        else if (item.Type == TYPE_BUDDY && !item.HasTlv(0x66) && accounts.GetPassword("icq", item.Name) != null &&
                                 !granted.Contains(item.Name + ">" + c.Uin))
                            result = 0x0E;
                        else
                        {
                            l.Add(item);
                            if (item.Type == TYPE_BUDDY) added.Add(item.Name);
                        }
                    }
                    else if (old == null) result = 2;
                    else if (sub == 0x09) l[l.IndexOf(old)] = item;
                    else l.Remove(old);
                }
                results.Word(result);
            }
            c.SendSnac(0x13, 0x0E, 0, reqid, results.ToArray());
            foreach (string uin in added)
            {
                IcqServerSession target = Online(uin);
                if (target != null) target.SendSnac(0x13, 0x1C, 0, 0, new IcqBuffer().BString(c.Uin).ToArray());
            }
            if (c.Ready)
            {
                Broadcast(c.Uin);
                SendPresenceOfBuddies(c);
            }
        }

        #endregion

        #region presence

        private int Privacy(List<IcqServerItem> l)
        {
            IcqServerItem pd = l.Find(i => i.Type == TYPE_PRIVACY);
            if (pd == null) return 1;
            Dictionary<int, byte[]> t = new IcqReader(pd.Data).Tlvs();
            return t.ContainsKey(0xCA) && t[0xCA].Length > 0 ? t[0xCA][0] : 1;
        }

        private static bool InList(List<IcqServerItem> l, int type, string uin)
        {
            return l.Exists(i => i.Type == type && i.Name == uin);
        }

        /// <summary>Whether the watcher sees the owner online: the invisible list hides, invisible
        /// status shows only to the visible list, then the privacy mode (1 all, 2 none, 3 visible
        /// list, 4 all but the invisible list, 5 buddies).</summary>
        private bool Visible(IcqServerSession owner, string watcher)
        {
            if (owner == null || !owner.Ready) return false;
            List<IcqServerItem> l = List(owner.Uin);
            if (InList(l, TYPE_DENY, watcher)) return false;
            if (owner.Invisible) return InList(l, TYPE_PERMIT, watcher);
            switch (Privacy(l))
            {
                case 2: return false;
                case 3: return InList(l, TYPE_PERMIT, watcher);
                case 5: return InList(l, TYPE_BUDDY, watcher);
            }
            return true;
        }

        private bool Watches(IcqServerSession watcher, string uin)
        {
            return watcher.ClientBuddies.Contains(uin) || InList(List(watcher.Uin), TYPE_BUDDY, uin);
        }

        private byte[] UserInfo(IcqServerSession s)
        {
            // Only the user class, status and, when set, capabilities and mood are sent. Real
            // OSCAR user info also carries times such as when the account signed on.
            IcqBuffer tlvs = new IcqBuffer().Tlv(1, new IcqBuffer().Word(0x50).ToArray()).Tlv(6, s.Status);
            int n = 2;
            if (s.Caps.Length > 0) { tlvs.Tlv(0x0D, s.Caps); n++; }
            if (s.Mood != null) { tlvs.Tlv(0x1D, s.Mood); n++; }
            return new IcqBuffer().BString(s.Uin).Word(0).Word(n).Bytes(tlvs.ToArray()).ToArray();
        }

        private void SendPresence(IcqServerSession watcher, string uin)
        {
            IcqServerSession owner;
            byte[] data;
            lock (sync)
            {
                sessions.TryGetValue(uin, out owner);
                if (Visible(owner, watcher.Uin)) data = UserInfo(owner);
                else data = null;
            }
            if (data != null) watcher.SendSnac(0x03, 0x0B, 0, 0, data);
            else watcher.SendSnac(0x03, 0x0C, 0, 0, new IcqBuffer().BString(uin).Word(0).Word(1).Tlv(1, new IcqBuffer().Word(0x50).ToArray()).ToArray());
        }

        /// <summary>Tells everyone who watches uin how they now see it.</summary>
        private void Broadcast(string uin)
        {
            List<IcqServerSession> watchers = new List<IcqServerSession>();
            lock (sync)
                foreach (IcqServerSession w in sessions.Values)
                    if (w.Ready && w.Uin != uin && Watches(w, uin)) watchers.Add(w);
            foreach (IcqServerSession w in watchers) SendPresence(w, uin);
        }

        private void SendPresenceOfBuddies(IcqServerSession c)
        {
            List<string> uins = new List<string>();
            lock (sync)
                foreach (string uin in sessions.Keys)
                    if (uin != c.Uin && Watches(c, uin)) uins.Add(uin);
            foreach (string uin in uins) SendPresence(c, uin);
        }

        #endregion

        #region messages

        /// <summary>(04,06) to an online account becomes its (04,07); channel 1 and 4 messages to
        /// one that is offline are kept for its offline-message request. The ignore list drops
        /// them.</summary>
        private void Message(IcqServerSession c, IcqReader r)
        {
            byte[] cookie = r.Bytes(8);
            int channel = r.Word();
            string to = r.BString();
            Dictionary<int, byte[]> t = r.Tlvs();
            int msgTlv = channel == 1 ? 2 : 5;
            if (!t.ContainsKey(msgTlv)) return;
            lock (sync)
                if (InList(List(to), TYPE_IGNORE, c.Uin)) return;

            IcqServerSession target = Online(to);
            if (target != null)
            {
                target.SendSnac(0x04, 0x07, 0, 0, new IcqBuffer().Bytes(cookie).Word(channel).BString(c.Uin).Word(0).Word(2)
                    .Tlv(1, new IcqBuffer().Word(0x50).ToArray()).Tlv(6, c.Status).Tlv(msgTlv, t[msgTlv]).ToArray());
                return;
            }
            byte[] text;
            int type = 1;
            if (channel == 1) text = MessageText(t[2]);
            else if (channel == 4)
            {
                IcqReader m = new IcqReader(t[5]);
                m.RDWord();
                type = m.Byte();
                m.Byte();
                text = m.Lnts();
            }
            else return;
            DateTime now = DateTime.Now;
            byte[] record = new IcqBuffer().RDWord(uint.Parse(c.Uin)).RWord(now.Year).Byte(now.Month).Byte(now.Day).Byte(now.Hour).Byte(now.Minute)
                .Byte(type).Byte(0).Lnts(text).ToArray();
            lock (sync)
            {
                if (!offline.ContainsKey(to)) offline[to] = new List<byte[]>();
                offline[to].Add(record);
            }
        }

        /// <summary>The text fragment (01 01) of a channel 1 message, UCS-2 turned into UTF-8.</summary>
        private static byte[] MessageText(byte[] msg)
        {
            IcqReader f = new IcqReader(msg);
            while (f.Left >= 4)
            {
                int id = f.Byte();
                f.Byte();
                byte[] frag = f.Bytes(f.Word());
                if (id != 1 || frag.Length < 4) continue;
                int charset = (frag[0] << 8) | frag[1];
                byte[] text = new byte[frag.Length - 4];
                Array.Copy(frag, 4, text, 0, text.Length);
                return charset == 2 ? Encoding.UTF8.GetBytes(Encoding.BigEndianUnicode.GetString(text)) : text;
            }
            return new byte[0];
        }

        #endregion

        #region META (family 0x15)

        private void MetaReply(IcqServerSession c, uint reqid, int flags, int type, int seq, byte[] data)
        {
            byte[] meta = new IcqBuffer().RDWord(uint.Parse(c.Uin)).RWord(type).RWord(seq).Bytes(data).ToArray();
            byte[] tlv = new IcqBuffer().RWord(meta.Length).Bytes(meta).ToArray();
            c.SendSnac(0x15, 0x03, flags, reqid, new IcqBuffer().Tlv(1, tlv).ToArray());
        }

        private void Meta(IcqServerSession c, uint reqid, Dictionary<int, byte[]> t)
        {
            if (!t.ContainsKey(1)) return;
            IcqReader m = new IcqReader(t[1]);
            m.RWord();
            m.RDWord();
            int type = m.RWord(), seq = m.RWord();
            if (type == 0x3C)
            {
                List<byte[]> msgs;
                lock (sync)
                    if (!offline.TryGetValue(c.Uin, out msgs)) msgs = new List<byte[]>();
                foreach (byte[] rec in msgs.ToArray()) MetaReply(c, reqid, 1, 0x41, seq, rec);
                MetaReply(c, reqid, 0, 0x42, seq, new byte[] { 0 });
                return;
            }
            if (type == 0x3E)
            {
                lock (sync) offline.Remove(c.Uin);
                return;
            }
            if (type != 0x07D0) return;
            int sub = m.RWord();
            switch (sub)
            {
                case 0x04B2:
                case 0x04BA:
                case 0x051F:
                    {
                        string uin = m.RDWord().ToString();
                        if (accounts.GetPassword("icq", uin) == null)
                        {
                            MetaReply(c, reqid, 0, 0x07DA, seq, new IcqBuffer().RWord(0x00C8).Byte(0x14).ToArray());
                            return;
                        }
                        IcqBuffer basic = new IcqBuffer().RWord(0x00C8).Byte(0x0A).Lnts(uin);
                        for (int i = 0; i < 10; i++) basic.Lnts("");
                        basic.RWord(0).Byte(0).Byte(1).Byte(0).Byte(0).Byte(0);
                        MetaReply(c, reqid, 1, 0x07DA, seq, basic.ToArray());
                        MetaReply(c, reqid, 0, 0x07DA, seq, new IcqBuffer().RWord(0x00FA).Byte(0x0A).Byte(0).Byte(0).ToArray());
                        break;
                    }
                case 0x055F:
                    Search(c, reqid, seq, m);
                    break;
                case 0x042E:
                    {
                        string pw = Encoding.ASCII.GetString(m.Lnts());
                        accounts.SetPassword("icq", c.Uin, pw);
                        MetaReply(c, reqid, 0, 0x07DA, seq, new IcqBuffer().RWord(0x00AA).Byte(0x0A).ToArray());
                        break;
                    }
            }
        }

        /// <summary>White pages (0x055F) over the accounts, whose nick is their UIN and whose
        /// other fields are empty: every text given must be part of the field; age and gender are
        /// unknown, so giving them matches nobody. One 0x01A4 reply a hit, the last as 0x01AE.</summary>
        private void Search(IcqServerSession c, uint reqid, int seq, IcqReader m)
        {
            Dictionary<int, string> texts = new Dictionary<int, string>();
            bool onlineOnly = false, unknownOnly = false;
            while (m.Left >= 4)
            {
                int type = m.RWord();
                IcqReader v = new IcqReader(m.Bytes(m.RWord()));
                if (type == 0x0230) onlineOnly = v.Left > 0 && v.Byte() != 0;
                else if (type == 0x0168 || type == 0x017C) unknownOnly = true;
                else texts[type] = Encoding.UTF8.GetString(v.Lnts()).ToLower();
            }
            List<string> hits = new List<string>();
            foreach (string uin in accounts.Ids("icq"))
            {
                bool ok = !unknownOnly;
                foreach (KeyValuePair<int, string> kv in texts)
                    if (!(kv.Key == 0x0154 ? uin : string.Empty).Contains(kv.Value)) ok = false;
                if (ok && onlineOnly && Online(uin) == null) ok = false;
                if (ok) hits.Add(uin);
            }
            hits.Sort();
            if (hits.Count == 0)
            {
                MetaReply(c, reqid, 0, 0x07DA, seq, new IcqBuffer().RWord(0x01AE).Byte(0x32).ToArray());
                return;
            }
            for (int i = 0; i < hits.Count; i++)
            {
                bool last = i == hits.Count - 1;
                bool online;
                lock (sync)
                {
                    IcqServerSession s;
                    sessions.TryGetValue(hits[i], out s);
                    online = Visible(s, c.Uin);
                }
                byte[] rec = new IcqBuffer().RDWord(uint.Parse(hits[i])).Lnts(hits[i]).Lnts("").Lnts("").Lnts("")
                    .Byte(1).RWord(online ? 1 : 0).Byte(0).RWord(0).ToArray();
                IcqBuffer b = new IcqBuffer().RWord(last ? 0x01AE : 0x01A4).Byte(0x0A).RWord(rec.Length).Bytes(rec);
                if (last) b.RDWord(0);
                MetaReply(c, reqid, last ? 0 : 1, 0x07DA, seq, b.ToArray());
            }
        }

        #endregion
    }
}
