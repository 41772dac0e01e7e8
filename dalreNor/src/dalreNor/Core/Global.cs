/*
 * Holds the application's shared static state: the parsed configuration, the notification queue,
 * the plugin loader, the image store, the contacts and the main form and toolbar. InitCore must
 * run first. It creates Config, shows the splash, picks the interface library, and then loads that
 * assembly and runs its form as the main loop. Most other members, GetStatusImageIndex included,
 * read Config, so they depend on InitCore having run. ApplicationRun records whether that loop is
 * still going, and ApplicationWait lets callers pump messages until it ends.
 */
using System;
using System.Windows.Forms;
using dalreNor.Controls;
using System.Drawing;
using System.Reflection;
using System.IO;
using OpenNETCF;
using OpenNETCF.Windows.Forms;
using System.Collections;
namespace dalreNor.Core
{
    public class Global
    {
        #region Private_Vars
        private static fenlerenSplash splash = null;
        /// <summary>
        /// Stays null until InitCore assigns it. Logging in the notify queue and plugin loader goes
        /// through it.
        /// </summary>
        public static ConfigParser Config;
        #endregion

        #region Public_vars
        #region Managers

        /// <summary>
        /// These managers are built when the type initializes, before InitCore creates Config, so
        /// their constructors run without a configuration.
        /// </summary>
        public static dalreNorNotifyQueue NotifyQueue = new dalreNorNotifyQueue();
        public static dalreNorPluginLoader Plugins = new dalreNorPluginLoader();
        public static ImageStore Images = new ImageStore();
        #endregion

        public static dalreNor.Controls.fenlerenMainForm MainForm = null;
        public static dalreNor.Controls.fenlerenToolbar MainToolBar = null;
        public static System.Collections.Hashtable ConnectMenu = new System.Collections.Hashtable();
        public static System.Collections.Hashtable InstalledProtocols = new System.Collections.Hashtable();

        public static dalreNorHistoryPlugin HistoryManager = null;

        /// <summary>
        /// Indexed by (int)dalreNorProtocolStatus, so the order must follow that enum. A status above
        /// 12 throws IndexOutOfRangeException.
        /// </summary>
        public static string[] StatusString = { "OFFLINE", "ONLINE", "AWAY", "DND", "NA", "OCCUPIED", "FREEFORCHAT", "INVISIBLE", "EATING", "EVIL", "DEPRESSION", "HOME", "WORKING" };

        public static string RunningDevice = "PPC";
        /// <summary>
        /// Incremented by dalreNorNotifyQueue.onSendingMessage, but only for messages that are not
        /// empty and not dropped.
        /// </summary>
        public static int OutgoingMsgCount = 0;
        public static string CurrentVersion = "MobileAgent.v.2.00";

        /// <summary>
        /// Получить или установить состояние показа окна обновления
        /// </summary>
        public static bool UpdateNotifyShow = true;
        public static ContactList2 Contacts = new ContactList2();

        //уровень модулей
        public static dalreNorModuleInfo CurrentResources = null;


        public static dalreNorRegisteredDialogCollection RegisteredDialogs = new dalreNorRegisteredDialogCollection();
        #endregion


        /// <summary>
        /// Cleared when the main form's loop returns or the interface library fails to load.
        /// ApplicationWait then starts returning false.
        /// </summary>
        public static bool ApplicationRun = true;

        /// <summary>
        /// With no MainToolBar, the Standart lookup is used. A Custom toolbar gives the offset plus
        /// the status value. For example, when the config key is absent: 16 + 2 = 18 for status 2.
        /// Standart looks up "ST_A_AWAY" for protocol A and status 2, and if the store answers -1
        /// it retries with "ST_B_AWAY" for the default protocol B. Any other toolbar type returns
        /// 0.
        /// </summary>
        public static int GetStatusImageIndex(string protocol, string defprotocol, dalreNorProtocolStatus status)
        {
            fenlerenToolbarType TBType = fenlerenToolbarType.Standart;

            if (MainToolBar != null)
                TBType = MainToolBar.ToolbarType;

            int ret = 0;
            string st;

            switch (TBType)
            {
                case fenlerenToolbarType.Custom:
                    ret = Config.ReadIntValue("interface_status_" + defprotocol + "_offset", 16) + (int)status;
                    break;
                case fenlerenToolbarType.Standart:
                    st = StatusString[(int)status];
                    ret = Images["ST_" + protocol + "_" + st];

                    if (ret == -1)
                        ret = Images["ST_" + defprotocol + "_" + st];
                    break;
                default:
                    break;
            }
            return ret;
        }

        #region Core
        #region Splash
        /// <summary>
        /// Does nothing when no splash exists, either before InitCore creates it or after
        /// CloseSplash.
        /// </summary>
        public static void SplashText(string text)
        {
            if (splash != null)
            {
                splash.SetSplashText(text);
            }
        }

        /// <summary>
        /// Needs a live splash. After the first call splash is null, so a second call throws
        /// NullReferenceException.
        /// </summary>
        public static void CloseSplash()
        {
            splash.Hide();
            splash.Dispose();
            splash = null;
        }
        #endregion
        /// <summary>
        /// Инизиализация агетна
        /// </summary>
        public static void InitCore()
        {
            Config = new ConfigParser();
            Config.Load();

            Config.GetDeviceTimeZone();

            splash = new fenlerenSplash();
            SplashText("Loading configuration...");
            // With RunningDevice set to "PPC" here, the switch below takes its default branch and
            // chooses Agent.Interface.PPC.dll.
            RunningDevice = "PPC";
            Config.ReadConfigValue("interface_interfacelibrary", "Agent.Interface.PPC.dll");
            Bitmap spl = Config.SkinData.getImage("splash_logo");
            if (spl != null)
            {
                splash.SetSplashImage(spl);
            }
            #region init_interface_library
            switch (Global.RunningDevice)
            {
                case "PC":
                    Global.Config["interface_interfacelibrary"] = "Agent.Interface.CENET.dll";
                    break;
                case "MSP":
                    Global.Config["interface_interfacelibrary"] = "Agent.Interface.MSP.dll";
                    break;
                default:
                    Global.Config["interface_interfacelibrary"] = "Agent.Interface.PPC.dll";
                    break;
            }
            string libPath = Global.Config.settings_apppath + Global.Config["interface_interfacelibrary"];

            // If the chosen library is missing, the first Agent.Interface.*.dll that
            // Directory.GetFiles returns is used and written back to the config. If none is found,
            // libPath stays as it was and LoadFrom throws into the catch.
            if (!File.Exists(libPath))
            {
                string[] libs = Directory.GetFiles(Global.Config.settings_apppath, "Agent.Interface.*.dll");
                if (libs.Length > 0)
                {
                    FileInfo lib = new FileInfo(libs[0]);
                    Global.Config["interface_interfacelibrary"] = lib.Name;
                    libPath = Global.Config.settings_apppath + lib.Name;
                }
            }
            #endregion
            #region Init_interface_library

            SplashText("Load interface library...");

            try
            {
                // The library's own folder is where the host looks for its native DLLs, so the
                // path's separators are the host's.
                Assembly ass = Assembly.LoadFrom(libPath.Replace('\\', Path.DirectorySeparatorChar));
                // Throws InvalidCastException if that type is not a fenlerenMainForm. This local
                // shadows the static field, which is assigned on the next line.
                fenlerenMainForm MainForm = (fenlerenMainForm)ass.CreateInstance("Agent.Interface.gsForm");
                Global.MainForm = MainForm;

                if (RunningDevice == "PC")
                {
                    // Run blocks until the main form closes, so the ApplicationRun reset after it
                    // only happens at shutdown.
                    Application.Run(MainForm);
                }
                else
                {
                    ApplicationEx.Run(MainForm);
                }



                ApplicationRun = false;
            }
            catch (Exception e)
            {
                // Load or run failures are logged, shown to the user, and end the application.
                Global.Config.ALog(e.Message);
                Global.Config.ALog(e.StackTrace);
                ApplicationRun = false;
                MessageBox.Show(e.Message, "Error",  MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1);
                Application.Exit();
            }
            #endregion
        }

        /// <summary>
        /// Обработка методой DoEvents()
        /// </summary>
        /// <returns>true - если приложение запущено, иначе false</returns>
        public static bool ApplicationWait()
        {
            // Pumps pending messages first, then reports whether the main loop is still running.
            // Once it is not, this calls Application.Exit and returns false.
            Application.DoEvents();

            if (ApplicationRun)
                return true;
            else
            {
                Application.Exit();
                return false;
            }
        }
        #endregion
    }
}
