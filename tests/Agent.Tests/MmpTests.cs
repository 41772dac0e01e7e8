using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agent.Core;
using Agent.Plugins.Dialer;
using Agent.Plugins.MMP;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using StandInServers;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// MMP jobs through MMPPlugin as the plugin loader creates it (logged in as "me"), with the
    /// program's own MMPClient for the other accounts, against the MMP and HTTP stand-ins on
    /// loopback ports. The postman and the usage ping / link store go through fenlerenPostman and
    /// fenlerenEvtetoConnector as the program creates them.
    /// </summary>
    public class MmpTests : IClassFixture<AppFolder>
    {
        /// <summary>
        /// Every account shares this domain. WaitMessage adds it to every sender except "telderia".
        /// </summary>
        const string Domain = "@mail.test";
        private static readonly object sync = new object();
        private static dalreNorProtocolPlugin plugin;
        private static MmpServer mmp;
        private static HttpServer http;
        private static int addrPort, mainPort, httpPort;
        /// <summary>
        /// Protocol threads add to these lists while tests read them. Find locks SyncRoot while it
        /// enumerates.
        /// </summary>
        private static ArrayList incoming = ArrayList.Synchronized(new ArrayList());
        private static ArrayList notices = ArrayList.Synchronized(new ArrayList());

        public MmpTests()
        {
            // xUnit builds one instance per test, but the servers, the plugin and its login are
            // static. The first instance sets them up under the lock, and the rest return at once.
            lock (sync)
            {
                if (plugin != null) return;
                string accounts = Path.GetTempFileName();
                string lines = "mmp me" + Domain + " secret\n";
                // Each test uses its own peer or mailbox account, so logins and mail from one test
                // do not change another's counts.
                foreach (string peer in new string[] { "p1", "p2", "p3", "p4", "p5", "p6", "p7", "p8", "p9", "p10", "m1", "m2", "m3", "m4", "m5", "m6", "m7" })
                    lines += "mmp " + peer + Domain + " pw\n";
                // The "amp" password contains &, +, # and %, which must be encoded when sent in a
                // query or form body.
                File.WriteAllText(accounts, lines + "mmp amp" + Domain + " se&cr+t#x%\n");
                Accounts acc = new Accounts(accounts);
                addrPort = FreePort();
                mainPort = FreePort();
                mmp = new MmpServer(acc, addrPort, mainPort);
                httpPort = FreePort();
                http = new HttpServer(acc, httpPort);
                // The servers are linked both ways. NewMailGivesMailCounterNotice depends on mail
                // sent through HTTP producing an MMP notice.
                mmp.Mail = http;
                http.Mmp = mmp;
                mmp.Start();
                http.Start();
                // As the program run with http_proxy=http://127.0.0.1:<port>.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + httpPort + "/");

                Global.Config["mmp_uin"] = "me" + Domain;
                Global.Config["mmp_password"] = "secret";
                Global.Config["mmp_server"] = "127.0.0.1";
                Global.Config["mmp_serverport"] = addrPort.ToString();
                Global.Config["mmp_autoconnect"] = "True";
                // A fresh event queue and protocol table, as at the program's start.
                Global.NotifyQueue = new dalreNorNotifyQueue();
                Global.InstalledProtocols = new Hashtable();
                Global.NotifyQueue.OnIncomingMessage += delegate (object m) { incoming.Add(m); };
                Global.NotifyQueue.OnProtocolNotify += delegate (object m) { notices.Add(m); };

                // No main form here, so no toolbar or status menu: the loader starts the plugin
                // with only the MMP plugin enabled, then the interface's after-init event runs.
                Hashtable menu = Global.ConnectMenu;
                string disabled = Global.Config.settings_disabledplugins;
                // Cleared only while the plugins load, then put back along with the
                // disabled-plugin list.
                Global.ConnectMenu = null;
                Global.Config.settings_disabledplugins = disabled + " Agent.Plugins.Icq.dll Agent.Plugins.Chat.dll";
                dalreNorPluginLoader loader = new dalreNorPluginLoader();
                loader.LoadPlugins();
                Global.ConnectMenu = menu;
                Global.Config.settings_disabledplugins = disabled;
                plugin = (dalreNorProtocolPlugin)loader._plugins["Agent.Plugins.MMP.MMPPlugin"];
                Global.NotifyQueue.onAfterInitPlugins("interface");
                Until(() => plugin.Connected());
                // Set back once the first login has succeeded.
                Global.Config["mmp_autoconnect"] = "False";
            }
        }

        [Fact]
        public void AutoconnectLogsInAndReportsOnline()
        {
            Assert.True(plugin.Connected());
            Assert.Same(plugin, Global.InstalledProtocols["MMP"]);
            Assert.NotNull(Find(notices, o => ((dalreNorProtocolStatusMessage)o).status == dalreNorProtocolState.ChangeLocalStatus &&
                ((dalreNorProtocolStatusMessage)o).data == dalreNorProtocolStatus.Online));
        }

        [Fact]
        public void DisconnectAndConnectAgainSendsUsagePing()
        {
            Disconnect();
            int pings = http.Pings.Count;
            plugin.Connect();
            Until(() => plugin.Connected());
            // The ping arrives after the login, so the count taken before Connect is what the wait
            // compares against.
            Until(() => http.Pings.Count > pings);
            Hashtable ping = (Hashtable)http.Pings[http.Pings.Count - 1];
            Assert.Equal("me" + Domain, ping["g"]);
            Assert.Equal("0", ping["f"]);
            Assert.Equal(Global.CurrentVersion, ping["b"]);
        }

        [Fact]
        public void DroppedSessionReconnectsOnceAndEndsOldThreads()
        {
            // The main window's Dialer also reconnects the protocol that reports the network error.
            DialerPlugin dialer = new DialerPlugin();
            dialer.Start();
            // The session is dropped twice: with a normal shutdown, and with linger 0, which
            // closes it with a reset.
            foreach (bool reset in new bool[] { false, true })
            {
                ArrayList old = new ArrayList();
                foreach (string name in new string[] { "ReceiverThread", "SenderThread", "TimerThread" })
                    old.Add(typeof(MMPClient).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(((MMPPlugin)plugin).mc));
                Socket s = (Socket)((Hashtable)typeof(MmpServer).GetField("sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mmp))["me" + Domain];
                if (reset)
                    s.LingerState = new LingerOption(true, 0);
                else
                    s.Shutdown(SocketShutdown.Both);
                s.Close();
                foreach (Thread t in old)
                    Assert.True(t.Join(2000));
                Until(() => plugin.Connected());
                // The pause gives a second reconnect, if one happened, time to appear before
                // connections are counted.
                Thread.Sleep(300);
                // Counts client-side connections to mainPort from every account. It holds at one
                // only because the other tests disconnect their peers when they finish.
                Assert.Single(Array.FindAll(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                    c => c.RemoteEndPoint.Port == mainPort && c.State == TcpState.Established));
            }
            dialer.Stop();
        }

        [Fact]
        public void OfflineDuringAttemptThatHangsLetsOnlineConnectAgain()
        {
            // An address port that accepts and never answers, then Offline from the status menu,
            // the port corrected in settings and Online.
            Disconnect();
            // A listener that accepts connections and never answers.
            TcpListener hang = new TcpListener(IPAddress.Loopback, 0);
            hang.Start();
            Global.Config["mmp_serverport"] = ((IPEndPoint)hang.LocalEndpoint).Port.ToString();
            ((MMPPlugin)plugin).ReadConfig();
            plugin.Connect();
            // The accept returns once the plugin's attempt has connected, so Offline is chosen
            // while that attempt is still waiting.
            Socket held = hang.AcceptSocket();
            GSMenuItem offline = new GSMenuItem();
            offline.SCode = dalreNorProtocolStatus.Offline;
            typeof(MMPPlugin).GetMethod("menuStatus_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, new object[] { offline, EventArgs.Empty });
            Global.Config["mmp_serverport"] = addrPort.ToString();
            ((MMPPlugin)plugin).ReadConfig();
            plugin.Connect();
            Until(() => plugin.Connected());
            // The hung attempt ends while offline, so its error drops no session.
            Disconnect();
            held.Close();
            hang.Stop();
            Thread.Sleep(300);
            plugin.Connect();
            Until(() => plugin.Connected());
        }

        [Fact]
        public void StatusAwayChosenInMenuReachesWatcherAsAway()
        {
            MMPClient p2 = (MMPClient)Peer("p2");
            p2.AddContactToList(Contact("me"));
            // The peer reports through the same plugin, so Contact("me") is the entry p2's
            // presence changes.
            plugin.SendAuthReply(Contact("p2"), "", true);
            Until(() => Contact("me").status == dalreNorProtocolStatus.Online);

            GSMenuItem away = new GSMenuItem();
            away.SCode = dalreNorProtocolStatus.Away;
            typeof(MMPPlugin).GetMethod("menuStatus_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, new object[] { away, EventArgs.Empty });
            Until(() => Contact("me").status == dalreNorProtocolStatus.Away);

            away.SCode = dalreNorProtocolStatus.Online;
            typeof(MMPPlugin).GetMethod("menuStatus_Click", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, new object[] { away, EventArgs.Empty });
            Until(() => Contact("me").status == dalreNorProtocolStatus.Online);
            p2.SrvDisconnect(true);
        }

        [Fact]
        public void SavedContactComesBackInServerListAfterLogin()
        {
            MMPClient p10 = (MMPClient)Peer("p10");
            plugin.SaveContact(Contact("p10"));
            p10.SendAuthMessage("me" + Domain, true, "");
            Until(() => Contact("p10").status == dalreNorProtocolStatus.Online);

            Disconnect();
            // The contact is removed locally only. It can come back only through the server's list
            // at the next login, with the group and ServerID the server holds.
            Global.Contacts.Remove(Contact("p10"));
            plugin.Connect();
            Until(() => Global.Contacts.Find("p10" + Domain, "MMP") != null);
            ContactItem ci = Global.Contacts.Find("p10" + Domain, "MMP");
            Assert.Equal(dalreNorProtocolStatus.Online, ci.status);
            Assert.Equal("Group 2", ci.options["GroupName"]);
            Assert.NotEqual("", ci.options["ServerID"]);
            Assert.NotNull(Find(notices, o => ((dalreNorProtocolStatusMessage)o).status == dalreNorProtocolState.ContactListUpdatedEvent));
            p10.SrvDisconnect(true);
        }

        [Fact]
        public void PresenceOfContactGoingOfflineIsRelayed()
        {
            MMPClient p5 = (MMPClient)Peer("p5");
            plugin.SaveContact(Contact("p5"));
            p5.SendAuthMessage("me" + Domain, true, "");
            Until(() => Contact("p5").status == dalreNorProtocolStatus.Online);
            p5.SrvDisconnect(true);
            Until(() => Contact("p5").status == dalreNorProtocolStatus.Offline);
        }

        [Fact]
        public void MessagesGoBothWaysBetweenTwoAccounts()
        {
            MMPClient p1 = (MMPClient)Peer("p1");
            Send(Contact("p1"), "привет, p1");
            Assert.NotNull(WaitMessage("me", "привет, p1"));

            p1.SendMessage("me" + Domain, "hello & welcome");
            dalreNorMessage m = WaitMessage("p1", "hello & welcome");
            Assert.Equal(dalreNorMessageDirection.Incoming, m.direction);
            Assert.Equal(dalreNorMessageType.ChatMessage, m.type);
            p1.SrvDisconnect(true);
        }

        [Fact]
        public void MessageToAccountNotLoggedInArrivesAsOfflineMessageAtLogin()
        {
            // p6 logs in only after the message is sent, so the message has to wait at the server.
            Send(Contact("p6"), "пока тебя не было");
            Thread.Sleep(300);
            MMPClient p6 = (MMPClient)Peer("p6");
            dalreNorMessage m = WaitMessage("me", "пока тебя не было");
            // The time shown comes with the stored message, not from the moment it arrives.
            Assert.NotEqual(DateTime.Now.ToShortTimeString(), m.msgtime);
            p6.SrvDisconnect(true);
        }

        [Fact]
        public void AuthorizationRequestArrivesAndGrantShowsStatus()
        {
            MMPClient p4 = (MMPClient)Peer("p4");
            plugin.SaveContact(Contact("p4"));
            plugin.RequestAuth(Contact("p4"), "add me please");
            dalreNorMessage request = WaitMessage("me", "add me please");
            Assert.Equal(dalreNorMessageType.AUTHORIZATION, request.type);

            p4.SendAuthMessage("me" + Domain, true, "");
            Until(() => Contact("p4").status == dalreNorProtocolStatus.Online);
            p4.SrvDisconnect(true);
        }

        [Fact]
        public void DeniedAuthorizationSendsNoGrant()
        {
            MMPClient p3 = (MMPClient)Peer("p3");
            plugin.SaveContact(Contact("p3"));
            p3.SendAuthMessage("me" + Domain, false, "no");
            // The server keeps the order of one connection's packets: once this message is in,
            // a grant sent before it would have been relayed already.
            p3.SendMessage("me" + Domain, "after deny");
            WaitMessage("p3", "after deny");
            Assert.NotEqual(dalreNorProtocolStatus.Online, Contact("p3").status);
            p3.SrvDisconnect(true);
        }

        [Fact]
        public void RemovedContactNoLongerGetsPresence()
        {
            MMPClient p9 = (MMPClient)Peer("p9");
            plugin.SaveContact(Contact("p9"));
            plugin.RemoveContact(Contact("p9"));
            // Once this message is in, the server has taken the removal before it.
            Send(Contact("p9"), "removed you");
            WaitMessage("me", "removed you");
            p9.SendAuthMessage("me" + Domain, true, "");
            p9.SendMessage("me" + Domain, "after remove");
            WaitMessage("p9", "after remove");
            Assert.NotEqual(dalreNorProtocolStatus.Online, Contact("p9").status);
            p9.SrvDisconnect(true);
        }

        [Fact]
        public void RequestInfoShowsContactInfo()
        {
            plugin.RequestInfo(Contact("p8"));
            dalreNorMessage m = (dalreNorMessage)WaitFor(() => Find(incoming, o => ((dalreNorMessage)o).type == dalreNorMessageType.ICQInfo &&
                ((dalreNorMessage)o).frommsg == Contact("p8")));
            Assert.Equal("p8", m.info.nickname);
            Assert.Equal("p8" + Domain, m.info.email);
        }

        [Fact]
        public void SmsIsHandedToServerAndAcknowledged()
        {
            int count = mmp.SentSms.Count;
            // The "sms:" prefix makes the text go out as SMS. The server receives the number and
            // text without the prefix.
            Send(Contact("p7"), "sms:+79001234567 see you at 5");
            Until(() => mmp.SentSms.Count > count);
            Assert.Equal("+79001234567 see you at 5", mmp.SentSms[count]);
            // The acknowledgement is shown in a message box.
            Form box = (Form)WaitFor(() => Find(new ArrayList(Application.OpenForms), o => ((Form)o).Text == "mail.ru"));
            // The box belongs to another thread, so it is closed through Invoke.
            box.Invoke(new MethodInvoker(box.Close));
        }

        [Fact]
        public void NewMailGivesMailCounterNotice()
        {
            // Postman calls in these tests are made inside MainWindow.OnUiThread.
            MainWindow.OnUiThread(delegate
            {
                fenlerenPostman m5 = (fenlerenPostman)Mailbox("m5");
                Assert.True(m5.SendMessage("m5" + Domain, "me" + Domain, "Counter check", "body", "0"));
            });
            // The mail counter notice comes from "telderia", an ID with no domain.
            dalreNorMessage notice = WaitMessage("telderia", "Counter check");
            Assert.Contains("m5" + Domain, notice.msgtext);
        }

        [Fact]
        public void PostmanSendsMailThatRecipientOpensAndReads()
        {
            MainWindow.OnUiThread(delegate
            {
                fenlerenPostman m1 = (fenlerenPostman)Mailbox("m1");
                Assert.True(m1.SendMessage("m1" + Domain, "m2" + Domain, "Re: \"plans\" & #1", "line one & more\r\nline 2 + 2", "0"));

                fenlerenPostman m2 = (fenlerenPostman)Mailbox("m2");
                fenlerenPostmanFolder inbox = ((fenlerenPostmanFolder)Folder(m2, "Входящие"));
                Assert.Equal(1, inbox.Messages);
                Hashtable header = m2.ParseResponse(m2.RequestMessages(inbox, 10, 0)[0]);
                // Substring(4) drops the "Re: " prefix. The quote marks come back as &quot; while
                // the & stays as it is.
                Assert.Equal("&quot;plans&quot; & #1", ((string)header["Subject"]).Substring(4));
                Assert.Equal("m1" + Domain, header["FromEmail"]);
                Assert.Equal("1", header["FlagUnread"]);
                Assert.Equal("line one & more\r\nline 2 + 2", m2.LoadMessage(header)["Body_Text_TEXT"]);
                // A letter the server no longer has opens with no body.
                Hashtable gone = (Hashtable)header.Clone();
                gone["MessageId"] = "0";
                Assert.Empty(m2.LoadMessage(gone));

                Assert.True(m2.MarkMessageAsRead(header));
                m2.UpdateFoldersData(true);
                Assert.Equal(0, ((fenlerenPostmanFolder)Folder(m2, "Входящие")).Unread);
                // m1's sent folder holds the one letter sent above. -1 is what shows if the folder
                // refresh fails.
                Assert.Equal(1, m1.UpdateFoldersData(true) ? ((fenlerenPostmanFolder)Folder(m1, "Отправленные")).Messages : -1);
            });
        }

        [Fact]
        public void PostmanPagesHeadersAndKeepsPagesCachedUntilRefresh()
        {
            MainWindow.OnUiThread(delegate
            {
                fenlerenPostman m3 = (fenlerenPostman)Mailbox("m3");
                for (int i = 1; i <= 12; i++)
                    Assert.True(m3.SendMessage("m3" + Domain, "m4" + Domain, "n" + i, "b", "0"));
                fenlerenPostman m4 = (fenlerenPostman)Mailbox("m4");
                fenlerenPostmanFolder inbox = ((fenlerenPostmanFolder)Folder(m4, "Входящие"));
                Assert.Equal(12, inbox.Messages);

                // 12 letters in pages of 10: page 0 has 10 and page 1 has 2. Newest comes first,
                // so page 0 starts with "n12".
                Assert.Equal(10, m4.RequestMessages(inbox, 10, 0).Count);
                m4.Load_Headers(inbox, 10, 1);
                Assert.Equal(1, inbox.PageLoaded);
                Assert.Equal("", inbox.rList);
                Assert.Equal(2, m4.RequestMessages(inbox, 10, 1).Count);
                Assert.Equal("n12", m4.ParseResponse(m4.RequestMessages(inbox, 10, 0)[0])["Subject"]);

                Assert.True(m3.SendMessage("m3" + Domain, "m4" + Domain, "n13", "b", "0"));
                // false keeps the cached count of 12. Only a refresh with true fetches the 13th
                // letter.
                m4.UpdateFoldersData(false);
                Assert.Equal(12, ((fenlerenPostmanFolder)Folder(m4, "Входящие")).Messages);
                m4.UpdateFoldersData(true);
                Assert.Equal(13, ((fenlerenPostmanFolder)Folder(m4, "Входящие")).Messages);
            });
        }

        [Fact]
        public void PostmanDeletesToTrashAndMovesToFolder()
        {
            MainWindow.OnUiThread(delegate
            {
                // The variable is named m1 but holds the m6 mailbox; both letters are sent from m6
                // to itself.
                fenlerenPostman m1 = (fenlerenPostman)Mailbox("m6");
                Assert.True(m1.SendMessage("m6" + Domain, "m6" + Domain, "to delete", "x", "0"));
                Assert.True(m1.SendMessage("m6" + Domain, "m6" + Domain, "to move", "y", "0"));
                m1.UpdateFoldersData(true);
                fenlerenPostmanFolder inbox = ((fenlerenPostmanFolder)Folder(m1, "Входящие"));
                int before = inbox.Messages;
                ArrayList headers = new ArrayList();
                foreach (string row in m1.RequestMessages(inbox, 10, 0))
                    headers.Add(m1.ParseResponse(row));

                m1.RemoveMessage((Hashtable)Find(headers, h => (string)((Hashtable)h)["Subject"] == "to delete"));
                Assert.True(m1.MoveMessage((Hashtable)Find(headers, h => (string)((Hashtable)h)["Subject"] == "to move"), ((fenlerenPostmanFolder)Folder(m1, "Отправленные"))));
                m1.UpdateFoldersData(true);
                Assert.Equal(before - 2, ((fenlerenPostmanFolder)Folder(m1, "Входящие")).Messages);
                Assert.Equal(1, ((fenlerenPostmanFolder)Folder(m1, "Корзина")).Messages);
                // Worked counts: the two sends leave two letters in the sent folder, and the moved
                // letter makes three. The inbox loses both letters, and the trash gains the
                // deleted one.
                Assert.Equal(3, ((fenlerenPostmanFolder)Folder(m1, "Отправленные")).Messages);
            });
        }

        [Fact]
        public void PostmanRequestCancelledWhileWaitingEndsWithNoResult()
        {
            fenlerenPostman m7 = null;
            Hashtable header = null;
            MainWindow.OnUiThread(delegate
            {
                m7 = (fenlerenPostman)Mailbox("m7");
                Assert.True(m7.SendMessage("m7" + Domain, "m7" + Domain, "to mark", "x", "0"));
                m7.UpdateFoldersData(true);
                header = m7.ParseResponse(m7.RequestMessages((fenlerenPostmanFolder)Folder(m7, "Входящие"), 10, 0)[0]);
            });
            // The mark request goes to a server that never answers, and is cancelled while it waits.
            TcpListener hang = new TcpListener(IPAddress.Loopback, 0);
            hang.Start();
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port + "/");
            Socket held = null;
            // The cancel comes 300 ms after the hung server accepted the request, so the request
            // is already waiting.
            Thread cancel = new Thread(delegate () { held = hang.AcceptSocket(); Thread.Sleep(300); m7.CancelRequest(); });
            cancel.Start();
            bool marked = true;
            Thread ui = new Thread(delegate () { MainWindow.OnUiThread(delegate { marked = m7.MarkMessageAsRead(header); }); });
            ui.Start();
            bool ended = ui.Join(10000);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + httpPort + "/");
            cancel.Join();
            held.Close();
            hang.Stop();
            Assert.True(ended);
            Assert.False(marked);
            MainWindow.OnUiThread(delegate { Assert.True(m7.MarkMessageAsRead(header)); });
        }

        [Fact]
        public void MailRefreshCancelledWhileServerHoldsTheAnswerLeavesTheNextRefreshWorking()
        {
            // The mail tab of a main window started as the program starts it; the window's own
            // core state is put back afterwards for the other tests.
            dalreNorNotifyQueue queue = Global.NotifyQueue;
            Hashtable protocols = Global.InstalledProtocols;
            string cdb = Path.GetTempFileName();
            new ContactList2().Save(cdb, true);
            MainWindow w = new MainWindow(cdb);
            try
            {
                object mmpPlugin = Global.InstalledProtocols["MMP"];
                w.Button("INTF_POSTMAN");
                // The refresh goes to a server that holds its answer; Отмена is pressed while it waits.
                TcpListener hang = new TcpListener(IPAddress.Loopback, 0);
                hang.Start();
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)hang.LocalEndpoint).Port + "/");
                Socket held = null;
                Thread cancel = new Thread(delegate ()
                {
                    held = hang.AcceptSocket();
                    // The folder redraw after the cancel goes to the stand-in again.
                    WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + httpPort + "/");
                    Form wait = (Form)typeof(MMPPlugin).GetField("wait_form", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mmpPlugin);
                    // The wait form's button at index 1 is pressed on the form's own thread.
                    wait.BeginInvoke(new MethodInvoker(((Button)wait.Controls[1]).PerformClick));
                });
                cancel.Start();
                w.Button("INTF_POSTMANREFRESH");
                cancel.Join();
                // The cancelled request lets go of its connection: the client closes it.
                held.ReceiveTimeout = 5000;
                // Reads until the client closes, which returns 0. After 5 seconds the read throws
                // and the test fails.
                while (held.Receive(new byte[4096]) > 0) { }
                held.Close();
                hang.Stop();

                // A letter arrives; the next refresh fetches the folders and shows it.
                int before = ((fenlerenPostmanFolder)Folder(typeof(MMPPlugin).GetField("postman", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mmpPlugin), "Входящие")).Messages;
                MainWindow.OnUiThread(delegate { Assert.True(((fenlerenPostman)Mailbox("m5")).SendMessage("m5" + Domain, "me" + Domain, "after cancel", "b", "0")); });
                Thread again = new Thread(delegate () { w.Button("INTF_POSTMANREFRESH"); });
                again.Start();
                Assert.True(again.Join(10000));
                ComboBox box = (ComboBox)((Hashtable)typeof(MMPPlugin).GetField("mail_controls", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mmpPlugin))["folders"];
                // The folder box shows "name(count)", e.g. "Входящие(4)" when 3 letters were there
                // before.
                Assert.Equal("Входящие(" + (before + 1) + ")", box.Text);
            }
            finally
            {
                w.Dispose();
                Global.NotifyQueue = queue;
                Global.InstalledProtocols = protocols;
                File.Delete(cdb);
            }
        }

        [Fact]
        public void DoubleClickOnEmptyPartOfMailListOpensNothing()
        {
            MainWindow.OnUiThread(delegate
            {
                fenlerenView v = new fenlerenView(new System.Drawing.Rectangle(0, 0, 200, 200), true);
                v.OnDoubleClick += (fenlerenViewOnClick)Delegate.CreateDelegate(typeof(fenlerenViewOnClick), plugin,
                    typeof(MMPPlugin).GetMethod("view_mailbox_OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance));
                // y = 150 in an empty 200-pixel view hits no item. The test passes if the handler
                // throws nothing.
                typeof(fenlerenView).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(v,
                    new object[] { new MouseEventArgs(MouseButtons.Left, 2, 100, 150, 0) });
            });
        }

        [Fact]
        public void PostmanLogsInWithPasswordThatNeedsEncoding()
        {
            MainWindow.OnUiThread(delegate
            {
                Assert.NotNull(((fenlerenPostman)Mailbox("amp", "se&cr+t#x%")).folders);
            });
        }

        [Fact]
        public void StoreUrlChecksAccountAndKeepsLink()
        {
            MainWindow.OnUiThread(delegate
            {
                bool result = false;
                fenlerenEvtetoConnector store = new fenlerenEvtetoConnector("me" + Domain, "secret");
                store.OnEvteto += delegate (object r) { result = (bool)r; };
                store.StoreURL("http://example.org/a?b=1&c=2", Contact("p1"));
                Assert.True(result);
                string[] link = (string[])http.Links[http.Links.Count - 1];
                // Stored as account, link, "mra" and the contact's address, in that order.
                Assert.Equal(new string[] { "me" + Domain, "http://example.org/a?b=1&c=2", "mra", "p1" + Domain }, link);

                fenlerenEvtetoConnector wrong = new fenlerenEvtetoConnector("me" + Domain, "nope");
                wrong.OnEvteto += delegate (object r) { result = (bool)r; };
                wrong.StoreURL("http://example.org/x", Contact("p1"));
                Assert.False(result);
            });
        }

        /// <summary>Offline chosen in the status menu; its receiver has ended before the test goes on.</summary>
        private static void Disconnect()
        {
            plugin.SrvDisconnect(true, "");
            Assert.False(plugin.Connected());
            // The pause gives the receiver time to end before the next step.
            Thread.Sleep(300);
        }

        private static ContactItem Contact(string user)
        {
            ContactItem ci = Global.Contacts.Find(user + Domain, "MMP");
            // Contacts are created on first use and added without saving.
            return ci ?? Global.Contacts.Add(user + Domain, user + Domain, plugin, false);
        }

        /// <summary>Another account, logged in with the program's own MMP client.</summary>
        private static object Peer(string user)
        {
            MMPClient c = new MMPClient();
            c.owner = plugin;
            c._username = user + Domain;
            c._userpass = "pw";
            c.ConnectServer = "127.0.0.1";
            c.ConnectPort = addrPort;
            c.Connect();
            Until(() => c.Authentificated);
            return c;
        }

        /// <summary>A message typed into the chat tab of the contact, handed on as the main form does.</summary>
        private static void Send(ContactItem to, string text)
        {
            dalreNorMessage m = new dalreNorMessage();
            m.tomsg = to;
            m.msgtext = text;
            m.direction = dalreNorMessageDirection.Outgoing;
            Global.NotifyQueue.onSendingMessage(m);
        }

        private static dalreNorMessage WaitMessage(string from, string text)
        {
            return (dalreNorMessage)WaitFor(() => Find(incoming, o => ((dalreNorMessage)o).frommsg.ID == (from == "telderia" ? from : from + Domain) &&
                ((dalreNorMessage)o).msgtext.Contains(text)));
        }

        private static object Mailbox(string user, string password = "pw")
        {
            string uin = Global.Config["mmp_uin"];
            // The cache is created while mmp_uin names the mailbox's account. The plugin's own uin
            // is put back straight after.
            Global.Config["mmp_uin"] = user + Domain;
            MMPMailCache cache = new MMPMailCache();
            Global.Config["mmp_uin"] = uin;
            // Cleared, so pages cached for this account earlier in the run do not stand in for the
            // server.
            cache.ClearCache();
            fenlerenPostman p = new fenlerenPostman(user + Domain, password, cache);
            Until(() => p.Connected);
            return p;
        }

        private static object Folder(object postman, string name)
        {
            foreach (fenlerenPostmanFolder f in ((fenlerenPostman)postman).folders)
                if (f.Name == name) return f;
            return null;
        }

        private static object Find(ArrayList list, Predicate<object> match)
        {
            // A Synchronized ArrayList does not make enumeration safe, so the loop holds SyncRoot.
            lock (list.SyncRoot)
                foreach (object o in list)
                    if (match(o)) return o;
            return null;
        }

        private static void Until(Func<bool> done)
        {
            WaitFor(() => done() ? (object)true : null);
        }

        private static object WaitFor(Func<object> result)
        {
            // Polls every 20 ms for up to 10 seconds. The result is checked before the deadline,
            // so a success on the last poll still counts.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (true)
            {
                object r = result();
                if (r != null) return r;
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(20);
            }
        }

        private static int FreePort()
        {
            System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The port is released before it is returned, so the server can bind it.
            l.Stop();
            return port;
        }
    }
}
