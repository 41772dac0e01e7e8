using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agent.Plugins.Icq;
using dalreNor.Controls;
using dalreNor.Core;
using StandInServers;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The ICQ plugin as the loader starts it (account 1001), against the ICQ stand-in on
    /// loopback ports; a second client of the plugin's own kind plays account 1002. Plugin
    /// types stay out of fields and signatures: they resolve only after the fixture is up.
    /// </summary>
    public class IcqTests : IClassFixture<AppFolder>, IDisposable
    {
        private readonly string accountsFile = Path.GetTempFileName();
        private readonly IcqServer server;
        private readonly int authPort;
        private readonly dalreNorProtocolPlugin plugin;
        private object peer;
        private readonly ArrayList received = ArrayList.Synchronized(new ArrayList());
        private readonly ArrayList peerReceived = ArrayList.Synchronized(new ArrayList());
        private readonly ArrayList errors = ArrayList.Synchronized(new ArrayList());
        private readonly ArrayList presence = ArrayList.Synchronized(new ArrayList());

        public IcqTests()
        {
            // One account per line as "protocol uin password". 1001 is the plugin's login, 1002
            // the peer's.
            File.WriteAllText(accountsFile, "icq 1001 pass1\nicq 1002 pass2\n");
            authPort = FreePort();
            // Two free loopback ports. Only the first is handed to the clients as their login
            // port.
            server = new IcqServer(new Accounts(accountsFile), authPort, FreePort());
            server.Start();

            // No main window: the plugin's menu updates run on the network thread.
            Global.MainForm = null;
            Global.Config["icq_server"] = "127.0.0.1";
            Global.Config["icq_serverport"] = authPort.ToString();
            Global.Config["icq_uin"] = "1001";
            Global.Config["icq_password"] = "pass1";
            Global.Config["icq_autoconnect"] = "False";
            Global.Config["icq_privacy_status"] = "1";
            Global.Config["icq_xstatus_value"] = "0";

            // Global state outlives this instance, and xUnit builds a new instance per test. So
            // the loader runs only when no ICQ protocol is installed yet, and later tests reuse
            // the plugin it started.
            if (Global.InstalledProtocols["ICQ"] == null)
            {
                // The plugins put their menus on the main toolbar, and IcqMenu looks them up
                // there, so a toolbar has to exist before LoadPlugins.
                if (Global.MainToolBar == null)
                    Global.MainToolBar = new fenlerenToolbar(fenlerenToolbarType.Standart, new Panel(), new ImageList(), null);
                // A fresh loader, as at the program's start (an earlier class may hold a stopped one).
                Global.Plugins = new dalreNorPluginLoader();
                Global.Plugins.LoadPlugins();
                // Autoconnect is "False" at this point, so initialising the plugins does not log
                // in. Tests connect explicitly.
                Global.NotifyQueue.onAfterInitPlugins(null);
            }
            // ReadConfig runs on every construction so that the plugin picks up the settings
            // written above, even when it was loaded by an earlier test.
            plugin = (dalreNorProtocolPlugin)Global.InstalledProtocols["ICQ"];
            ((dalreNorConfigControlPlugin)plugin).ReadConfig();

            // NotifyQueue is static. The handlers are removed again in Dispose, or they would pile
            // up across test instances.
            Global.NotifyQueue.OnIncomingMessage += OnIncoming;
            Global.NotifyQueue.OnNetworkError += OnError;
            Global.NotifyQueue.OnContactChangeStatus += OnPresence;
        }

        public void Dispose()
        {
            Global.MainForm = null;
            // Handlers come off before the disconnects, so the disconnect events of teardown are
            // not recorded.
            Global.NotifyQueue.OnIncomingMessage -= OnIncoming;
            Global.NotifyQueue.OnNetworkError -= OnError;
            Global.NotifyQueue.OnContactChangeStatus -= OnPresence;
            // The peer goes first, then the plugin, then the server they both talk to.
            if (peer != null) ((icqClient)peer).SrvDisconnect(true);
            plugin.SrvDisconnect(true, string.Empty);
            ((IcqPlugin)plugin).ic.settings_changestatus = false;
            server.Stop();
            // Iterates over a copy, because Remove changes the collection. Only ICQ contacts are
            // dropped.
            foreach (ContactItem ci in new ArrayList(Global.Contacts.Items.Values))
                if (ci.options["Proto"] == "ICQ") Global.Contacts.Remove(ci);
            File.Delete(accountsFile);
        }

        /// <summary>The main form's user areas and select-by-images dialog, as the plugins reach them.</summary>
        private class AreaForm : fenlerenMainForm
        {
            public Panel Area;
            public ComboBox Select = new ComboBox();
            public TextBox SelectText = new TextBox();
            public ContactItem Current;

            public override ContactItem CurrentContact { get { return Current; } }
            /// <summary>
            /// Each call makes a new panel. Area holds the last one created, which is the screen
            /// the latest menu click opened.
            /// </summary>
            public override Control CreateUserArea(string areaName) { Area = new Panel(); Area.Size = new System.Drawing.Size(240, 200); return Area; }
            public override ComboBox GetSelectComboBox() { return Select; }
            public override TextBox GetSelectTextBox() { return SelectText; }
            public override void SetSelectByImagesMainStatus(string[] values, string pretext, string imgtext)
            {
                Select.Items.Clear();
                Select.Items.AddRange(values);
                SelectText.Text = pretext;
            }
            public void PickImage(int code) { onSelectImage(code); }
            public void CloseSelect(bool saved) { onCloseSelectDialog(saved); }
        }

        private AreaForm UseAreaForm()
        {
            AreaForm form = new AreaForm();
            Global.MainForm = form;
            return form;
        }

        private static T Find<T>(Control area) where T : Control
        {
            // Looks only at direct children and returns the first of that type, or null if there
            // is none.
            foreach (Control c in area.Controls) if (c is T) return (T)c;
            return null;
        }

        /// <summary>Presses the message box the plugins show, as the user would; returns its text.</summary>
        private static string PressMessageBox()
        {
            // 300 tries of 20 ms gives about six seconds. The result is null if no box appears in
            // that time.
            for (int i = 0; i < 300; i++)
            {
                // Iterates over a snapshot, because closing the form changes OpenForms while it is
                // being enumerated.
                foreach (Form f in new ArrayList(Application.OpenForms))
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        // Falls back to the window title when the form has no such field.
                        string shown = text != null ? (string)text.GetValue(f) : f.Text;
                        // Close is invoked on the thread that owns the box, which is the
                        // background thread that showed it.
                        f.Invoke((MethodInvoker)f.Close);
                        return shown;
                    }
                Thread.Sleep(20);
            }
            return null;
        }

        private static object Registered(string name)
        {
            return Global.Plugins._plugins[name];
        }

        /// <summary>Runs a plugin's private step on its own thread, as a click would (it may show a message box).</summary>
        private static void InBackground(object target, string method, params object[] args)
        {
            MethodInfo m = target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
            // The step may block on a modal message box. On its own thread, the test can press
            // that box from here.
            Thread t = new Thread(() => m.Invoke(target, args));
            // A box left open then cannot keep the test process alive.
            t.IsBackground = true;
            t.Start();
        }

        private static void SetField(object target, string name, object value)
        {
            target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
        }

        private static MenuItem IcqMenuItem(string langKey)
        {
            foreach (MenuItem m in IcqMenu().MenuItems)
                if (m.Text == Global.Config.GetLangValue(langKey)) return m;
            return null;
        }

        private void OnIncoming(object e) { received.Add(e); }
        /// <summary>
        /// Other plugins share the queue, so only ICQ errors count.
        /// </summary>
        private void OnError(object e) { if (((dalreNorNetworkErrorMessage)e).protocol == "ICQ") errors.Add(e); }
        /// <summary>
        /// Entries look like "1002 Online": the contact ID plus the status enum's name.
        /// </summary>
        private void OnPresence(object e) { presence.Add(((ContactItem)e).ID + " " + ((ContactItem)e).status); }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the server can
            // bind to that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static bool Wait(Func<bool> done)
        {
            // About six seconds. done() is checked once more after the loop, so a condition met
            // during the last sleep still counts. The result is false rather than an exception, so
            // callers assert on it.
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(20);
            return done();
        }

        private static Menu IcqMenu()
        {
            return Global.MainToolBar.Items.Find(b => b.FunctionName == "ICQ" && b.ButtonType == dalreNorToolBarButtonType.Protocol).DropDownMenu;
        }

        /// <summary>The first leaf of the ICQ menu that selects the status (the statuses come
        /// first, so Offline is the status item, not a later item left at its default).</summary>
        private static GSMenuItem StatusItem(Menu menu, dalreNorProtocolStatus status)
        {
            foreach (MenuItem m in menu.MenuItems)
            {
                if (m.MenuItems.Count > 0)
                {
                    GSMenuItem found = StatusItem(m, status);
                    if (found != null) return found;
                }
                else if (m is GSMenuItem && ((GSMenuItem)m).SCode == status) return (GSMenuItem)m;
            }
            return null;
        }

        private static GSMenuItem PrivacyItem(int code)
        {
            foreach (MenuItem m in IcqMenu().MenuItems)
                if (m.Text == Global.Config.GetLangValue("[plug.icq]privacy"))
                    return (GSMenuItem)m.MenuItems[code - 1];
            return null;
        }

        private bool Online()
        {
            return plugin.Connected();
        }

        private void Click(dalreNorProtocolStatus status)
        {
            StatusItem(IcqMenu(), status).PerformClick();
        }

        private void ConnectPlugin()
        {
            Click(dalreNorProtocolStatus.Online);
            Assert.True(Wait(Online));
        }

        private ContactItem Contact(string uin)
        {
            ContactItem ci = Global.Contacts.Find(uin, "ICQ");
            // An existing contact is reused, so a UIN never gets a second entry.
            return ci ?? Global.Contacts.Add(uin, uin, plugin, false);
        }

        /// <summary>Account 1002, watching 1001, once the server has it online.</summary>
        private void StartPeer()
        {
            icqClient p = new icqClient();
            p.parent = plugin;
            p.loginUIN = "1002";
            p.loginPass = "pass2";
            p.loginServer = "127.0.0.1";
            p.loginPort = authPort.ToString();
            p.OnIncomingMessage += e => peerReceived.Add(e);
            peer = p;
            // Both clients share Global.Contacts, and Sees reads that list. Creating 1001 before
            // the peer logs in gives the peer's presence updates for 1001 an entry in it.
            Contact("1001");
            p.Connect();
            Assert.True(Wait(() => p.isOnline));
            p.SendAddedcontact("1001");
            // A reply on the same connection: the server has taken the client as ready.
            p.RequestInfo(Contact("1001"));
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.ICQInfo, "1001")));
        }

        private static dalreNorMessage Find(ArrayList list, dalreNorMessageType type, string text)
        {
            // Snapshot, because network threads add to the list while it is searched. Text is
            // matched as a substring.
            foreach (dalreNorMessage m in list.ToArray())
                if (m.type == type && m.msgtext.Contains(text)) return m;
            return null;
        }

        private bool PeerGot(dalreNorMessageType type, string text)
        {
            return Find(peerReceived, type, text) != null;
        }

        private bool Got(dalreNorMessageType type, string text)
        {
            return Find(received, type, text) != null;
        }

        private bool Sees(string uin, dalreNorProtocolStatus status)
        {
            ContactItem ci = Global.Contacts.Find(uin, "ICQ");
            return ci != null && ci.status == status;
        }

        [Fact]
        public void LoaderStartsIcqWithItsToolbarMenu()
        {
            Assert.IsType<IcqPlugin>(plugin);
            Menu menu = IcqMenu();
            Assert.NotNull(StatusItem(menu, dalreNorProtocolStatus.Away));
            Assert.NotNull(StatusItem(menu, dalreNorProtocolStatus.WORK));
            Assert.NotNull(PrivacyItem(5));
            System.Collections.Generic.List<string> texts = new System.Collections.Generic.List<string>();
            foreach (MenuItem m in menu.MenuItems) texts.Add(m.Text);
            Assert.Contains(Global.Config.GetLangValue("[plug.SearchEm]menu1"), texts);
            Assert.Contains(Global.Config.GetLangValue("[plug.PassChng]menu1"), texts);
        }

        [Fact]
        public void AutoconnectLogsInAfterPluginsInit()
        {
            Global.Config["icq_autoconnect"] = "True";
            // Autoconnect is switched on only for this call and reset before the wait. That keeps
            // a failed wait from leaving it on in the shared config.
            Global.NotifyQueue.onAfterInitPlugins(null);
            Global.Config["icq_autoconnect"] = "False";
            Assert.True(Wait(Online));
            Assert.True(Wait(() => StatusItem(IcqMenu(), dalreNorProtocolStatus.Online).Checked));
        }

        [Fact]
        public void StatusChosenWhileOfflineIsTakenAtLogin()
        {
            StartPeer();
            // Clicked while offline: this both logs in and sets Away.
            Click(dalreNorProtocolStatus.Away);
            Assert.True(Wait(Online));
            Assert.True(Wait(() => Sees("1001", dalreNorProtocolStatus.Away)));
            Assert.True(Wait(() => StatusItem(IcqMenu(), dalreNorProtocolStatus.Away).Checked));
            Assert.False(StatusItem(IcqMenu(), dalreNorProtocolStatus.Online).Checked);
        }

        [Fact]
        public void StatusChangeChecksOnlyThatStatus()
        {
            ConnectPlugin();
            StartPeer();
            Click(dalreNorProtocolStatus.DND);
            Assert.True(Wait(() => Sees("1001", dalreNorProtocolStatus.DND)));
            Assert.True(Wait(() => StatusItem(IcqMenu(), dalreNorProtocolStatus.DND).Checked));
            foreach (MenuItem m in IcqMenu().MenuItems)
                if (m.MenuItems.Count == 0 && m.Checked)
                    Assert.Equal(dalreNorProtocolStatus.DND, ((GSMenuItem)m).SCode);
        }

        [Fact]
        public void OfflineItemDisconnects()
        {
            ConnectPlugin();
            StartPeer();
            Assert.True(Wait(() => Sees("1001", dalreNorProtocolStatus.Online)));
            Click(dalreNorProtocolStatus.Offline);
            // Checked without waiting: the plugin is already disconnected when the click returns.
            Assert.False(Online());
            Assert.True(Wait(() => Sees("1001", dalreNorProtocolStatus.Offline)));
            // Only the Offline status is checked, not the other items left at their default.
            foreach (MenuItem m in IcqMenu().MenuItems)
                if (m.MenuItems.Count == 0) Assert.Equal(m == StatusItem(IcqMenu(), dalreNorProtocolStatus.Offline), m.Checked);
        }

        [Fact]
        public void WrongPasswordReportsErrorAndStaysOffline()
        {
            Global.Config["icq_password"] = "wrong";
            ((dalreNorConfigControlPlugin)plugin).ReadConfig();
            plugin.Connect();
            Assert.True(Wait(() => errors.Count > 0));
            dalreNorNetworkErrorMessage e = (dalreNorNetworkErrorMessage)errors[0];
            Assert.Equal(dalreNorNetworkStatus.Error, e.status);
            Assert.Equal("icq_badpassword", e.ErrorString);
            Assert.False(Online());
        }

        [Fact]
        public void ContactListComesFromTheServer()
        {
            ConnectPlugin();
            ContactItem ci = Contact("1002");
            ci.options["GroupName"] = "Friends";
            plugin.SaveContact(ci);
            // The buddy must be in the server list before disconnecting, otherwise there is
            // nothing to load back.
            Assert.True(Wait(() => ((IcqPlugin)plugin).ic.ssi_items.Find("1002", icqSSIType.Buddy) != null));
            plugin.SrvDisconnect(true, string.Empty);
            // With the local entry gone, the contact can only come back from the server list.
            Global.Contacts.Remove(ci);

            ConnectPlugin();
            ContactItem loaded = Global.Contacts.Find("1002", "ICQ");
            Assert.NotNull(loaded);
            Assert.Equal("Friends", loaded.options["GroupName"]);
            Assert.Equal(bool.FalseString, loaded.options["AutoAdded"]);
        }

        [Fact]
        public void ContactPresenceShows()
        {
            // Added before login, so 1002 is already in the list when the plugin connects.
            Contact("1002");
            ConnectPlugin();
            StartPeer();
            Assert.True(Wait(() => presence.Contains("1002 Online")));
            ((icqClient)peer).SendStatus(dalreNorProtocolStatus.NA);
            Assert.True(Wait(() => presence.Contains("1002 NA")));
            ((icqClient)peer).SrvDisconnect(true);
            Assert.True(Wait(() => Sees("1002", dalreNorProtocolStatus.Offline)));
        }

        [Fact]
        public void AddedContactIsToldAndWatched()
        {
            ConnectPlugin();
            StartPeer();
            Global.NotifyQueue.onAddContact(Contact("1002"));
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.AUTHORIZATION, Global.Config.GetLangValue("[plug.icq]youwereadded"))));
            Assert.True(Wait(() => presence.Contains("1002 Online")));
        }

        [Fact]
        public void MessagesGoBothWaysUtf8ByCapability()
        {
            ContactItem ci = Contact("1002");
            ConnectPlugin();
            StartPeer();
            // Waits until the plugin has seen the peer's capability. Only then is the message
            // below sent, so the send goes by that capability.
            Assert.True(Wait(() => ci.nsave["CapsList"].Contains(((IcqPlugin)plugin).ic.capabilities_def[11])));

            dalreNorMessage msg = new dalreNorMessage();
            msg.tomsg = ci;
            msg.msgtext = "日本 hello";
            msg.direction = dalreNorMessageDirection.Outgoing;
            Global.NotifyQueue.onSendingMessage(msg);
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.ChatMessage, "日本 hello")));

            ((icqClient)peer).SendMessage("1001", "back", false);
            Assert.True(Wait(() => Got(dalreNorMessageType.ChatMessage, "back")));
            Assert.Equal("1002", Find(received, dalreNorMessageType.ChatMessage, "back").frommsg.ID);
        }

        [Fact]
        public void MessageToOfflineAccountWaitsForItsLogin()
        {
            ConnectPlugin();
            dalreNorMessage msg = new dalreNorMessage();
            msg.tomsg = Contact("1002");
            msg.msgtext = "while you were out";
            Global.NotifyQueue.onSendingMessage(msg);
            // Lets the message reach the server while 1002 is still offline.
            Thread.Sleep(200);
            StartPeer();
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.ChatMessage, "while you were out")));
        }

        [Fact]
        public void InfoRequestAnswersAsIcqInfo()
        {
            ConnectPlugin();
            plugin.RequestInfo(Contact("1002"));
            Assert.True(Wait(() => Got(dalreNorMessageType.ICQInfo, "1002")));
            dalreNorMessage m = Find(received, dalreNorMessageType.ICQInfo, "1002");
            Assert.Equal("1002", m.info.nickname);
            Assert.Same(m.frommsg, m.info.ci);
        }

        [Fact]
        public void AuthorizationIsAskedGrantedAndDenied()
        {
            ConnectPlugin();
            StartPeer();
            ContactItem ci = Contact("1002");
            plugin.RequestAuth(ci, "let me in");
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.AUTHORIZATION, "let me in")));
            plugin.SendAuthReply(ci, "welcome", true);
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.AUTHORIZATION, Global.Config.GetLangValue("[plug.icq]authgranted") + " welcome")));
            plugin.SendAuthReply(ci, "go away", false);
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.AUTHORIZATION, Global.Config.GetLangValue("[plug.icq]authdenied") + " go away")));
        }

        [Fact]
        public void SavedContactWaitsForAuthorizationThenDeleteLeavesServerList()
        {
            ConnectPlugin();
            StartPeer();
            ContactItem ci = Contact("1002");
            plugin.SaveContact(ci);
            icqClient ic = ((IcqPlugin)plugin).ic;
            Assert.True(Wait(() => ic.ssi_items.Find("1002", icqSSIType.Buddy) != null));
            Assert.Equal(bool.TrueString, ci.options["AuthRequired"]);
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.AUTHORIZATION, Global.Config.GetLangValue("[plug.icq]youwereadded"))));

            ((icqClient)peer).SendAuthReply(Contact("1001"), string.Empty, true);
            Assert.True(Wait(() => ci.options["AuthRequired"] == bool.FalseString));

            plugin.RemoveContact(ci);
            // Checked without waiting: removal drops the entry from the local server list at once.
            Assert.Null(ic.ssi_items.Find("1002", icqSSIType.Buddy));
            // Gives the removal time to reach the server before the disconnect. After
            // reconnecting, the list is reloaded from the server, and the buddy must stay absent.
            Thread.Sleep(200);
            plugin.SrvDisconnect(true, string.Empty);
            ConnectPlugin();
            Assert.Null(ic.ssi_items.Find("1002", icqSSIType.Buddy));
        }

        [Fact]
        public void PrivacyModeHidesFromOthers()
        {
            ConnectPlugin();
            StartPeer();
            Assert.True(Wait(() => Sees("1001", dalreNorProtocolStatus.Online)));
            PrivacyItem(2).PerformClick();
            Assert.True(Wait(() => Sees("1001", dalreNorProtocolStatus.Offline)));
            // The privacy code is kept in the config as a string.
            Assert.Equal("2", Global.Config["icq_privacy_status"]);
            PrivacyItem(1).PerformClick();
            Assert.True(Wait(() => Sees("1001", dalreNorProtocolStatus.Online)));
        }
        [Fact]
        public void RegistrationShowsCaptchaThenSavesNewUin()
        {
            AreaForm form = UseAreaForm();
            IcqMenuItem("[plug.icq]extras").MenuItems[0].PerformClick();
            TextBox tb = Find<TextBox>(form.Area);
            Button btn = Find<Button>(form.Area);
            PictureBox pb = Find<PictureBox>(form.Area);
            tb.Text = "secret1";
            btn.PerformClick();
            // The first click sends the password. The captcha image comes back, and the box is
            // cleared for the captcha entry.
            Assert.True(Wait(() => pb.Image != null));
            Assert.Equal(string.Empty, tb.Text);

            string captcha = server.LastCaptcha;
            tb.Text = captcha;
            btn.PerformClick();
            // A correct captcha replaces the box text with the new UIN. The third click saves it.
            Assert.True(Wait(() => tb.Text != captcha));
            string uin = tb.Text;
            btn.PerformClick();
            Assert.Equal(uin, Global.Config["icq_uin"]);
            Assert.Equal("secret1", Global.Config["icq_password"]);
            // The new account is written to the server's account file with the chosen password.
            Assert.Equal("secret1", new Accounts(accountsFile).GetPassword("icq", uin));
        }

        [Fact]
        public void RegistrationWithWrongCaptchaSaysSo()
        {
            AreaForm form = UseAreaForm();
            IcqMenuItem("[plug.icq]extras").MenuItems[0].PerformClick();
            TextBox tb = Find<TextBox>(form.Area);
            Button btn = Find<Button>(form.Area);
            btn.PerformClick();
            Assert.True(Wait(() => Find<PictureBox>(form.Area).Image != null));
            tb.Text = "wrong";
            // Clicked on a UI thread that owns the form, as in the program: the server's answer,
            // handed over by Invoke, is handled after the click.
            MainWindow.OnUiThread(delegate { IntPtr h = form.Handle; btn.PerformClick(); });
            Label label = Find<Label>(form.Area);
            // The result is ignored. The Assert below reports the actual label text.
            Wait(() => label.Text == Global.Config.GetLangValue("icq_get_uin_error"));
            Assert.Equal(Global.Config.GetLangValue("icq_get_uin_error"), label.Text);
        }

        [Fact]
        public void PasswordChangeRefusesWrongOldOrDifferingEntries()
        {
            ConnectPlugin();
            object chng = Registered("Agent.Plugins.PassChng.PassChngPlugin");
            // Sets the dialog's fields directly, without the dialog itself.
            SetField(chng, "soldpass", "nope");
            SetField(chng, "snewpass1", "newpw1");
            SetField(chng, "snewpass2", "newpw1");
            InBackground(chng, "StartChng");
            Assert.Equal(Global.Config.GetLangValue("[plug.PassChng]wrongoldpass"), PressMessageBox());

            SetField(chng, "soldpass", "pass1");
            SetField(chng, "snewpass2", "other");
            InBackground(chng, "StartChng");
            Assert.Equal(Global.Config.GetLangValue("[plug.PassChng]diffpass"), PressMessageBox());
            // Neither refused attempt changed the stored password.
            Assert.Equal("pass1", new Accounts(accountsFile).GetPassword("icq", "1001"));
        }

        [Fact]
        public void IgnoreListDropsMessagesUntilItemDeleted()
        {
            AreaForm form = UseAreaForm();
            ConnectPlugin();
            StartPeer();
            IcqMenuItem("[plug.icq]privacylists").PerformClick();
            ComboBox cb = Find<ComboBox>(form.Area);
            ListBox lb = Find<ListBox>(form.Area);
            // Index 2 is the list the ignore-list checks below expect.
            cb.SelectedIndex = 2;
            Find<TextBox>(form.Area).Text = "1002";
            Find<Button>(form.Area).PerformClick();
            icqClient ic = ((IcqPlugin)plugin).ic;
            Assert.True(Wait(() => ic.ssi_items.Find("1002", icqSSIType.IgnoreListRecord) != null));

            ((icqClient)peer).SendMessage("1001", "ignored one", false);
            // A dropped message raises no event to wait for, so the test uses a fixed pause.
            Thread.Sleep(300);
            Assert.False(Got(dalreNorMessageType.ChatMessage, "ignored one"));

            // Switching away and back refills the list box from the list.
            cb.SelectedIndex = 0;
            cb.SelectedIndex = 2;
            Assert.Equal(1, lb.Items.Count);
            lb.SelectedIndex = 0;
            lb.ContextMenu.MenuItems[0].PerformClick();
            Assert.Equal(0, lb.Items.Count);
            // Gives the delete time to reach the server before the next message.
            Thread.Sleep(200);
            ((icqClient)peer).SendMessage("1001", "heard one", false);
            Assert.True(Wait(() => Got(dalreNorMessageType.ChatMessage, "heard one")));
        }

        [Fact]
        public void SettingsSavedWithTextInANumberBoxTakeTheDefaultAndTheRest()
        {
            // As the settings screen saves edit boxes typed as text, then rereads the settings.
            string[] keys = { "icq_ka_interval", "icq_ka_timeout", "icq_connect_timeout" };
            foreach (string k in keys) Global.Config[k] = "abc";
            Global.Config["icq_webaware"] = "True";
            Exception e = Record.Exception(() => ((dalreNorConfigControlPlugin)plugin).ReadConfig());
            // The shared config is restored before any assertion, so a failure cannot leak "abc"
            // into later tests.
            foreach (string k in keys) Global.Config[k] = null;
            Global.Config["icq_webaware"] = "False";
            Assert.Null(e);
            icqClient ic = ((IcqPlugin)plugin).ic;
            // All three keys held "abc", so each falls back to its default. The webaware flag,
            // read after them, is still taken.
            Assert.Equal(new int[] { 30, 180, 7 }, new int[] { ic.settings_KA_interval, ic.settings_KA_Timeout, ic.settings_connect_timeout });
            Assert.True(ic.status_webaware);
        }

        [Fact]
        public void XStatusSavedWithNothingSelectedKeepsTheOldOne()
        {
            AreaForm form = UseAreaForm();
            Global.Config["icq_xstatus_value"] = "3";
            ((dalreNorConfigControlPlugin)plugin).ReadConfig();
            IcqMenuItem("[plug.icq]xstatus").PerformClick();
            // -1 means nothing is selected. Saving must then keep the earlier value "3".
            form.Select.SelectedIndex = -1;
            form.CloseSelect(true);
            Assert.Equal("3", Global.Config["icq_xstatus_value"]);
            IcqMenuItem("[plug.icq]xstatus").PerformClick();
            form.CloseSelect(false);
        }

        [Fact]
        public void XStatusPickedReachesContactsWithItsText()
        {
            AreaForm form = UseAreaForm();
            ConnectPlugin();
            StartPeer();
            IcqMenuItem("[plug.icq]xstatus").PerformClick();
            // Picking image code 63 + 5 = 68 saves the value "5", and 1001 is then shown with
            // xStatus "5;".
            form.PickImage(63 + 5);
            form.SelectText.Text = "cold one";
            form.CloseSelect(true);
            Assert.Equal("5", Global.Config["icq_xstatus_value"]);
            Assert.True(Wait(() => Global.Contacts.Find("1001", "ICQ").nsave["xStatus"] == "5;"));

            ((icqClient)peer).Send_XS_Text_Request("1001");
            Assert.True(Wait(() => PeerGot(dalreNorMessageType.XSTATUS, "cold one")));

            ContactItem ci = Contact("1002");
            form.Current = ci;
            // The handler acts on form.Current. It runs in the background because it may show a
            // message box. It is passed a null sender and empty args.
            InBackground(plugin, "request_xtext_Click", null, EventArgs.Empty);
            Assert.True(Wait(() => Got(dalreNorMessageType.XSTATUS, "cold one")));
        }
    }
}
