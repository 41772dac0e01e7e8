using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Agent.Interface;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using Microsoft.WindowsCE.Forms;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The main window's jobs, each through gsForm's own handlers on a window started as the
    /// program starts it, with the ICQ plugin from build/Plugins owning the stored contacts.
    /// </summary>
    public class InterfaceTests : IClassFixture<AppFolder>, IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance, so each test gets its own contacts file and history
        /// files. Dispose deletes the whole folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agent-iface-" + Guid.NewGuid().ToString("N"));
        private readonly string cdb;
        private MainWindow w;

        public InterfaceTests()
        {
            Directory.CreateDirectory(dir);
            cdb = Path.Combine(dir, "contacts.cdb");
            // Stored contacts: two ICQ contacts in group "Friends", one outside any group.
            ContactList2 store = new ContactList2();
            store.Add(Contact("111", "Alice", "Friends"));
            store.Add(Contact("222", "Bob", "Friends"));
            store.Add(Contact("333", "Carol", ""));
            // The list is on disk before any window exists, because Start passes this path to
            // MainWindow.
            store.Save(cdb, true);

            // The settings below are written after Init and before any Start. Every test begins
            // from these values and can change them before calling Start.
            AppFolder.Init();
            // History files go to the test's folder ("\tmp\..." is taken as absolute).
            Global.Config.settings_HistoryPath = dir.Replace('/', '\\');
            // With both a uin and a password set, Start opens the contact list rather than the
            // wizard. The wizard tests clear one of them to get the wizard.
            Global.Config["icq_uin"] = "999";
            Global.Config["icq_password"] = "pw";
            Global.Config["interface_disablegroups"] = "False";
            Global.Config["interface_hideoffline"] = "False";
            Global.Config["interface_show_tray_icon"] = "False";
            Global.Config["interface_disableallnotify"] = "False";
        }

        private static ContactItem Contact(string id, string name, string group)
        {
            ContactItem ci = new ContactItem();
            ci.ID = id;
            ci.DisplayName = name;
            ci.options["Proto"] = "ICQ";
            // An empty group name leaves GroupName unset rather than empty. Carol's node then sits
            // at the tree's top level, which the first test checks.
            if (group != "") ci.options["GroupName"] = group;
            return ci;
        }

        private void Start()
        {
            // The window is built here and not in the constructor, so a test's own Config changes
            // are in place when it starts.
            w = new MainWindow(cdb);
        }

        public void Dispose()
        {
            // The window goes before the folder that holds its contacts file.
            if (w != null) w.Dispose();
            Directory.Delete(dir, true);
        }

        private fenlerenViewTreeNode Node(string name)
        {
            ContactItem ci = Find(name);
            // Throws NullReferenceException when no contact has this name, because Find then
            // returns null.
            return ((ContactIFace)ci["interface"]).node;
        }

        private static ContactItem Find(string name)
        {
            // The first contact with this DisplayName wins. The result is null when there is none.
            foreach (ContactItem ci in Global.Contacts.Items.Values)
                if (ci.DisplayName == name) return ci;
            return null;
        }

        private GroupNode Group(string name)
        {
            // Assert.Null(Group(...)) relies on this lookup giving null for a name that is not a
            // group.
            return (GroupNode)Global.Contacts.Groups[name];
        }

        private void Select(string name)
        {
            w.Run(delegate { w.Form.treeView.SelectedNode = Node(name); });
        }

        private void Menu(string field)
        {
            // Menu handlers are found by the field name plus "_Click" and get the menu item itself
            // as sender, as WinForms event wiring passes it.
            w.Call(field + "_Click", w.Field(field), EventArgs.Empty);
        }

        private void TypeInDialog(string text)
        {
            // The add-contact, rename and create-group dialogs all take their text from this one
            // box; INTF_OK then commits it.
            w.Run(delegate { ((TextBox)w.Field("cTextBox")).Text = text; });
        }

        private fenlerenTabItem TabOf(string name)
        {
            return ((ContactIFace)Find(name)["interface"]).tb;
        }

        /// <summary>
        /// The ICQ plugin reports its own status Online, as it does after logging in.
        /// </summary>
        private void GoOnline()
        {
            dalreNorProtocolStatusMessage online = new dalreNorProtocolStatusMessage();
            online.status = dalreNorProtocolState.ChangeLocalStatus;
            online.data = dalreNorProtocolStatus.Online;
            online.protocol = "ICQ";
            Global.NotifyQueue.onProtocolNotify(online);
        }

        private dalreNorMessage Incoming(string name, string text)
        {
            dalreNorMessage msg = new dalreNorMessage();
            msg.frommsg = Find(name);
            msg.tomsg = msg.frommsg;
            msg.msgtext = text;
            msg.msgtime = "12:00";
            return msg;
        }

        [Fact]
        public void MainWindowShowsTheStoredContactsInTheirGroups()
        {
            Start();
            Assert.Equal("Normal", w.Status);
            // The first tab holds the contact tree as its only control. Chat tabs are added after
            // it, so a window with no chats has Count 1.
            Assert.Same(w.Form.treeView, w.Form.tabControl[0].Controls[0]);
            Assert.Equal(3, Global.Contacts.Count);
            Assert.Same(Group("Friends").tn, ((ContactIFace)Find("Alice")["interface"]).group);
            Assert.Contains(Node("Carol"), ToList(w.Form.treeView.Nodes));
            // Worked counter: no contact is online yet and Friends has two members, so the text
            // reads "(0/2)".
            Assert.Equal("<b>Friends</b> (0/2)", Group("Friends").tn.Text);
        }

        private static System.Collections.Generic.List<fenlerenViewTreeNode> ToList(fenlerenViewTreeNodesCollection nodes)
        {
            System.Collections.Generic.List<fenlerenViewTreeNode> res = new System.Collections.Generic.List<fenlerenViewTreeNode>();
            for (int i = 0; i < nodes.Count; i++) res.Add(nodes[i]);
            return res;
        }

        [Fact]
        public void WizardStoresEmailAccountAsMmpAndNumberAsIcqThenShowsList()
        {
            // No uin and an empty account list mean no stored account, so the window opens on the
            // splash screen with the wizard.
            Global.Config["icq_uin"] = "";
            Global.Config["mmp_uin"] = "";
            Global.Config["accounts_list"] = "";
            Global.Config["account_lastvalue"] = null;
            Start();
            Assert.Equal("SplashScreen", w.Status);
            Assert.False(w.Form.tabControl.Visible);

            Hashtable c = (Hashtable)w.Field("wizard_controls");
            w.Run(delegate
            {
                ((ComboBox)c["cb_accounts"]).Text = "me@mail.ru";
                ((TextBox)c["tb_password"]).Text = "mailpass";
                ((CheckBox)c["chb_savepass"]).Checked = false;
            });
            w.Call("item_wizard_next_Click", c["menu_prev"], EventArgs.Empty);
            // The password not to be saved is not stored, but Back still shows it for this session.
            Assert.Null(Global.Config["account_me@mail.ru_password"]);
            w.Call("item_wizard_prev_Click", c["menu_prev"], EventArgs.Empty);
            Assert.Equal("mailpass", ((TextBox)c["tb_password"]).Text);
            w.Call("item_wizard_next_Click", c["menu_prev"], EventArgs.Empty);
            // The label changing to "icq: " shows the wizard moved on to the second account.
            Assert.Equal("icq: ", ((Label)c["label1"]).Text);
            w.Run(delegate
            {
                ((ComboBox)c["cb_accounts"]).Text = "123456";
                ((TextBox)c["tb_password"]).Text = "icqpass";
            });
            w.Call("item_wizard_next_Click", c["menu_prev"], EventArgs.Empty);

            Assert.Equal("me@mail.ru", Global.Config["mmp_uin"]);
            Assert.Equal("mailpass", Global.Config["mmp_password"]);
            Assert.Equal("123456", Global.Config["icq_uin"]);
            Assert.Equal("icqpass", Global.Config["icq_password"]);
            // The second account's checkbox was left as it was, so its password is also stored
            // under its own account key.
            Assert.Equal("icqpass", Global.Config["account_123456_password"]);
            Assert.Null(Global.Config["account_me@mail.ru_password"]);
            // Accounts are joined with '|' in the order they were entered.
            Assert.Equal("me@mail.ru|123456", Global.Config["accounts_list"]);
            Assert.Equal("Normal", w.Status);
            Assert.True(w.Form.tabControl.Visible);
            // The protocol plugins now log in with the accounts the wizard saved.
            Assert.Equal("123456", ((Agent.Plugins.Icq.IcqPlugin)Global.InstalledProtocols["ICQ"]).ic.loginUIN);
            Assert.Equal("me@mail.ru", ((Agent.Plugins.MMP.MMPPlugin)Global.InstalledProtocols["MMP"]).mc._username);
        }

        [Fact]
        public void WizardKeepsTheAccountWhenItsDeleteIsRefused()
        {
            // A uin without a password still shows the wizard.
            Global.Config["icq_uin"] = "123456";
            Global.Config["icq_password"] = "";
            Global.Config["mmp_uin"] = "";
            Global.Config["accounts_list"] = "123456";
            Start();
            Hashtable c = (Hashtable)w.Field("wizard_controls");
            ComboBox cb = (ComboBox)c["cb_accounts"];
            w.Run(delegate { cb.SelectedIndex = 0; });
            // Clearing the text of a chosen account counts as a request to delete it, which is
            // asked first.
            w.Run(delegate { cb.Text = ""; });
            // The answer is set before the call that shows the question; Answered then holds the
            // question's text.
            w.Answer(DialogResult.No);
            w.Call("item_wizard_next_Click", c["menu_prev"], EventArgs.Empty);
            Assert.StartsWith("Удалить данные аккаунта 123456", w.Answered);
            Assert.Equal("123456", Global.Config["icq_uin"]);
            Assert.Equal("123456", (string)cb.Items[0]);
        }

        [Fact]
        public void WizardProxyBoxesFollowTheNoProxyBoxAndReachTheIcqKeys()
        {
            Global.Config["icq_uin"] = "";
            Global.Config["mmp_uin"] = "";
            Start();
            Hashtable c = (Hashtable)w.Field("wizard_controls");
            w.Run(delegate
            {
                ((ComboBox)c["cb_accounts"]).Text = "123456";
                ((CheckBox)c["chb_useproxy"]).Checked = false;
                ((TextBox)c["tb_proxyaddr"]).Text = "127.0.0.1";
                ((TextBox)c["tb_proxyport"]).Text = "1080";
            });
            Assert.True(((TextBox)c["tb_proxyaddr"]).Enabled);
            w.Call("item_wizard_next_Click", c["menu_prev"], EventArgs.Empty);
            Assert.Equal("True", Global.Config["icq_connectviaproxy"]);
            Assert.Equal("127.0.0.1", Global.Config["icq_proxy_address"]);
            Assert.Equal("1080", Global.Config["icq_proxy_port"]);
        }

        [Fact]
        public void FilterOnEnterKeepsOnlyMatchingContacts()
        {
            Global.Config["interface_disablegroups"] = "True";
            Start();
            TextBox filter = (TextBox)w.Field("FilterTextBox");
            w.Run(delegate { filter.Text = "bo"; });
            // The filter applies on Return. "bo" matches "Bob", so matching ignores case.
            w.Call("FilterTB_KeyUp", filter, new KeyEventArgs(Keys.Return));
            Assert.Equal("bo", w.Form.treeView.NodeFilter);
            Assert.True(Node("Bob").Visible);
            Assert.False(Node("Alice").Visible);
        }

        [Fact]
        public void HideOfflineFromMenuTogglesContactsInAndOutsideGroupsAndIsStored()
        {
            // Hidden at load, as by the settings screen; the menu shows them all again, then
            // hides the offline ones.
            Global.Config["interface_hideoffline"] = "True";
            Start();
            // Set directly, with no status event, so the next hide-offline pass treats Bob as
            // online.
            Find("Bob").status = dalreNorProtocolStatus.Online;
            GSMenuItem item = new GSMenuItem();
            // Tag 1 selects the hide-offline entry of the settings menu, and Tag 2 selects About.
            // Each click flips the stored value.
            item.Tag = 1;
            w.Call("SettingsMenuClick", item, EventArgs.Empty);
            Assert.Equal("False", Global.Config["interface_hideoffline"]);
            foreach (string name in new string[] { "Alice", "Bob", "Carol" })
                Assert.True(Node(name).Visible, name);
            w.Call("SettingsMenuClick", item, EventArgs.Empty);
            Assert.Equal("True", Global.Config["interface_hideoffline"]);
            Assert.False(Node("Alice").Visible);
            Assert.False(Node("Carol").Visible);
            Assert.True(Node("Bob").Visible);
            Assert.False(((ContactIFace)Find("Alice")["interface"]).Visible);
        }

        [Fact]
        public void AddContactStoresItAndSavesTheList()
        {
            Start();
            w.Call("AddContactMI_Click", null, EventArgs.Empty);
            Assert.Equal("AddContact", w.Status);
            TypeInDialog("4444");
            w.Run(delegate { ((ComboBox)w.Field("proto")).Text = "ICQ"; });
            w.Button("INTF_OK");
            Assert.NotNull(Global.Contacts.Find("4444", "ICQ"));
            Assert.Equal("Normal", w.Status);
            // The contacts file is UTF-16, hence Encoding.Unicode. It is written as soon as the
            // contact is added.
            Assert.Contains("ID=4444", Encoding.Unicode.GetString(File.ReadAllBytes(cdb)));
        }

        [Fact]
        public void AddContactRefusesAnIcqIdThatIsNotANumber()
        {
            Start();
            w.Call("AddContactMI_Click", null, EventArgs.Empty);
            TypeInDialog("abc");
            w.Run(delegate { ((ComboBox)w.Field("proto")).Text = "ICQ"; });
            // OK dismisses the bad-uin message; the dialog stays open in AddContact.
            w.Answer(DialogResult.OK);
            w.Button("INTF_OK");
            Assert.Equal(Global.Config.GetLangValue("[sys]baduin"), w.Answered);
            Assert.Null(Global.Contacts.Find("abc", "ICQ"));
            Assert.Equal("AddContact", w.Status);
        }

        [Fact]
        public void RenameContactChangesItsNameAndNode()
        {
            Start();
            Select("Carol");
            Menu("RenameMI");
            Assert.Equal("RenameContact", w.Status);
            TypeInDialog("Caroline");
            w.Button("INTF_OK");
            Assert.NotNull(Find("Caroline"));
            Assert.Equal("Caroline", Node("Caroline").Text);
        }

        [Fact]
        public void RenameGroupRenamesNodeGroupAndMembers()
        {
            Start();
            w.Run(delegate { w.Form.treeView.SelectedNode = Group("Friends").tn; });
            Menu("RenameMI");
            Assert.Equal("RenameGroup", w.Status);
            TypeInDialog("Pals");
            w.Button("INTF_OK");
            // After the rename the group text has no "(n/m)" counter. It reappears only when a
            // status change recounts the group.
            Assert.Equal("<b>Pals</b>", Group("Pals").tn.Text);
            Assert.Null(Group("Friends"));
            Assert.Equal("Pals", Find("Alice").options["GroupName"]);
        }

        [Fact]
        public void DeleteContactRemovesItAfterConfirmation()
        {
            Start();
            Select("Carol");
            fenlerenViewTreeNode node = Node("Carol");
            w.Answer(DialogResult.Yes);
            Menu("DeleteMI");
            Assert.Null(Find("Carol"));
            Assert.DoesNotContain(node, ToList(w.Form.treeView.Nodes));
        }

        [Fact]
        public void CreateGroupAddsItToTreeAndGroups()
        {
            Start();
            w.Call("CreateGroupMI_Click", null, EventArgs.Empty);
            Assert.Equal("AddGroup", w.Status);
            TypeInDialog("Work");
            w.Button("INTF_OK");
            Assert.NotNull(Group("Work"));
            Assert.Contains(Group("Work").tn, ToList(w.Form.treeView.Nodes));
            Assert.Equal("Normal", w.Status);
        }

        [Fact]
        public void MoveToGroupPutsContactUnderGroupAndCountsIt()
        {
            Start();
            Select("Carol");
            GSMenuItem item = new GSMenuItem();
            item.Tag = "Friends";
            w.Call("MoveToGroupMenuClick", item, EventArgs.Empty);
            ContactItem carol = Find("Carol");
            Assert.Equal("Friends", carol.options["GroupName"]);
            Assert.Same(Group("Friends"), ((ContactIFace)carol["interface"]).group_node);
            // A status change recounts the group the contact is now in: online/total.
            carol.status = dalreNorProtocolStatus.Online;
            w.Call("changeContactStatus", carol);
            // Worked counter: Carol is online while Alice and Bob are not, and the group now has
            // three members, so it reads "(1/3)".
            Assert.Equal("<b>Friends</b> (1/3)", Group("Friends").tn.Text);
        }

        [Fact]
        public void StatusChangesShowTheBirthdayAndAuthMarksOnce()
        {
            Start();
            ContactItem bob = Find("Bob");
            bob.nsave["STATUS_BIRTHDAY"] = "True";
            bob.options["AuthRequired"] = "True";
            bob.status = dalreNorProtocolStatus.Online;
            w.Call("changeContactStatus", bob);
            bob.status = dalreNorProtocolStatus.Away;
            w.Call("changeContactStatus", bob);
            // Two status changes in a row still leave each mark in the text once.
            Assert.Equal("*IMG12,6 *IMG14,6", Node("Bob").BeforeText);
        }

        [Fact]
        public void ChatTabOpensByDoubleClickEnterAndMenuInDefaultDialog()
        {
            Start();
            // A double-click below the last contact hits no node: the first click clears the
            // selection, and nothing opens.
            Select("Alice");
            // y = Height - 2 lies below the third and last node, so the click hits nothing.
            MouseEventArgs below = new MouseEventArgs(MouseButtons.Left, 1, 5, w.Form.treeView.Height - 2, 0);
            w.Run(delegate
            {
                // The protected handlers are called in the order the control gets them: the
                // mouse-down clears the selection, and the double-click then finds nothing to
                // open.
                typeof(fenlerenView).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w.Form.treeView, new object[] { below });
                typeof(fenlerenView).GetMethod("OnMouseDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w.Form.treeView, new object[] { below });
            });
            Assert.Null(w.Form.treeView.SelectedNode);
            Assert.Equal(1, w.Form.tabControl.Count);

            Select("Alice");
            w.Call("treeView_OnDoubleClick", w.Form.treeView, null);
            Assert.Same(Find("Alice"), w.Form.tabControl.Selected.Tag);
            Assert.IsType<fenlerenDefaultDialog>(((ContactIFace)Find("Alice")["interface"]).dialog.messagelog);

            // The tree tab is brought back first so the next selection and key press reach the
            // tree.
            w.Run(delegate { w.Form.tabControl.SelectedIndex = 0; });
            Select("Bob");
            w.Call("treeView_KeyUp", w.Form.treeView, new KeyEventArgs(Keys.Return));
            Assert.Same(Find("Bob"), w.Form.tabControl.Selected.Tag);

            w.Run(delegate { w.Form.tabControl.SelectedIndex = 0; });
            Select("Carol");
            Menu("SendMessageMI");
            Assert.Same(Find("Carol"), w.Form.tabControl.Selected.Tag);
            // The tree tab plus one chat tab each for Alice, Bob and Carol.
            Assert.Equal(4, w.Form.tabControl.Count);
        }

        [Fact]
        public void SendMessageGoesOutAndShowsInTheTab()
        {
            Start();
            ArrayList sent = new ArrayList();
            Global.NotifyQueue.OnOutgoingMessage += delegate(object m) { sent.Add(m); };
            Select("Alice");
            w.Call("treeView_OnDoubleClick", w.Form.treeView, null);
            ContactIFace iface = (ContactIFace)Find("Alice")["interface"];
            w.Run(delegate { iface.stb.Text = "hello"; });
            w.Call("sendMsgTabButton_Click", null, EventArgs.Empty);

            dalreNorMessage msg = (dalreNorMessage)Assert.Single(sent);
            Assert.Equal("hello", msg.msgtext);
            Assert.Same(Find("Alice"), msg.tomsg);
            Assert.Equal("", iface.stb.Text);
            fenlerenView view = (fenlerenView)iface.dialog.messagelog.getControl();
            Assert.Equal(1, view.items.Count);
            Assert.True(msg.InterfaceShow);
        }

        [Fact]
        public void IncomingMessageOpensAndMarksItsTabAndShowsTheNotification()
        {
            Start();
            GoOnline();
            // The window is deactivated before the message comes in. The test then expects the
            // notification, and the selected tab stays at 0.
            w.Call("gsForm_Deactivate", w.Form, EventArgs.Empty);
            dalreNorMessage msg = Incoming("Bob", "hi there");
            // A protocol thread delivers it.
            Thread t = new Thread(delegate() { Global.NotifyQueue.onReceiveMessage(msg); });
            t.Start();
            // Joined before Pump, so the delivery has finished when the window's pending work
            // runs.
            t.Join();
            w.Pump();

            fenlerenTabItem tab = TabOf("Bob");
            Assert.NotNull(tab);
            Assert.Equal(0, w.Form.tabControl.SelectedIndex);
            Assert.True(tab.FlashEnable);
            Assert.Equal(46, tab.ImageIndex);
            Assert.Equal("True", Find("Bob").nsave["Unread"]);
            Notification n = (Notification)w.Field("shell_notify");
            Assert.True(n.Visible);
            Assert.Contains("hi there", n.Text);
        }

        [Fact]
        public void NotificationReplyLinkBringsTheContactsTabForward()
        {
            Start();
            GoOnline();
            w.Call("gsForm_Deactivate", w.Form, EventArgs.Empty);
            // Two messages from one contact. The balloon and Bob's tab are shared, so the tab
            // count stays the same after the reply.
            w.Call("receiveMessage", Incoming("Bob", "one"));
            w.Call("receiveMessage", Incoming("Bob", "two"));
            Notification n = (Notification)w.Field("shell_notify");
            int tabs = w.Form.tabControl.Count;

            // The balloon's link for the sender (its FullID) is clicked.
            w.Run(delegate
            {
                Button reply = null;
                // The reply link is the Button tagged with the sender's FullID on any open form.
                // If none is found, reply stays null and PerformClick throws.
                foreach (Form f in Application.OpenForms)
                    foreach (Control c in f.Controls)
                        if (c is Button && (string)c.Tag == Find("Bob").FullID) reply = (Button)c;
                reply.PerformClick();
            });

            Assert.Same(TabOf("Bob"), w.Form.tabControl.Selected);
            Assert.False(n.Visible);
            Assert.Null(w.Field("shell_notify"));
            Assert.Equal(tabs, w.Form.tabControl.Count);
        }

        [Fact]
        public void CloseTabRemovesTheChatTab()
        {
            Start();
            Select("Alice");
            w.Call("treeView_OnDoubleClick", w.Form.treeView, null);
            Assert.Equal(2, w.Form.tabControl.Count);
            w.Button("INTF_CLOSEWIN");
            Assert.Equal(1, w.Form.tabControl.Count);
            Assert.Null(TabOf("Alice"));
            // Closing a chat tab goes back to the contact list tab at index 0.
            Assert.Equal(0, w.Form.tabControl.SelectedIndex);
        }

        [Fact]
        public void CopyAndPasteMoveTextBetweenInputBoxes()
        {
            Start();
            Select("Alice");
            w.Call("treeView_OnDoubleClick", w.Form.treeView, null);
            ContactIFace alice = (ContactIFace)Find("Alice")["interface"];
            w.Run(delegate { alice.stb.Text = "copy me"; alice.stb.SelectAll(); });
            w.Button("INTF_COPY");
            Assert.Equal("copy me", fenlerenClipboard.Text);

            w.Run(delegate { w.Form.tabControl.SelectedIndex = 0; });
            Select("Bob");
            w.Call("treeView_OnDoubleClick", w.Form.treeView, null);
            w.Button("INTF_PASTE");
            Assert.Equal("copy me", ((ContactIFace)Find("Bob")["interface"]).stb.Text);
        }

        [Fact]
        public void AboutOpensFromSettingsMenuAndCloses()
        {
            Start();
            GSMenuItem item = new GSMenuItem();
            item.Tag = 2;
            w.Call("SettingsMenuClick", item, EventArgs.Empty);
            Assert.Equal("About", w.Status);
            Assert.False(w.Form.tabControl.Visible);
            w.Button("INTF_CLOSEWIN");
            Assert.Equal("Normal", w.Status);
            Assert.True(w.Form.tabControl.Visible);
        }

        [Fact]
        public void ExitAfterConfirmationSavesTheContactList()
        {
            Start();
            // Changed in memory only. The file shows it only if exit writes the list.
            Find("Carol").DisplayName = "Renamed before exit";
            w.Answer(DialogResult.Yes);
            w.Button("INTF_CLOSEWIN");
            // Either a disposed or a hidden form passes as closed.
            Assert.True(w.Form.IsDisposed || !w.Form.Visible);
            Assert.Contains("Renamed before exit", Encoding.Unicode.GetString(File.ReadAllBytes(cdb)));
        }

        [Fact]
        public void TrayIconOptionShowsIconThatBringsWindowForward()
        {
            Global.Config["interface_show_tray_icon"] = "True";
            Start();
            // notifyIcon exists only because interface_show_tray_icon is "True" here.
            object icon = w.Field("notifyIcon");
            Assert.NotNull(icon);
            w.Call("notifyIcon_Click", icon, EventArgs.Empty);
            Assert.True(w.Form.Visible);
        }
    }
}
