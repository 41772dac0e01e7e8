// Stand-in for the web servers the program calls over HTTP: the web mailbox of each MMP account
// (login, folders, message pages, reading, marking, moving, sending to another account's inbox),
// the usage-statistics ping and the link store. It is reached as an HTTP proxy (the program runs
// with http_proxy=http://127.0.0.1:<port>), so requests carry absolute URLs and the program's own
// host names stay as they are. Listens on 127.0.0.1 only; keeps its state in memory.
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandInServers
{
    public class HttpServer
    {
        const string OK = "[\"AjaxResponse\",\"OK\"";
        const string FAIL = "[\"AjaxResponse\",\"Error\"]";
        static readonly string[] Folders = new string[] { "Входящие", "Отправленные", "Корзина" };

        private Accounts accounts;
        private int port;
        private TcpListener listener;
        private Encoding cp1251 = Encoding.GetEncoding(1251);
        private object sync = new object();
        private int next_id = 0;

        // e-mail -> ArrayList of messages (Hashtable: MessageId, Folder, Subject, FromName, FromEmail, Body, FlagUnread, Date)
        private Hashtable mailboxes = new Hashtable();
        // session cookie value -> e-mail
        private Hashtable sessions = new Hashtable();

        /// <summary>The usage pings taken, each a Hashtable of the query parameters.</summary>
        public ArrayList Pings = new ArrayList();
        /// <summary>The links stored, each string[] { e-mail, link, protocol, contact id }.</summary>
        public ArrayList Links = new ArrayList();
        /// <summary>The MMP stand-in told of inbox changes (none: nobody is told).</summary>
        public MmpServer Mmp;

        public HttpServer(Accounts accounts, int port)
        {
            this.accounts = accounts;
            this.port = port;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Thread t = new Thread(new ThreadStart(AcceptLoop));
            t.IsBackground = true;
            t.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        /// <summary>The number of messages (or unread messages) in the account's inbox.</summary>
        public int InboxCount(string email, bool unread)
        {
            int n = 0;
            lock (sync)
                foreach (Hashtable m in Mailbox(email.ToLower()))
                    if ((int)m["Folder"] == 0 && (!unread || (string)m["FlagUnread"] == "1"))
                        n++;
            return n;
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Socket s = listener.AcceptSocket();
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
            try
            {
                NetworkStream ns = new NetworkStream(s);
                StreamReader reader = new StreamReader(ns, Encoding.ASCII);
                // Only the request line and the Cookie header are read. Any request body is left
                // unread, so parameters come only from the query string, unlike a real web server,
                // which also takes them from a form body.
                string[] request = reader.ReadLine().Split(' ');
                string cookie = string.Empty;
                string line;
                while ((line = reader.ReadLine()) != null && line != string.Empty)
                    if (line.ToLower().StartsWith("cookie:"))
                        cookie = line.Substring(7).Trim();
                int status = 200;
                string setCookie = null;
                // The host of the absolute URL is dropped and every host is answered here, unlike
                // a real HTTP proxy, which forwards the request to that host.
                string body = Answer(new Uri(new Uri("http://localhost/"), request[1]), cookie, ref status, ref setCookie);
                byte[] b = cp1251.GetBytes(body);
                string head = "HTTP/1.0 " + status + (status == 200 ? " OK" : " Error") + "\r\n" +
                    "Content-Type: text/html; charset=windows-1251\r\n" +
                    "Content-Length: " + b.Length + "\r\n" +
                    (setCookie != null ? "Set-Cookie: " + setCookie + "\r\n" : string.Empty) +
                    "Connection: close\r\n\r\n";
                byte[] h = Encoding.ASCII.GetBytes(head);
                ns.Write(h, 0, h.Length);
                ns.Write(b, 0, b.Length);
                ns.Flush();
                s.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
                // the client went away
            }
            s.Close();
        }

        private string Answer(Uri url, string cookie, ref int status, ref string setCookie)
        {
            Hashtable q = Query(url.Query);
            string path = url.AbsolutePath;
            if (path.EndsWith("/agent_stat"))
            {
                lock (Pings)
                    Pings.Add(q);
                Console.WriteLine("HTTP: usage ping from " + q["g"] + " version " + q["b"]);
                return "unknown|";
            }
            if (path.EndsWith("/links_add"))
            {
                string email = ((string)q["email"] ?? string.Empty).ToLower();
                if (accounts.GetPassword("mmp", email) == null || accounts.GetPassword("mmp", email) != (string)q["password"])
                {
                    status = 403;
                    return "ERROR";
                }
                string proto = (string)q["protocol"];
                lock (Links)
                    Links.Add(new string[] { email, (string)q["link"], proto, (string)q[proto + "_uid"] });
                return "OK";
            }
            if (path.EndsWith("/cgi-bin/auth"))
            {
                string login = ((string)q["Login"] ?? string.Empty).ToLower();
                if (accounts.GetPassword("mmp", login) == null || accounts.GetPassword("mmp", login) != (string)q["Password"])
                    return "Login failed";
                string token = Guid.NewGuid().ToString("N");
                lock (sync)
                    sessions[token] = login;
                setCookie = "Mpop=" + token + "; path=/";
                return "OK";
            }
            string user = null;
            int p = cookie.IndexOf("Mpop=");
            if (p >= 0)
                lock (sync)
                    user = (string)sessions[cookie.Substring(p + 5).Split(';')[0]];
            if (user == null || !path.StartsWith("/cgi-bin/"))
            {
                status = 404;
                return string.Empty;
            }
            string data = (string)q["data"] ?? string.Empty;
            switch ((string)q["func_name"])
            {
                case "ajax_get_mailbox_data":
                    return FolderList(user);
                case "majax_get_msgs":
                    return Headers(user, data.Trim('[', ']').Split(','));
                case "ajax_get_msg_data":
                    {
                        Hashtable m = Find(user, data.Trim('[', ']', '"'));
                        if (m == null)
                            return FAIL;
                        string html = Html((string)m["Body"]).Replace("\r\n", "<br>").Replace("\n", "<br>");
                        return OK + ",{\"Body_Text_HTML\":\"" + html + "\"}]";
                    }
                case "ajax_mark_msg":
                    {
                        Hashtable m = Find(user, Between(data, "\"msgId\":\"", "\""));
                        if (m == null)
                            return FAIL;
                        lock (sync)
                            m["FlagUnread"] = Between(data, "\"mark\":", "}") == "2" ? "0" : "1";
                        if (Mmp != null)
                            Mmp.MailChanged(user, null);
                        return OK + ",{\"x\":0}]";
                    }
                case "ajax_move_msgs":
                    {
                        string[] f = data.Trim('[', ']').Split(new char[] { ',' }, 2);
                        Hashtable m = Find(user, f[1].Trim('[', ']', '"'));
                        int folder;
                        if (m == null || !int.TryParse(f[0], out folder) || folder < 0 || folder >= Folders.Length)
                            return FAIL;
                        lock (sync)
                            m["Folder"] = folder;
                        if (Mmp != null)
                            Mmp.MailChanged(user, null);
                        return OK + ",{\"x\":0}]";
                    }
                case "ajax_send_msg":
                    return Send(user, JsonString(data, "To").ToLower(), JsonString(data, "Subject"), JsonString(data, "Body"));
            }
            status = 404;
            return string.Empty;
        }

        private string FolderList(string user)
        {
            StringBuilder sb = new StringBuilder(OK + ",{\"fList\":[");
            lock (sync)
                for (int i = 0; i < Folders.Length; i++)
                {
                    int count = 0, unread = 0, size = 0;
                    foreach (Hashtable m in Mailbox(user))
                        if ((int)m["Folder"] == i)
                        {
                            count++;
                            size += ((string)m["Body"]).Length;
                            if ((string)m["FlagUnread"] == "1")
                                unread++;
                        }
                    sb.Append((i > 0 ? "," : string.Empty) + "{\"Name\":\"" + Folders[i] + "\",\"Messages\":\"" + count +
                        "\",\"Size\":\"" + size + "\",\"Unread\":\"" + unread + "\",\"ID\":" + i + "}");
                }
            return sb.Append("],\"x\":0}]").ToString();
        }

        /// <summary>One page of headers: data = [folder, count, 1, cursor, [0]]; the cursor is the index of the first message.</summary>
        private string Headers(string user, string[] data)
        {
            int folder = int.Parse(data[0]), count = int.Parse(data[1]), from = int.Parse(data[3].Trim('"'));
            ArrayList list = new ArrayList();
            lock (sync)
                foreach (Hashtable m in Mailbox(user))
                    if ((int)m["Folder"] == folder)
                        list.Insert(0, m.Clone());
            StringBuilder sb = new StringBuilder();
            for (int i = from; i < from + count && i < list.Count; i++)
            {
                Hashtable m = (Hashtable)list[i];
                sb.Append((i > from ? "," : string.Empty) + "{\"MessageId\":\"" + m["MessageId"] + "\",\"Subject\":\"" + Html((string)m["Subject"]) +
                    "\",\"FromName\":\"" + Html((string)m["FromName"]) + "\",\"FromEmail\":\"" + m["FromEmail"] +
                    "\",\"FlagUnread\":\"" + m["FlagUnread"] + "\",\"Date\":" + m["Date"] + "}");
            }
            string next = from + count < list.Count ? (from + count).ToString() : string.Empty;
            return OK + ",{\"rList\":\"" + next + "\",\"mList\":[" + sb + "],\"y\":0}]";
        }

        /// <summary>Delivers a message to another account's inbox and keeps a copy among the sender's sent messages.</summary>
        private string Send(string from, string to, string subject, string body)
        {
            if (accounts.GetPassword("mmp", to) == null)
                return FAIL;
            string date = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            Hashtable m = new Hashtable();
            m["Subject"] = subject;
            m["FromName"] = from.Split('@')[0];
            m["FromEmail"] = from;
            m["Body"] = body;
            m["Date"] = date;
            Hashtable sent = (Hashtable)m.Clone();
            lock (sync)
            {
                m["MessageId"] = (++next_id).ToString();
                m["Folder"] = 0;
                m["FlagUnread"] = "1";
                Mailbox(to).Add(m);
                sent["MessageId"] = (++next_id).ToString();
                sent["Folder"] = 1;
                sent["FlagUnread"] = "0";
                Mailbox(from).Add(sent);
            }
            if (Mmp != null)
                Mmp.MailChanged(to, m);
            return OK + ",{\"x\":0}]";
        }

        private ArrayList Mailbox(string email)
        {
            if (mailboxes[email] == null)
                mailboxes[email] = new ArrayList();
            return (ArrayList)mailboxes[email];
        }

        private Hashtable Find(string user, string id)
        {
            lock (sync)
                foreach (Hashtable m in Mailbox(user))
                    if ((string)m["MessageId"] == id)
                        return m;
            return null;
        }

        private static string Html(string text)
        {
            return text.Replace("\"", "&quot;").Replace("'", "&#039;");
        }

        private static string Between(string text, string start, string end)
        {
            int a = text.IndexOf(start);
            if (a < 0)
                return string.Empty;
            a += start.Length;
            int b = text.IndexOf(end, a);
            return b < 0 ? text.Substring(a) : text.Substring(a, b - a);
        }

        /// <summary>The string value of a field of a JSON object, its escapes (\", \\, \n, \r, \t) decoded.</summary>
        private static string JsonString(string data, string key)
        {
            StringBuilder sb = new StringBuilder();
            int i = data.IndexOf("\"" + key + "\":\"");
            if (i < 0)
                return string.Empty;
            for (i += key.Length + 4; i < data.Length && data[i] != '"'; i++)
            {
                char c = data[i];
                if (c == '\\' && i + 1 < data.Length)
                {
                    c = data[++i];
                    int e = "nrt".IndexOf(c);
                    if (e >= 0)
                        c = "\n\r\t"[e];
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static Hashtable Query(string query)
        {
            Hashtable q = new Hashtable();
            foreach (string pair in query.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    q[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return q;
        }
    }
}
