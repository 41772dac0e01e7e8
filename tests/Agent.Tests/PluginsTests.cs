using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using dalreNor.CfgView;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using OpenNETCF.Net;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The settings screen and the seven built-in plugins, as gsForm_Load registers them, on a
    /// main window started as the program starts it. History goes to a folder of its own under
    /// build/ (settings_HistoryPath is relative to the program's folder).
    /// </summary>
    public class PluginsTests : IClassFixture<AppFolder>, IDisposable
    {
        /// <summary>
        /// Unique names keep test runs from sharing a contact file or a history folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agent-plugins-" + Guid.NewGuid().ToString("N"));
        private readonly string histName = "History-" + Guid.NewGuid().ToString("N");
        private readonly string cdb;
        private readonly string disabled;
        private readonly string config = Path.Combine(AppFolder.Dir, "MobileAgent.config");
        private readonly byte[] saved;
        private readonly Hashtable keys = new Hashtable();
        private MainWindow w;
        private readonly ArrayList sent = ArrayList.Synchronized(new ArrayList());
        private readonly ArrayList shown = ArrayList.Synchronized(new ArrayList());

        public PluginsTests()
        {
            Directory.CreateDirectory(dir);
            cdb = Path.Combine(dir, "contacts.cdb");
            // 111 is an ordinary contact. 777 and 778 are marked AutoAdded, which is what makes
            // AntiSpam hold back their messages.
            ContactList2 store = new ContactList2();
            store.Add(Contact("111", "Alice", false));
            store.Add(Contact("777", "Spammer", true));
            store.Add(Contact("778", "Friendly", true));
            store.Save(cdb, true);

            AppFolder.Init();
            // OK on the settings screen saves the program's config; the file is put back after.
            saved = File.Exists(config) ? File.ReadAllBytes(config) : null;
            disabled = Global.Config.settings_disabledplugins;
            // Settings the tests change are put back for the test classes that run after.
            foreach (string key in new string[] { "icq_password", "interface_columnscount", "interface_view_pck_stat", "interface_disableallnotify", "interface_disable_all_sound", "vibration_enabled", "plug_antispam_enable" })
                if (Global.Config[key] != null) keys[key] = Global.Config[key];
            // This is resolved against the program's folder, which is where Dispose looks for it.
            Global.Config.settings_HistoryPath = histName;
            Global.Config["icq_uin"] = "999";
            Global.Config["icq_password"] = "pw";
            Global.Config["icq_autoconnect"] = "False";
            Global.Config["interface_disablegroups"] = "True";
            Global.Config["interface_disableallnotify"] = "False";
            Global.Config["interface_disable_all_sound"] = "False";
            Global.Config["vibration_enabled"] = "True";
            Global.Config["plug_antispam_enable"] = "True";
            // This word appears in the question AntiSpam sends and is the answer it accepts.
            Global.Config["plug_antispam_authreply"] = "antispam";
            Global.Config["history_writehistory"] = "True";
            Global.Config["history_loadlastmsg"] = "True";
            // Ten is enough for the two-line replay test to get both lines back.
            Global.Config["history_loadlastmsgcount"] = "10";
            Global.Config["history_openwith"] = "";
            Global.Config["history_utf8history"] = "False";
        }

        private static ContactItem Contact(string id, string name, bool auto)
        {
            ContactItem ci = new ContactItem();
            ci.ID = id;
            ci.DisplayName = name;
            ci.options["Proto"] = "ICQ";
            if (auto) ci.options["AutoAdded"] = "True";
            return ci;
        }

        private void Start()
        {
            w = new MainWindow(cdb);
            // The handlers are attached after the window is built. Both lists are synchronized
            // because delivery can raise these events off the window's thread.
            Global.NotifyQueue.OnOutgoingMessage += delegate(object m) { sent.Add(m); };
            Global.NotifyQueue.OnReceiveMessage += delegate(object m) { shown.Add(m); };
        }

        public void Dispose()
        {
            // w is null when a test never called Start.
            if (w != null) w.Dispose();
            Global.Config.settings_disabledplugins = disabled;
            Global.Config.settings_HistoryPath = "History";
            foreach (DictionaryEntry k in keys) Global.Config[(string)k.Key] = (string)k.Value;
            string hist = Path.Combine(AppFolder.Dir, histName);
            // The folder exists only if some message was written to history.
            if (Directory.Exists(hist)) Directory.Delete(hist, true);
            Directory.Delete(dir, true);
            if (saved != null) File.WriteAllBytes(config, saved);
        }

        private static object Plugin(string name)
        {
            // The key is the full type name: "AntiSpam" gives
            // "Agent.Plugins.AntiSpam.AntiSpamPlugin". A plugin that was not loaded gives null.
            return Global.Plugins._plugins["Agent.Plugins." + name + "." + name + "Plugin"];
        }

        private static object Get(object o, string field)
        {
            // Only fields declared on the object's runtime type, or public inherited ones, are
            // found. Private fields of a base class are not.
            return o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(o);
        }

        private static object Invoke(object o, string method, params object[] args)
        {
            // GetMethod throws AmbiguousMatchException if the name is overloaded.
            return o.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(o, args);
        }

        private static ContactItem Find(string id)
        {
            foreach (ContactItem ci in Global.Contacts.Items.Values)
                if (ci.ID == id) return ci;
            return null;
        }

        /// <summary>A message from a contact as a protocol thread delivers it.</summary>
        private void Incoming(string id, string text)
        {
            dalreNorMessage msg = new dalreNorMessage();
            msg.frommsg = Find(id);
            msg.tomsg = msg.frommsg;
            msg.msgtext = text;
            msg.msgtime = "12:00";
            // The message is delivered and joined on another thread. Only after that does Pump run
            // the window's queue, so asserts see what the delivery caused.
            Thread t = new Thread(delegate() { Global.NotifyQueue.onIncomingMessage(msg); });
            t.Start();
            t.Join();
            w.Pump();
        }

        private ContactIFace OpenChat(string id)
        {
            w.Run(delegate { w.Form.treeView.SelectedNode = ((ContactIFace)Find(id)["interface"]).node; });
            w.Call("treeView_OnDoubleClick", w.Form.treeView, null);
            return (ContactIFace)Find(id)["interface"];
        }

        private void Send(ContactIFace iface, string text)
        {
            w.Run(delegate { iface.stb.Text = text; });
            w.Call("sendMsgTabButton_Click", null, EventArgs.Empty);
        }

        private static int Lines(ContactIFace iface)
        {
            return ((fenlerenView)iface.dialog.messagelog.getControl()).items.Count;
        }

        private void OpenSettings()
        {
            GSMenuItem item = new GSMenuItem();
            item.Tag = 0;
            w.Call("SettingsMenuClick", item, EventArgs.Empty);
            Assert.Equal("Settings", w.Status);
        }

        private ConfigView Settings
        {
            get { return (ConfigView)w.Field("cfview"); }
        }

        /// <summary>
        /// Shows the section holding the row of that key, and opens its editor as a tap on the
        /// row's control does.
        /// </summary>
        private fenlerenViewTreeSettingsData Edit(string key)
        {
            fenlerenViewTreeSettingsData found = null;
            w.Run(delegate
            {
                Hashtable sections = (Hashtable)Get(Settings, "sections");
                foreach (DictionaryEntry s in sections)
                {
                    fenlerenViewTreeNodesCollection groups = ((fenlerenViewNodeCollection)s.Value).Values;
                    for (int j = 0; j < groups.Count; j++)
                        for (int i = 0; i < groups[j].Nodes.Count && found == null; i++)
                        {
                            fenlerenViewTreeSettingsData dt = (fenlerenViewTreeSettingsData)groups[j].Nodes[i].Tag;
                            // A row whose first value is "!" keeps its key at index 4; other rows
                            // keep it at index 1.
                            if (dt.value[dt.value[0] == "!" ? 4 : 1] != key) continue;
                            found = dt;
                            // The combo box has to show the row's section before its editor opens,
                            // or the editor belongs to a tree that is not displayed.
                            Settings.cbSettings.Text = (string)s.Key;
                            Invoke(Settings.treeSettings, "OpenControl", dt);
                        }
                }
            });
            Assert.NotNull(found);
            return found;
        }

        private void Type(string text)
        {
            w.Run(delegate
            {
                Settings.treeSettings.Text = text;
                // The text goes into the tree control first; ReadSettings then copies it into the
                // open row's data.
                Settings.treeSettings.ReadSettings();
            });
        }

        /// <summary>Runs a step that asks count Yes/No questions, answering each Yes.</summary>
        private void AnswerYes(int count, MethodInvoker step)
        {
            // The answer is set before the step so its dialogs get it without showing. Afterwards,
            // a non-null Answered proves a question was asked.
            w.Answer(DialogResult.Yes, count);
            step();
            Assert.NotNull(w.Answered);
        }

        [Fact]
        public void SettingsFromTheMenuWriteEditedValuesOnOkAndDropThemOnClose()
        {
            Start();
            OpenSettings();
            string[] names = (string[])new ArrayList(Settings.cbSettings.Items).ToArray(typeof(string));
            Assert.Contains(Global.Config.GetLangValue("[s]mainsettings"), names);
            Assert.Contains(Global.Config.GetLangValue("[plug.antispam]antispamtab"), names);
            Assert.Contains(Global.Config.GetLangValue("[plug.hist]sect"), names);
            Assert.Contains(Global.Config.GetLangValue("[plug.dialer]sectname"), names);

            bool pck = Global.Config.ReadBoolValue("interface_view_pck_stat", false);
            // Opening the editor of a true/false row flips its value, so OK should store the
            // opposite of pck.
            Edit("interface_view_pck_stat");
            Edit("plug_antispam_authreply");
            Type("secret");
            Edit("interface_columnscount");
            Type("1");
            fenlerenViewTreeSettingsData pass = Edit("icq_password");
            Type("newpass");
            w.Button("INTF_OK");

            Assert.Equal("Normal", w.Status);
            // bool.ToString gives "True" or "False", the same form the config holds.
            Assert.Equal((!pck).ToString(), Global.Config["interface_view_pck_stat"]);
            Assert.Equal("secret", Global.Config["plug_antispam_authreply"]);
            // OK makes the plugin read the new value back from the config.
            Assert.Equal("secret", Get(Plugin("AntiSpam"), "_authreply"));
            Assert.Equal("1", Global.Config["interface_columnscount"]);
            Assert.Equal("newpass", Global.Config["icq_password"]);

            OpenSettings();
            Edit("plug_antispam_authreply");
            Type("dropped");
            // Closing without OK leaves the config as the first OK wrote it.
            w.Button("INTF_CLOSEWIN");
            Assert.Equal("Normal", w.Status);
            Assert.Equal("secret", Global.Config["plug_antispam_authreply"]);
        }

        [Fact]
        public void ShortSettingsShowOnlyThePluginsSectionAndWriteOnOk()
        {
            Start();
            w.Run(delegate { w.Form.Short_Settings((dalreNorConfigControlPlugin)Plugin("History")); });
            Assert.Equal("Settings", w.Status);
            // Only the History plugin's section is listed.
            Assert.Equal(new object[] { Global.Config.GetLangValue("[plug.hist]sect") }, new ArrayList(Settings.cbSettings.Items).ToArray());
            Edit("history_loadlastmsgcount");
            Type("3");
            w.Button("INTF_OK");
            Assert.Equal("3", Global.Config["history_loadlastmsgcount"]);
            // The plugin stores the count as an int parsed from the text.
            Assert.Equal(3, Get(Plugin("History"), "_msgcount"));
        }

        [Fact]
        public void AntiSpamHoldsTheFirstMessageUntilTheRightAnswer()
        {
            Start();
            Incoming("778", "hello there");
            // The first message from a held contact is not shown. Only the question goes out,
            // addressed to that contact.
            Assert.Empty(shown);
            dalreNorMessage question = (dalreNorMessage)Assert.Single(sent);
            Assert.Equal("Please, type 'antispam' to pass through my anti-spam filter", question.msgtext);
            Assert.Same(Find("778"), question.tomsg);

            // The answer is a case-sensitive part of the reply.
            Incoming("778", "ok, antispam!");
            Assert.Equal("Thanks, your messages will be delivered.", ((dalreNorMessage)sent[1]).msgtext);
            Assert.Equal("hello there", ((dalreNorMessage)Assert.Single(shown)).msgtext);
            Incoming("778", "second");
            // Once the contact has passed, later messages are shown straight away.
            Assert.Equal(2, shown.Count);
        }

        [Fact]
        public void AntiSpamSendsTheFailTextAndRemovesTheContactOnAWrongAnswer()
        {
            Start();
            Incoming("777", "buy now");
            // An upper-case answer does not match and counts as a wrong answer.
            Incoming("777", "ANTISPAM");
            Assert.Equal("Spamers - must die! :)", ((dalreNorMessage)sent[1]).msgtext);
            Assert.Null(Find("777"));
            Assert.Empty(shown);
        }

        [Fact]
        public void AntiSpamStopRemovesContactsStillHeldBack()
        {
            Start();
            Incoming("777", "buy now");
            Assert.True(Find("777").options.AsBool("AntiSpamBlock"));
            w.Run(delegate { ((dalreNorPlugin)Plugin("AntiSpam")).Stop(); });
            Assert.Null(Find("777"));
            // 778 sent nothing, so it was never held back, and Stop keeps it even though it is
            // AutoAdded.
            Assert.NotNull(Find("778"));
        }

        [Fact]
        public void HistoryLogsEachLineWithItsOffsetAndLengthAndReplaysItInANewTab()
        {
            Start();
            ContactIFace iface = OpenChat("111");
            Send(iface, "hello");
            Incoming("111", "hi there");

            string txt = Path.Combine(Path.Combine(AppFolder.Dir, histName), "111.txt");
            byte[] data = File.ReadAllBytes(txt);
            byte[] idx = File.ReadAllBytes(Path.ChangeExtension(txt, ".idx"));
            // Two lines were written, so there are two 8-byte records, 16 bytes in all.
            Assert.Equal(16, idx.Length);
            // Code page 1251 matches history_utf8history "False". Every line ends in CRLF, so the
            // empty piece after the last one is dropped by RemoveEmptyEntries.
            string[] lines = Encoding.GetEncoding(1251).GetString(data).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < 2; i++)
            {
                // Each index record is 8 bytes: a big-endian 32-bit offset into the .txt, then a
                // big-endian 32-bit length. For example, bytes 00 00 00 1A give offset 26.
                int offset = (idx[i * 8] << 24) | (idx[i * 8 + 1] << 16) | (idx[i * 8 + 2] << 8) | idx[i * 8 + 3];
                int length = (idx[i * 8 + 4] << 24) | (idx[i * 8 + 5] << 16) | (idx[i * 8 + 6] << 8) | idx[i * 8 + 7];
                // The slice includes the line's own CRLF, so offset plus length of one record is
                // where the next line starts.
                Assert.Equal(lines[i] + "\r\n", Encoding.GetEncoding(1251).GetString(data, offset, length));
            }
            // Outgoing lines are marked ">" and incoming ones "<".
            Assert.EndsWith(">hello", lines[0]);
            Assert.EndsWith("<hi there", lines[1]);

            Agent.Plugins.History.History read = new Agent.Plugins.History.History("111");
            Assert.Equal(2, read.Count);
            Assert.Equal(lines[0], read[0]);
            Assert.Equal(lines[1], read[1]);
            // This releases the history files before the tab is closed and the chat reopened.
            read.CloseHistory();

            w.Call("closeTabButton_Click", null, EventArgs.Empty);
            iface = OpenChat("111");
            Assert.Equal(2, Lines(iface));
            // Replaying the two lines into the new tab must not append records. 16 bytes divided
            // by 16 is still 1, as before the tab was closed.
            Assert.Equal(1, File.ReadAllBytes(Path.ChangeExtension(txt, ".idx")).Length / 16);
        }

        [Fact]
        public void HistoryLoadAllKeepsTheLinesHoldingTheInputBoxText()
        {
            // This is set before Start so the plugin reads 1 when it loads.
            Global.Config["history_loadlastmsgcount"] = "1";
            Start();
            ContactIFace iface = OpenChat("111");
            Send(iface, "apple pie");
            Send(iface, "banana");
            Send(iface, "Apple juice");
            w.Call("closeTabButton_Click", null, EventArgs.Empty);
            iface = OpenChat("111");
            // With a count of 1, only the last line sent is replayed.
            Assert.Equal(1, Lines(iface));

            w.Run(delegate { iface.stb.Text = "apple"; });
            Invoke(Plugin("History"), "load_all_history_click", null, EventArgs.Empty);
            // Two lines show, not all three; "banana" does not hold the input box text.
            Assert.Equal(2, Lines(iface));
        }

        [Fact]
        public void HistoryOpensTheFileInTheChosenViewer()
        {
            string viewer = Path.Combine(dir, "viewer.sh");
            string seen = Path.Combine(dir, "seen");
            // The script copies the file it is given to seen. That proves the viewer was started
            // with the history file's path.
            File.WriteAllText(viewer, "#!/bin/sh\ncp \"$1\" '" + seen + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + viewer).WaitForExit();
            Global.Config["history_openwith"] = viewer;
            Start();
            ContactIFace iface = OpenChat("111");
            Send(iface, "for the viewer");
            w.Call("closeTabButton_Click", null, EventArgs.Empty);
            OpenChat("111");

            Invoke(Plugin("History"), "open_with_click", null, EventArgs.Empty);
            // This polls for up to 500 × 10 ms = 5 s, then waits another 100 ms so the copy can
            // finish writing.
            for (int i = 0; i < 500 && !File.Exists(seen); i++) Thread.Sleep(10);
            Thread.Sleep(100);
            Assert.Contains("for the viewer", File.ReadAllText(seen));
        }

        [Fact]
        public void HistoryDeleteCommandsRemoveTheirFiles()
        {
            Start();
            object hist = Plugin("History");
            string folder = Path.Combine(AppFolder.Dir, histName);
            // 1119 starts with 111, so the prefix commands treat it with 111. The contacts are
            // made here and are not in the list.
            foreach (string id in new string[] { "111", "1119", "222", "333" })
            {
                dalreNorMessage msg = new dalreNorMessage();
                msg.tomsg = Contact(id, id, false);
                msg.msgtext = "x";
                Global.NotifyQueue.onOutgoingMessage(msg);
            }
            // With 111's chat open, 111 is "this contact" for the delete commands.
            OpenChat("111");

            // All except the ids starting with this one: 222 and 333 go.
            AnswerYes(2, delegate { w.Run(delegate { Invoke(hist, "delete_except_startw_this_click", null, EventArgs.Empty); }); });
            Assert.Equal(new string[] { "111.idx", "111.txt", "1119.idx", "1119.txt" }, Files(folder));

            // This contact only.
            AnswerYes(1, delegate { w.Run(delegate { Invoke(hist, "delete_this_click", null, EventArgs.Empty); }); });
            Assert.Equal(new string[] { "1119.idx", "1119.txt" }, Files(folder));

            // All starting with this id.
            AnswerYes(2, delegate { w.Run(delegate { Invoke(hist, "delete_startw_this_click", null, EventArgs.Empty); }); });
            Assert.Empty(Files(folder));

            foreach (string id in new string[] { "111", "222" })
            {
                dalreNorMessage msg = new dalreNorMessage();
                msg.tomsg = Contact(id, id, false);
                msg.msgtext = "x";
                Global.NotifyQueue.onOutgoingMessage(msg);
            }
            // All except this contact.
            AnswerYes(2, delegate { w.Run(delegate { Invoke(hist, "delete_except_this_click", null, EventArgs.Empty); }); });
            Assert.Equal(new string[] { "111.idx", "111.txt" }, Files(folder));

            // The whole history.
            AnswerYes(2, delegate { w.Run(delegate { Invoke(hist, "delete_all_click", null, EventArgs.Empty); }); });
            Assert.Empty(Files(folder));
        }

        private static string[] Files(string folder)
        {
            string[] names = Directory.GetFiles(folder);
            for (int i = 0; i < names.Length; i++) names[i] = Path.GetFileName(names[i]);
            // Sorting ordinally makes the comparison with expected arrays independent of the order
            // the directory returns.
            Array.Sort(names, StringComparer.Ordinal);
            return names;
        }

        [Fact]
        public void NotifyControlItemsShowAndToggleNotificationsSoundAndVibration()
        {
            Start();
            MenuItem menu = null;
            foreach (fenlerenToolbarButton b in w.Form.toolBar.Items)
                if (b.FunctionName == "INTF_SETTINGS")
                    foreach (MenuItem mi in b.DropDownMenu.MenuItems)
                        if (mi.Text == Global.Config.GetLangValue("[plug.ntfcontrol]menutext")) menu = mi;
            Assert.Equal(3, menu.MenuItems.Count);
            foreach (MenuItem mi in menu.MenuItems)
            {
                // Each item starts checked and is cleared by one click. The config then shows
                // notifications and sound disabled and vibration off.
                Assert.True(mi.Checked);
                w.Run(delegate { mi.PerformClick(); });
                Assert.False(mi.Checked);
            }
            Assert.Equal("True", Global.Config["interface_disableallnotify"]);
            Assert.Equal("True", Global.Config["interface_disable_all_sound"]);
            Assert.Equal("False", Global.Config["vibration_enabled"]);
        }

        [Fact]
        public void PluginSelectorListsPluginsAndSavesTheUncheckedOnesWhichThenStayOff()
        {
            string file = Path.Combine(AppFolder.Dir, "disabledplugins.txt");
            // File.Delete does nothing when the file is missing.
            File.Delete(file);
            try
            {
                Global.Config.settings_disabledplugins = "Agent.Plugins.KeepAlive.dll";
                Start();
                OpenSettings();
                ListView list = (ListView)Get(Plugin("PluginSelector"), "_list");
                ListViewItem history = null, keepalive = null;
                foreach (ListViewItem it in list.Items)
                {
                    if (it.Text == "History save/load rev. 22.01.2008") history = it;
                    if (it.Text == "Agent.Plugins.KeepAlive.dll") keepalive = it;
                }
                Assert.True(history.Checked);
                Assert.False(keepalive.Checked);
                w.Run(delegate { history.Checked = false; });
                w.Button("INTF_OK");
                // The list is space-separated with a trailing space.
                Assert.Equal("Agent.Plugins.History.dll Agent.Plugins.KeepAlive.dll ", Global.Config.settings_disabledplugins);
                // The file holds pairs of lines: the dll name, then the text the selector shows. A
                // plugin that was not loaded shows its dll name.
                Assert.Equal(new string[] { "Agent.Plugins.History.dll", "History save/load rev. 22.01.2008", "Agent.Plugins.KeepAlive.dll", "Agent.Plugins.KeepAlive.dll" }, File.ReadAllLines(file));

                w.Dispose();
                // A new window reads the saved list, so History is not loaded and the lookup gives
                // null.
                w = new MainWindow(cdb);
                Assert.Null(Plugin("History"));
                Assert.NotNull(Plugin("AntiSpam"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        private void SmileyButton()
        {
            foreach (fenlerenToolbarButton b in w.Form.toolBar.Items)
                if (b.FunctionName == "ToolBarSmileIcon")
                    w.Run(delegate { Invoke(Plugin("SelectSmileys"), "MainToolBar_ButtonClick", w.Form.toolBar, b); });
        }

        /// <summary>Taps the picker's cell in that column and shown row.</summary>
        private void TapSmiley(Form picker, int col, int row)
        {
            int left = (int)Get(picker, "_scLeft"), size = (int)Get(picker, "_smWH");
            // The tap lands 2 pixels inside the cell, past the 1-pixel left edge. With _scLeft 3
            // and _smWH 20, column 1 of row 0 is tapped at (26, 2).
            w.Run(delegate { Invoke(picker, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, left + 1 + col * size + 2, row * size + 2, 0)); });
        }

        [Fact]
        public void SmileyPickerOpensOnAChatTabAndInsertsTheSmileysText()
        {
            Start();
            object plugin = Plugin("SelectSmileys");
            // On the contact list no picker opens, and the input panel stays as it was.
            w.Run(delegate { w.Form.iPanel.Enabled = true; });
            SmileyButton();
            Assert.Null(Get(plugin, "_smilesForm"));
            Assert.True(w.Form.iPanel.Enabled);

            ContactIFace iface = OpenChat("111");
            w.Answer(DialogResult.OK);
            SmileyButton();
            Form picker = (Form)Get(plugin, "_smilesForm");
            Assert.NotNull(picker);
            // With an answer preset, a null Answered shows no dialog was raised.
            Assert.Null(w.Answered);
            Assert.False(w.Form.iPanel.Enabled);
            // It stands where it is put, with its bottom on the toolbar's, and every cell it lays
            // out is on it.
            Assert.Equal(new System.Drawing.Point(0, Global.MainToolBar.Bounds.Bottom - picker.Height), picker.Location);
            int size = (int)Get(picker, "_smWH");
            Assert.True((int)Get(picker, "_scLeft") + (int)Get(picker, "_cols") * size + 1 <= picker.ClientSize.Width);
            Assert.True((int)Get(picker, "_rows") * size + 2 <= picker.ClientSize.Height);

            // Cell 1 of the strip is ":-)", the first text settings_smileys gives it.
            TapSmiley(picker, 1, 0);
            Assert.Equal(" :-) ", iface.stb.Text);

            // A second press closes it and gives the input panel back.
            SmileyButton();
            Assert.Null(Get(plugin, "_smilesForm"));
            Assert.True(w.Form.iPanel.Enabled);

            // Leaving for the contact list closes the picker.
            SmileyButton();
            w.Run(delegate { w.Form.tabControl.SelectedIndex = 0; });
            Assert.Null(Get(plugin, "_smilesForm"));
            Assert.Null(w.Answered);
        }

        [Fact]
        public void SmileyPickerOnALowWindowScrollsToTheLastSmiley()
        {
            Start();
            ContactIFace iface = OpenChat("111");
            // Room for 8 columns and 3 rows: the 31 cells need 4 rows, so a column goes to the
            // scroll bar and 5 rows of 7 are needed.
            int size = Global.Config.smileys.Height;
            // This leaves a half-cell of slack so exactly 8 columns and 3 rows fit. With a
            // 16-pixel smiley it is 4 + 136 + 8 = 148 wide and 2 + 48 + 8 = 58 high.
            w.Run(delegate { w.Form.ClientSize = new System.Drawing.Size(4 + 8 * (size + 1) + size / 2, 2 + 3 * size + size / 2); });
            SmileyButton();
            Form picker = (Form)Get(Plugin("SelectSmileys"), "_smilesForm");
            ScrollBar bar = (ScrollBar)Get(picker, "vScrollBar");
            // Its own scroll bar taking the focus leaves it open.
            w.Run(delegate { bar.Focus(); });
            Assert.Same(picker, Get(Plugin("SelectSmileys"), "_smilesForm"));
            w.Run(delegate { bar.Value = bar.Maximum; });
            // Scrolled to the end, the bottom of the 3 rows shown is row 4, where cell 30, the
            // last, is in column 2.
            TapSmiley(picker, 2, 2);
            Assert.Equal(" *YAHOO* ", iface.stb.Text);
            // A tap outside then takes the focus from the bar and closes it.
            w.Run(delegate { iface.stb.Focus(); });
            Assert.Null(Get(Plugin("SelectSmileys"), "_smilesForm"));
        }

        [Fact]
        public void VibrateRunsItsPatternOnAnIncomingMessageInEachDeviceMode()
        {
            // An empty list makes sure Vibrate is loaded whatever earlier tests saved.
            Global.Config.settings_disabledplugins = "";
            Global.Config["vibration_config"] = "v50 p50 v50";
            Start();
            object vibrate = Plugin("Vibrate");
            object vbr = Get(vibrate, "vbr");
            foreach (string type in new string[] { "Samsung", "HTC" })
            {
                Global.Config["vibration_type"] = type;
                ((dalreNorConfigControlPlugin)vibrate).ReadConfig();
                Incoming("111", "buzz " + type);
                Thread trd = (Thread)Get(vbr, "trd");
                Assert.NotNull(trd);
                // The thread state is in the message, so a timeout shows where the thread stood.
                Assert.True(trd.Join(5000), type + " " + trd.ThreadState);
                Assert.False((bool)Get(vbr, "_vibrating"), type + " " + trd.ThreadState);
                Assert.Equal(type, (string)Get(vibrate, "_vibratetype"));
            }
            // A double or trailing space in the pattern gives empty tokens, which are skipped.
            Global.Config["vibration_config"] = "v50  p50 ";
            ((dalreNorConfigControlPlugin)vibrate).ReadConfig();
            Incoming("111", "buzz again");
            Assert.True(((Thread)Get(vbr, "trd")).Join(5000));
            Assert.False((bool)Get(vbr, "_vibrating"));
        }

        [Fact]
        public void DialerOffersTheDestinationsAndDialsOnANetworkError()
        {
            Start();
            object dialer = Plugin("Dialer");
            fenlerenViewTreeSettings_Section sect = ((dalreNorConfigControlPlugin)dialer).StartConfig(null);
            string[] row = sect.value[0].Split('|');
            foreach (DestinationInfo d in new ConnectionManager().EnumDestinations())
                Assert.Contains(d.description, row);
            // The last field of the row is empty.
            Assert.Equal("", row[5]);

            dalreNorNetworkErrorMessage err = new dalreNorNetworkErrorMessage();
            err.status = dalreNorNetworkStatus.Error;
            err.protocol = "NONE";
            Global.NotifyQueue.onNetworkError(err);
            // A network error with status Error makes the dialer set connected.
            Assert.True((bool)Get(dialer, "connected"));
        }
    }
}
