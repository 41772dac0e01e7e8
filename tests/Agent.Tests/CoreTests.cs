using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.IO;
using System.Text;
using dalreNor.Core;
using Microsoft.CSharp;
using Xunit;

namespace Agent.Tests
{
    public class CoreTests : IClassFixture<AppFolder>, IDisposable
    {
        /// <summary>
        /// A unique folder per test instance.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "agent-core-" + Guid.NewGuid().ToString("N"));

        public CoreTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ConfigSavesPasswordEncryptedAndLoadsItBack()
        {
            ConfigParser saved = new ConfigParser();
            // Stops this parser's finalizer from running later, outside the test.
            GC.SuppressFinalize(saved);
            // apppath needs the trailing backslash; the file lands at dir\MobileAgent.config.
            saved.settings_apppath = dir + "\\";
            saved.settings_SwitchToIncMsg = true;
            saved["icq_uin"] = "123456";
            saved["icq_password"] = "se=cret";
            saved.Save();

            byte[] raw = File.ReadAllBytes(Path.Combine(dir, "MobileAgent.config"));
            // The file is UTF-16 LE. Skip the 2-byte FF FE mark.
            string text = Encoding.Unicode.GetString(raw, 2, raw.Length - 2);
            Assert.Equal(0xFF, raw[0]);
            Assert.Equal(0xFE, raw[1]);
            // Plugin keys are saved with a "plugins_" prefix, so "icq_uin" becomes
            // "plugins_icq_uin".
            Assert.Contains("plugins_icq_uin=123456\r\n", text);
            Assert.Contains("settings_SwitchToIncMsg=True\r\n", text);
            // The '=' in the password checks that the value survives the round trip without being
            // split.
            Assert.DoesNotContain("se=cret", text);
            // Load has to skip a line without '=' and still read the rest.
            File.AppendAllText(Path.Combine(dir, "MobileAgent.config"), "a line without value\r\n", Encoding.Unicode);

            ConfigParser loaded = new ConfigParser();
            GC.SuppressFinalize(loaded);
            loaded.settings_apppath = dir + "\\";
            loaded.Load();
            // An existing config file means this is not a first run.
            Assert.False(loaded.isFirstRun);
            Assert.True(loaded.settings_SwitchToIncMsg);
            Assert.Equal("123456", loaded["icq_uin"]);
            Assert.Equal("se=cret", loaded["icq_password"]);
        }

        [Fact]
        public void PluginLoaderSkipsDisabledAndNamesClassAfterFile()
        {
            string plugins = Path.Combine(dir, "Plugins");
            Directory.CreateDirectory(plugins);
            // Probe's file puts a protocol plugin type before ProbePlugin.
            CompilePlugin(plugins, "Probe", "ProbePlugin", ProtocolPlugin);
            CompilePlugin(plugins, "Skipped", "SkippedPlugin", "");
            // MainPlugin does not follow the file name, so LoadPlugins skips it while LoadPlugins2
            // takes it.
            CompilePlugin(plugins, "Other", "MainPlugin", "");

            // The globals changed below are restored in finally, even if loading throws.
            string apppath = Global.Config.settings_apppath;
            string disabled = Global.Config.settings_disabledplugins;
            dalreNorNotifyQueue queue = Global.NotifyQueue;
            dalreNorPluginLoader loader = new dalreNorPluginLoader();
            dalreNorPluginLoader everyType = new dalreNorPluginLoader();
            try
            {
                Global.Config.settings_apppath = dir + "\\";
                // Entries are separated by spaces and matched regardless of case: the lower-case
                // name still disables Agent.Plugins.Skipped.dll.
                Global.Config.settings_disabledplugins = "Agent.Plugins.Vibrate.dll  agent.plugins.skipped.dll";
                loader.LoadPlugins();
                Global.NotifyQueue = new dalreNorNotifyQueue();
                everyType.LoadPlugins2();
            }
            finally
            {
                Global.Config.settings_apppath = apppath;
                Global.Config.settings_disabledplugins = disabled;
                Global.NotifyQueue = queue;
            }

            Assert.Single(loader._plugins);
            // Plugins are keyed by full type name.
            object probe = loader._plugins["Agent.Plugins.Probe.ProbePlugin"];
            Assert.NotNull(probe);
            Assert.True((bool)probe.GetType().GetField("Started").GetValue(probe));
            // The protocol plugin is created once, and the type after it in its file still starts.
            Assert.Equal(3, everyType._plugins.Count);
            foreach (object started in everyType._plugins.Values)
                Assert.True((bool)started.GetType().GetField("Started").GetValue(started));
            // A disabled plugin's assembly is never loaded.
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                Assert.NotEqual("Agent.Plugins.Skipped", a.GetName().Name);
        }

        [Fact]
        public void ContactListSavesAndLoadsContactsFile()
        {
            string file = Path.Combine(dir, "contacts.cdb");
            ContactList2 list = new ContactList2();
            // Semicolon, '=' and backslash in the name check that escaping survives the file.
            ContactItem kept = NewContact("12345", "Ann; a=b \\ c");
            kept.options["GroupName"] = "Friends";
            // nsave values are not kept; after loading they read as an empty string.
            kept.nsave["Unread"] = bool.TrueString;
            list.Add(kept);
            ContactItem denied = NewContact("222", "Denied");
            // DenySave contacts are never written.
            denied.options["DenySave"] = bool.TrueString;
            list.Add(denied);
            ContactItem auto = NewContact("333", "Auto");
            auto.options["AutoAdded"] = bool.TrueString;
            list.Add(auto);
            // false leaves out auto-added contacts, so only 12345 comes back.
            list.Save(file, false);

            byte[] raw = File.ReadAllBytes(file);
            Assert.Equal(0xFF, raw[0]);
            Assert.StartsWith("dalreNor CDB v.2\r", Encoding.Unicode.GetString(raw, 2, raw.Length - 2));

            ContactList2 loaded = new ContactList2();
            loaded.Load(file);
            Assert.Equal(1, loaded.Count);
            ContactItem ci = loaded.Find("12345", "ICQ");
            Assert.Equal("Ann; a=b \\ c", ci.DisplayName);
            Assert.Equal("Friends", ci.options["GroupName"]);
            Assert.Equal(string.Empty, ci.nsave["Unread"]);

            // true also writes auto-added contacts: 2 in all.
            list.Save(file, true);
            loaded.Load(file);
            Assert.Equal(2, loaded.Count);
            Assert.NotNull(loaded.Find("333", "ICQ"));

            // The old semicolon format: group;uin;nickname;grouptag;invList;ID;protocol.
            File.WriteAllText(file, "General;222222;Bob;0;0;1;ICQ\r\n");
            Hashtable protocols = Global.InstalledProtocols;
            int codepage = Global.Config.settings_codepage;
            try
            {
                Global.InstalledProtocols = new Hashtable();
                // Reading the old format needs ICQ among the installed protocols.
                Global.InstalledProtocols.Add("ICQ", new Agent.Plugins.Icq.IcqPlugin());
                loaded.Load(file);
                Assert.Equal("Bob", loaded.Find("222222", "ICQ").DisplayName);
                // A codepage the host lacks: the old file cannot be read, and the list stays empty.
                Global.Config.settings_codepage = 99999;
                loaded.Load(file);
                Assert.Equal(0, loaded.Count);
            }
            finally
            {
                Global.InstalledProtocols = protocols;
                Global.Config.settings_codepage = codepage;
            }
        }

        [Fact]
        public void SkinLoadsConfigSkippingLinesWithoutValue()
        {
            string file = Path.Combine(dir, "skin.config");
            // Splitting at the first '=' keeps "a=b.png" whole, and {ROOT} becomes the skin's
            // folder.
            File.WriteAllText(file, "interface_formcolor=#FFFFFF\r\na line without value\r\nlogo={ROOT}\\a=b.png\r\n", Encoding.Unicode);
            fenlerenSkinControl skin = new fenlerenSkinControl("default");
            skin.LoadSkinFromFile(file);
            Assert.Equal("#FFFFFF", skin["interface_formcolor"]);
            Assert.EndsWith("default\\a=b.png", skin["logo"]);
        }

        private static ContactItem NewContact(string id, string name)
        {
            ContactItem ci = new ContactItem();
            ci.ID = id;
            ci.DisplayName = name;
            ci.options["Proto"] = "ICQ";
            return ci;
        }

        /// <summary>
        /// Stubs every member of dalreNorProtocolPlugin. Start sets Started so the test can see it
        /// ran.
        /// </summary>
        private const string ProtocolPlugin = " public class ProtoPlugin : dalreNor.Core.dalreNorProtocolPlugin {"
            + " public bool Started; public void Start() { Started = true; } public void Stop() { } public string Name() { return \"Proto\"; }"
            + " public object ProcessCommand(object c) { return null; } public string GetProtocolID() { return \"ICQ\"; }"
            + " public bool Connected() { return false; } public void Connect() { } public void SrvDisconnect(bool n, string r) { }"
            + " public void RequestInfo(dalreNor.Core.ContactItem ci) { } public void RequestAuth(dalreNor.Core.ContactItem ci, string r) { }"
            + " public void SendAuthReply(dalreNor.Core.ContactItem ci, string r, bool a) { }"
            + " public void SaveContact(dalreNor.Core.ContactItem ci) { } public void RemoveContact(dalreNor.Core.ContactItem ci) { } }";

        /// <summary>
        /// Builds Plugins/Agent.Plugins.&lt;name&gt;.dll with the types of other (source, placed first)
        /// and a plain plugin className.
        /// </summary>
        private static void CompilePlugin(string folder, string name, string className, string other)
        {
            CompilerParameters p = new CompilerParameters();
            p.OutputAssembly = Path.Combine(folder, "Agent.Plugins." + name + ".dll");
            // Plugins need the core assembly for their interfaces.
            p.ReferencedAssemblies.Add(typeof(Global).Assembly.Location);
            string source = "namespace Agent.Plugins." + name + " {" + other + " public class " + className + " : dalreNor.Core.dalreNorPlugin {"
                + " public bool Started; public void Start() { Started = true; } public void Stop() { }"
                + " public string Name() { return \"" + name + "\"; } public object ProcessCommand(object c) { return null; } } }";
            CompilerResults r = new CSharpCodeProvider().CompileAssemblyFromSource(p, source);
            // Any compiler error fails the test with its messages.
            Assert.Empty(r.Errors);
        }
    }
}
