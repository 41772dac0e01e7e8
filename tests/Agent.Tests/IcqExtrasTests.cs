using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using dalreNor.Controls;
using dalreNor.Core;
using StandInServers;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The ICQ extras that open a tab of their own (white-pages search, password change), from
    /// the ICQ toolbar menu of a main window started as the program starts it, logged in as 1001
    /// to the ICQ stand-in on loopback ports.
    /// </summary>
    public class IcqExtrasTests : IClassFixture<AppFolder>, IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agent-icqx-" + Guid.NewGuid().ToString("N"));
        private readonly string accountsFile;
        private readonly IcqServer server;
        private readonly MainWindow w;
        private readonly dalreNorProtocolPlugin plugin;
        private readonly ArrayList shown = ArrayList.Synchronized(new ArrayList());

        public IcqExtrasTests()
        {
            Directory.CreateDirectory(dir);
            accountsFile = Path.Combine(dir, "accounts.txt");
            // One account per line: protocol, UIN, password.
            File.WriteAllText(accountsFile, "icq 1001 pass1\nicq 1002 pass2\n");
            int authPort = FreePort();
            // The client is given only the auth port; the server gets a second free port for its
            // other service.
            server = new IcqServer(new Accounts(accountsFile), authPort, FreePort());
            server.Start();

            string cdb = Path.Combine(dir, "contacts.cdb");
            new ContactList2().Save(cdb, true);
            AppFolder.Init();
            Global.Config["icq_server"] = "127.0.0.1";
            Global.Config["icq_serverport"] = authPort.ToString();
            Global.Config["icq_uin"] = "1001";
            Global.Config["icq_password"] = "pass1";
            // Autoconnect is off so the test connects only after subscribing to shown messages.
            Global.Config["icq_autoconnect"] = "False";
            w = new MainWindow(cdb);

            // Search hits arrive as messages, so each shown text is recorded.
            Global.NotifyQueue.OnReceiveMessage += OnShown;
            plugin = (dalreNorProtocolPlugin)Global.InstalledProtocols["ICQ"];
            plugin.Connect();
            Assert.True(Wait(() => plugin.Connected()));
        }

        public void Dispose()
        {
            w.Dispose();
            server.Stop();
            Directory.Delete(dir, true);
        }

        private void OnShown(object e) { shown.Add(((dalreNorMessage)e).msgtext); }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener stops so the server can bind
            // that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private static bool Wait(Func<bool> done)
        {
            // Up to 300 checks 20 ms apart, about 6 s; the final check decides.
            for (int i = 0; i < 300 && !done(); i++) Thread.Sleep(20);
            return done();
        }

        /// <summary>Picks "menu → first item" of a plugin in the ICQ toolbar button's menu; returns the tab it opens.</summary>
        private Control OpenTab(string menuKey, string tag)
        {
            Control sheet = null;
            w.Run(delegate
            {
                Menu icq = Global.MainToolBar.Items.Find(b => b.FunctionName == "ICQ" && b.ButtonType == dalreNorToolBarButtonType.Protocol).DropDownMenu;
                foreach (MenuItem m in icq.MenuItems)
                    if (m.Text == Global.Config.GetLangValue(menuKey)) m.MenuItems[0].PerformClick();
                for (int i = 0; i < w.Form.tabControl.Count; i++)
                    if ((w.Form.tabControl.GetItem(i).Tag as string) == tag) sheet = w.Form.tabControl.GetItem(i).tabsheet;
            });
            Assert.NotNull(sheet);
            return sheet;
        }

        private static ArrayList All<T>(Control sheet) where T : Control
        {
            ArrayList list = new ArrayList();
            foreach (Control c in sheet.Controls) if (c is T) list.Add(c);
            return list;
        }

        /// <summary>Presses the tab's button with that caption; the message box it leads to is answered OK.</summary>
        private void Press(Control sheet, string captionKey)
        {
            // The answer is set before the press because the box comes up during the click.
            w.Answer(DialogResult.OK);
            w.Run(delegate
            {
                foreach (Button b in All<Button>(sheet))
                    if (b.Text == Global.Config.GetLangValue(captionKey)) b.PerformClick();
            });
        }

        /// <summary>Whether the box with that text came up, on the main form's thread.</summary>
        private bool Answered(string key)
        {
            return Wait(() => w.Answered == Global.Config.GetLangValue(key)) && w.AnsweredOnUiThread;
        }

        [Fact]
        public void SearchTabShowsEachHitAndTakesTheAgeRange()
        {
            Control sheet = OpenTab("[plug.SearchEm]menu1", "Search tab");
            TextBox nick = (TextBox)All<TextBox>(sheet)[0];
            // "100" matches both 1001 and 1002.
            w.Run(delegate { nick.Text = "100"; });
            Press(sheet, "[plug.SearchEm]item1");
            Assert.True(Answered("[plug.SearchEm]searchcomplete"));
            Assert.Equal(2, shown.Count);
            Assert.Contains("<b>UIN:</b> 1001", (string)shown[0]);
            Assert.Contains("<b>UIN:</b> 1002", (string)shown[1]);

            // The stand-in knows no ages, so an age range from the combo matches nobody.
            foreach (ComboBox cb in All<ComboBox>(sheet))
                if (cb.Items.Count == 8) w.Run(delegate { cb.SelectedIndex = 2; });
            Press(sheet, "[plug.SearchEm]item1");
            Assert.True(Answered("[plug.SearchEm]notfound"));
            Assert.Equal(2, shown.Count);
        }

        [Fact]
        public void PasswordTabChecksLengthThenSavesTheNewPassword()
        {
            Control sheet = OpenTab("[plug.PassChng]menu1", "Password-change tab");
            ArrayList boxes = All<TextBox>(sheet);
            string[][] tries = { new string[] { "pass1", "abc", "abc" }, new string[] { "pass1", "newpw1", "newpw1" } };

            // "abc" is too short, so the change is refused.
            w.Run(delegate { for (int i = 0; i < 3; i++) ((TextBox)boxes[i]).Text = tries[0][i]; });
            Press(sheet, "[plug.PassChng]item1");
            Assert.True(Answered("[plug.PassChng]wrongpass"));
            // A refusal clears all three boxes.
            foreach (TextBox tb in boxes) Assert.Equal(string.Empty, tb.Text);
            Assert.Equal("pass1", new Accounts(accountsFile).GetPassword("icq", "1001"));

            w.Run(delegate { for (int i = 0; i < 3; i++) ((TextBox)boxes[i]).Text = tries[1][i]; });
            Press(sheet, "[plug.PassChng]item1");
            Assert.True(Answered("[plug.PassChng]Chngcomplete"));
            // The config takes the new password only after the server replies, so the test waits.
            Assert.True(Wait(() => Global.Config["icq_password"] == "newpw1"));
            Assert.Equal("newpw1", new Accounts(accountsFile).GetPassword("icq", "1001"));
        }
    }
}
