using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Agent.Plugins.Chat;
using dalreNor.CfgView;
using dalreNor.Controls;
using dalreNor.Core;
using ExtControls;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The "New Chat" view of the chat plugin, as the loader starts it in the main window.
    /// </summary>
    public class ChatTests : IClassFixture<AppFolder>, IDisposable
    {
        /// <summary>
        /// Config keys these tests change. The constructor records their values and Dispose writes
        /// them back, because Global.Config is static and outlives each test.
        /// </summary>
        private static readonly string[] keys = {
            "interface_viewstyle_current", "interface_animate_smileys", "newchat_font_size", "newchat_show_nick",
            "newchat_show_time", "newchat_concat_mess", "newchat_use_smiles", "newchat_inc_back_color2",
            "history_loadlastmsg", "history_writehistory"
        };
        /// <summary>
        /// Each test instance gets its own folder, so contacts files never mix between tests.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agent-chat-" + Guid.NewGuid().ToString("N"));
        private readonly Hashtable saved = new Hashtable();
        private MainWindow w;

        public ChatTests()
        {
            Directory.CreateDirectory(dir);
            ContactList2 store = new ContactList2();
            ContactItem alice = new ContactItem();
            alice.ID = "111";
            alice.DisplayName = "Alice";
            alice.options["Proto"] = "ICQ";
            store.Add(alice);
            // The contacts file holds one ICQ contact, 111, which Alice looks up once the window
            // has loaded the file.
            store.Save(Path.Combine(dir, "contacts.cdb"), true);

            AppFolder.Init();
            // Values are read after AppFolder.Init, so Dispose puts back what Init left.
            foreach (string key in keys)
                saved[key] = Global.Config[key];
            Global.Config["icq_uin"] = "999";
            Global.Config["icq_password"] = "pw";
            // Only this test's messages in the chat.
            Global.Config["history_loadlastmsg"] = "False";
            Global.Config["history_writehistory"] = "False";
            // Selects the New Chat view, so each chat's messagelog is a NewChatDialog.
            Global.Config["interface_viewstyle_current"] = "New Chat";
            // Smileys start static. Tests that need animation turn it on before Start.
            Global.Config["interface_animate_smileys"] = "False";
            Global.Config["newchat_font_size"] = "9";
            Global.Config["newchat_show_nick"] = "True";
            Global.Config["newchat_show_time"] = "True";
            // Joins consecutive messages from the same sender; the first test checks this through
            // Joined.
            Global.Config["newchat_concat_mess"] = "True";
            Global.Config["newchat_use_smiles"] = "True";
        }

        public void Dispose()
        {
            // w is null when a test fails before Start.
            if (w != null) w.Dispose();
            foreach (string key in keys)
                Global.Config[key] = (string)saved[key];
            Directory.Delete(dir, true);
        }

        private void Start()
        {
            // The window is built per test after the config is set, so tests that change a value
            // before Start have it read at startup.
            w = new MainWindow(Path.Combine(dir, "contacts.cdb"));
        }

        private static ContactItem Alice
        {
            // Global.Contacts is filled from the contacts file, so this finds Alice only after
            // Start.
            get { return Global.Contacts.Find("111", "ICQ"); }
        }

        private static ContactIFace Iface
        {
            get { return (ContactIFace)Alice["interface"]; }
        }

        // Plugin types stay out of member signatures: the fixture resolves their assembly only
        // after the tests are discovered.
        private static object Plugin
        {
            get { return Global.Plugins._plugins["Agent.Plugins.Chat.ChatPlugin"]; }
        }

        private void Receive(string text)
        {
            // Alice is both sender and receiver. The fixed time makes headers compare exactly.
            dalreNorMessage msg = new dalreNorMessage();
            msg.frommsg = Alice;
            msg.tomsg = Alice;
            msg.msgtext = text;
            msg.msgtime = "12:00";
            w.Call("receiveMessage", msg);
        }

        private static object Fragment(object item, bool smile)
        {
            // A fragment with Smile at 0 or above is a smiley; otherwise a fragment counts only if
            // it has a Link.
            foreach (ChatFragment f in ((ChatItem)item).Fragments)
                if (smile ? f.Smile >= 0 : f.Link != null) return f;
            return null;
        }

        private static int Argb(string key)
        {
            // Compares by ARGB, because Color equality also compares names and Color.Black would
            // not equal the same colour read from config.
            return Global.Config.ReadColorValue(key, Color.White).ToArgb();
        }

        [Fact]
        public void NewChatShowsReceivedAndSentMessagesWithNickTimeAndSmileys()
        {
            Start();
            // The chat plugin registers the New Chat view at startup.
            Assert.True(Global.RegisteredDialogs.Values.ContainsKey("New Chat"));
            Receive("hi :-) there");
            Receive("again");
            w.Run(delegate
            {
                // The send button acts on the selected tab, so Alice's tab is selected and its box
                // filled first.
                w.Form.tabControl.Selected = Iface.tb;
                Iface.stb.Text = "hello";
            });
            w.Call("sendMsgTabButton_Click", null, EventArgs.Empty);

            NewChatDialog log = Assert.IsType<NewChatDialog>(Iface.dialog.messagelog);
            Assert.Same(log, Iface.dialog.messagelog.getControl());
            // Two received messages plus the sent one.
            Assert.Equal(3, log.Items.Count);
            ChatItem first = (ChatItem)log.Items[0];
            Assert.Equal("Alice (12:00)", first.Header);
            Assert.Equal(Argb("newchat_inc_back_color2"), first.BackColor.ToArgb());
            ChatFragment smile = (ChatFragment)Fragment(first, true);
            // "hi " is three characters, so ":-)" starts at index 3.
            Assert.Equal(3, smile.Start);
            Assert.Equal(Global.Config.smileys.Height, smile.Height);
            // The next message from Alice continues her block.
            Assert.True(((ChatItem)log.Items[1]).Joined);
            // A joined item has no header of its own.
            Assert.Equal("", ((ChatItem)log.Items[1]).Header);
            ChatItem sent = (ChatItem)log.Items[2];
            Assert.Equal("hello", sent.Text);
            // The send time varies, so only the log name (default "You") and " (" are checked.
            Assert.StartsWith(Global.Config.ReadConfigValue("interface_logname", "You") + " (", sent.Header);
            Assert.Equal(Argb("newchat_out_back_color2"), sent.BackColor.ToArgb());
        }

        [Fact]
        public void AnimatedSmileysTakeTheirFramesAndTimings()
        {
            // Set before Start so the window reads it.
            Global.Config["interface_animate_smileys"] = "True";
            Start();
            Receive(":-)");

            NewChatDialog log = (NewChatDialog)Iface.dialog.messagelog;
            ChatFragment smile = (ChatFragment)Fragment(log.Items[0], true);
            fenlerenAnimatedSmile anim = Global.Config.animated_smileys[1];
            Assert.Equal(anim.Height, smile.Height);
            Assert.True(log.Smiles.Animated);
            // Each frame lasts its timing times 100 ms.
            Assert.Equal(0, log.Smiles.GetFrame(smile.Smile, anim.FramesTiming[0] * 100 - 1));
            // With a first timing of 3, time 299 still shows frame 0 and time 300 shows frame 1.
            Assert.Equal(1, log.Smiles.GetFrame(smile.Smile, anim.FramesTiming[0] * 100));
        }

        [Fact]
        public void ContextMenusCopyClearAndCopyTheLinkUnderThePointer()
        {
            Start();
            // The text holds both a smiley and a link, so both fragment kinds exist.
            Receive("see :-) www.example.com now");
            NewChatDialog log = (NewChatDialog)Iface.dialog.messagelog;

            Assert.Same(TextContextMenu.Menu, Iface.stb.ContextMenu);
            Menu menu = log.ContextMenu;
            // Menu items by index: 0 copies, 1 clears, 2 copies the link.
            Assert.Equal(Global.Config.GetLangValue("[plug.newchat]copy_link"), menu.MenuItems[2].Text);

            ChatFragment link = (ChatFragment)Fragment(log.Items[0], false);
            w.Run(delegate
            {
                // OnMouseDown is protected, so it is called through reflection. The +2 offset puts
                // the pointer inside the link fragment.
                typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(log, new object[] { new MouseEventArgs(MouseButtons.Right, 1, link.X + 2, link.Y + 2, 0) });
                menu.MenuItems[2].PerformClick();
            });
            Assert.Equal("www.example.com", fenlerenClipboard.Text);

            // Copy without a selection takes the message under the pointer.
            w.Run(delegate { menu.MenuItems[0].PerformClick(); });
            Assert.Equal("see :-) www.example.com now", fenlerenClipboard.Text);

            w.Run(delegate { menu.MenuItems[1].PerformClick(); });
            Assert.Empty(log.Items);
        }

        [Fact]
        public void SettingsPresetAndOptionsApplyToOpenChatsOnOk()
        {
            // Nick is off at startup, so the first header holds only the time.
            Global.Config["newchat_show_nick"] = "False";
            Start();
            Receive("hi");
            NewChatDialog log = (NewChatDialog)Iface.dialog.messagelog;
            Assert.Equal("12:00", ((ChatItem)log.Items[0]).Header);

            w.Call("ShowSettings");
            // cfview holds the settings view once ShowSettings has run.
            ConfigView cv = (ConfigView)w.Field("cfview");
            fenlerenTabItem page = null;
            for (int i = 0; i < cv.tabControl.Count; i++)
                if (cv.tabControl.GetItem(i).Tag == Plugin) page = cv.tabControl.GetItem(i);
            ComboBox preset = null;
            PropertyTree tree = null;
            foreach (Control c in page.tabsheet.Controls)
            {
                if (c is ComboBox) preset = (ComboBox)c;
                if (c is PropertyTree) tree = (PropertyTree)c;
            }
            // The property tree fills the page from its top down to the bottom.
            Assert.Equal(page.tabsheet.ClientRectangle.Height - tree.Top, tree.Height);
            // "Hacker": black backs, nick shown.
            w.Run(delegate
            {
                preset.SelectedIndex = 2;
                tree.setInt("newchat_font_size", 12);
            });
            // OK writes the page into the config and reapplies it to open chats.
            w.Button("INTF_OK");

            Assert.Equal("#000000", Global.Config["newchat_inc_back_color2"]);
            Assert.Equal("12", Global.Config["newchat_font_size"]);
            ChatItem it = (ChatItem)log.Items[0];
            Assert.Equal(Color.Black.ToArgb(), it.BackColor.ToArgb());
            // The preset turns the nick on, so the header gains "Alice ".
            Assert.Equal("Alice (12:00)", it.Header);
            Assert.Equal(12f, log.Font.Size);
        }

        [Fact]
        public void TurningAnimationOnInSettingsRebuildsTheSmileysOfOpenChats()
        {
            Start();
            Receive(":-)");
            NewChatDialog log = (NewChatDialog)Iface.dialog.messagelog;
            // The constructor leaves animation off.
            Assert.False(log.Smiles.Animated);

            // The main page's box shows the stored value and writes it back on OK.
            Global.Config["interface_animate_smileys"] = "True";
            // The value is set before the settings open, so the box shows it.
            w.Call("ShowSettings");
            w.Button("INTF_OK");

            Assert.True(log.Smiles.Animated);
            ChatFragment smile = (ChatFragment)Fragment(log.Items[0], true);
            Assert.Equal(Global.Config.animated_smileys[1].Height, smile.Height);
        }

        [Fact]
        public void ReadConfigWithoutItsPageLeavesTheOptions()
        {
            Start();
            // Changed after Start, when the plugin has already read True.
            Global.Config["newchat_show_nick"] = "False";
            // As when the settings screen of another plugin alone is closed with OK.
            w.Run(delegate { ((ChatPlugin)Plugin).ReadConfig(); });
            // Without its page, ReadConfig keeps the option read at startup.
            Assert.True(ChatPlugin.optShowNick);
        }
    }
}
