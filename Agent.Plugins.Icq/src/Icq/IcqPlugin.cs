/*
 * Connects an ICQ client, held in ic, to the host application as its "ICQ" protocol, settings
 * provider and menu owner. Start copies config values into ic. On its first call it also builds
 * the status, privacy, xstatus, privacy-list, extras and settings menus, hooks the global notify
 * queue, and forwards ic's events into that queue. A status round trip runs from a menu click, to
 * ic, to a notify re-posted on Global.NotifyQueue, and back to this plugin's own queue handlers,
 * which filter by protocol and move the menu check on the UI thread. Outgoing messages for ICQ
 * contacts reach ic through the queue, and a per-session message count is kept in config and sent
 * as statistics on each connect. The extras and privacy-lists items build their own panels in a
 * user area and keep that panel's state in fields between clicks.
 */
namespace Agent.Plugins.Icq
{
	using System;
	using System.Collections;
	using System.Drawing;
	using System.IO;
	using System.Text;
	using System.Windows.Forms;
	using Agent.Core;
	using dalreNor.Controls;
	using dalreNor.Core;
	using fenlerenView = dalreNor.Controls.fenlerenView;
	using Agent.Plugins.SearchEm;
	using Agent.Plugins.PassChng;

	/// <summary>
	/// Serves as the protocol plugin registered under "ICQ". It derives from Control, yet its UI
	/// updates are marshalled through the main form's thread (see UIInvoke).
	/// </summary>
	public class IcqPlugin : Control, dalreNorProtocolPlugin, dalreNorPlugin, dalreNorConfigControlPlugin
	{
		#region fields

        /// <summary>
        /// Parent item for the base statuses. On MSP both menu builders put the statuses under it;
        /// otherwise only the full menu does, and the short menu leaves it detached with the
        /// statuses placed directly in cm.
        /// </summary>
        GSMenuItem menuStatus;
		/// <summary>
		/// Set only by the short menu builder. MenuInvoke treats a non-null value as the short
		/// layout and stops its scan of cm at this item.
		/// </summary>
		GSMenuItem menuDopStatus;
        /// <summary>
        /// Drop-down of the toolbar button off MSP, filled with items in CreateIcqMenu order. On
        /// MSP it is created, but the builders add their headers to Global.ConnectMenu instead.
        /// </summary>
        ContextMenu cm;
        /// <summary>
        /// Last status passed to CheckStatus, read later by MenuInvoke on the UI thread.
        /// </summary>
        dalreNorProtocolStatus event_status;
        /// <summary>
        /// The privacy submenu, kept so a click can uncheck the sibling items before checking the
        /// chosen one.
        /// </summary>
        GSMenuItem privacy_parent;
		
		/// <summary>
		/// State of the new-UIN registration panel: its controls, the current stage and the
		/// password held across the captcha step. It is replaced each time the extras item is
		/// opened.
		/// </summary>
		TagData newuin_tag;
		/// <summary>
		/// Payload of the last OnGetUINImage event, kept so _OnGetUINImage_Invoke can read it after
		/// the hop to the UI thread. It is a MemoryStream at stage 0 and a string at stage 2.
		/// </summary>
		object OnGetUINImage_eventdata;
        GSMenuItem xstatus_parent;

        /// <summary>
        /// Controls of the most recently opened privacy-lists panel. The resize, add, delete and
        /// list-change handlers work on these fields, so opening a second panel points them at the
        /// new one.
        /// </summary>
        TextBox privacy_tb;
        ComboBox privacy_cb;
        ListBox privacy_lb;
        Button privacy_btn;

        /// <summary>
        /// Outgoing ICQ messages since the last statistics send. Stop saves it as icq_session, the
        /// first Start reloads it, and SendStatistics sets it to zero on each Connect.
        /// </summary>
        int messages_per_session;

		#endregion
		#region Register Plugin
		
		/// <summary>
		/// Adds a bundled plugin to the global table, keyed by its full type name, and then starts
		/// it. Hashtable.Add throws on a duplicate key, so this must not run twice for the same
		/// type; Start calls it only inside its first-init block.
		/// </summary>
		void RegisterPlugin(dalreNorPlugin plug)
        {
            Global.Plugins._plugins.Add(plug.GetType().FullName, plug);
			plug.Start();
		}
		#endregion



		/// <summary>
		/// The protocol client. ReadSettings copies every setting into its fields, and all network
		/// work goes through it.
		/// </summary>
		public icqClient ic = new icqClient();

		Hashtable controls = new Hashtable();

		/// <summary>
		/// Guards the one-time part of Start, so a later Start only re-reads settings.
		/// </summary>
		bool _first_init = true;
        /// <summary>
        /// List chosen in the privacy-lists combo box. While it is None, the add and delete actions
        /// do nothing.
        /// </summary>
        icqSSIType selected_list = icqSSIType.None;



        public IcqPlugin()
		{
		}

		/// <summary>
		/// Re-reads settings on every call; subscriptions, menus and registrations follow only on
		/// the first call.
		/// </summary>
		public void Start()
		{
			// read settings
			ReadSettings();

			// A second pass through this block would double every event subscription and menu
			// item, and would throw when the protocol and plugins were added again.
			if(_first_init)
			{
				// is main menu builded??
                if (Global.ConnectMenu != null)
                {
                    // Menus are built after ReadSettings because the privacy menu pre-checks the
                    // item that matches ic.privacy_status.
                    CreateIcqMenu();
                }

				// SUBSCRIBE to events
				Global.NotifyQueue.OnOutgoingMessage += new dalreNorEvent(NotifyQueue_OnOutgoingMessage);
                Global.NotifyQueue.OnAddContact += new dalreNorEvent(NotifyQueue_OnAddContact);
				// OnAfterInitPlugins carries the optional auto-connect, which waits until all
				// plugins are loaded.
				Global.NotifyQueue.OnAfterInitPlugins += new dalreNorEvent(NotifyQueue_OnAfterInitPlugins);
                Global.NotifyQueue.OnNetworkError += new dalreNorEvent(NotifyQueue_OnNetworkError);
                // This plugin's own forwarders below also raise these two events on the queue, so
                // their handlers filter by protocol ID.
                Global.NotifyQueue.OnProtocolNotify += new dalreNorEvent(NotifyQueue_OnProtocolNotify);
			
				
				// Add protocol
				Global.InstalledProtocols.Add("ICQ", this);
                // ic's events are re-posted to the global queue. Other plugins and this plugin's
                // own queue handlers then both receive them.
                ic.OnProtocolNotify += new dalreNorEvent(ic_OnProtocolNotify);
                ic.OnNetworkError += new dalreNorEvent(ic_OnNetworkError);
                ic.OnContactChangeStatus += new dalreNorEvent(ic_OnContactChangeStatus);
                ic.OnIncomingMessage += new dalreNorEvent(ic_OnIncomingMessage);
				ic.parent = this;

                // Restores the message count that Stop saved; a missing key gives 0.
                messages_per_session = Global.Config.ReadIntValue("icq_session", 0);

                // Each first Start writes this fixed table of icq_xstatus_icqmood keys and
                // overwrites whatever the config held. The values are not an identity map: key 0
                // holds 17 and key 23 holds 0, for example, and keys 24 to 31 are not written.
                Global.Config["icq_xstatus_icqmood0"] = "17";
                Global.Config["icq_xstatus_icqmood1"] = "1";
                Global.Config["icq_xstatus_icqmood2"] = "2";
                Global.Config["icq_xstatus_icqmood3"] = "3";
                Global.Config["icq_xstatus_icqmood4"] = "4";
                Global.Config["icq_xstatus_icqmood5"] = "5";
                Global.Config["icq_xstatus_icqmood6"] = "6";
                Global.Config["icq_xstatus_icqmood7"] = "7";
                Global.Config["icq_xstatus_icqmood8"] = "8";
                Global.Config["icq_xstatus_icqmood9"] = "9";
                Global.Config["icq_xstatus_icqmood10"] = "10";
                Global.Config["icq_xstatus_icqmood11"] = "11";
                Global.Config["icq_xstatus_icqmood12"] = "12";
                Global.Config["icq_xstatus_icqmood13"] = "13";
                Global.Config["icq_xstatus_icqmood14"] = "14";
                Global.Config["icq_xstatus_icqmood15"] = "15";
                Global.Config["icq_xstatus_icqmood16"] = "16";
                Global.Config["icq_xstatus_icqmood17"] = "18";
                Global.Config["icq_xstatus_icqmood18"] = "19";
                Global.Config["icq_xstatus_icqmood19"] = "20";
                Global.Config["icq_xstatus_icqmood20"] = "21";
                Global.Config["icq_xstatus_icqmood21"] = "22";
                Global.Config["icq_xstatus_icqmood22"] = "23";
                Global.Config["icq_xstatus_icqmood23"] = "0";
                Global.Config["icq_xstatus_icqmood32"] = "29";
                Global.Config["icq_xstatus_icqmood33"] = "30";


                // The guard is cleared before the bundled plugins are registered. If
                // RegisterPlugin throws, a later Start still does not repeat the subscriptions.
                _first_init = false;

                // self-plugins
                RegisterPlugin(new SearchEmPlugin());
                RegisterPlugin(new PassChngPlugin());

			}
			
		}

        /// <summary>
        /// Accepts no commands; every command returns null.
        /// </summary>
        public object ProcessCommand(object command)
        {
            return null;
        }
        


        #region INetworkEvents

        /// <summary>
        /// These four forwarders pass ic's events to the global queue without switching threads, so
        /// queue handlers run on whatever thread ic raises them on.
        /// </summary>
        void ic_OnIncomingMessage(object eventdata)
        {
            Global.NotifyQueue.onIncomingMessage(eventdata);
        }

        void ic_OnContactChangeStatus(object eventdata)
        {
            Global.NotifyQueue.onContactChangeStatus(eventdata);
        }

        void ic_OnNetworkError(object eventdata)
        {
            Global.NotifyQueue.onNetworkError(eventdata);
        }

        /// <summary>
        /// A notify from ic comes back to NotifyQueue_OnProtocolNotify through the queue. This is
        /// how status changes made by the client reach the menu.
        /// </summary>
        void ic_OnProtocolNotify(object eventdata)
        {
            Global.NotifyQueue.onProtocolNotify(eventdata);
        }
        #endregion

		void ReadSettings()
		{


			// An empty UIN or password makes Connect open the settings instead of connecting.
			ic.loginUIN = Global.Config.ReadConfigValue("icq_uin", "");
			ic.loginPass = Global.Config.ReadConfigValue("icq_password", "");
			
			// read server from config. 
			ic.loginServer = Global.Config.ReadConfigValue("icq_server", "login.icq.com");
			// The port is kept as text, as read from config.
			ic.loginPort = Global.Config.ReadConfigValue("icq_serverport", "5190");

			// for servers given as host:port
			string [] tmp = ic.loginServer.Split(':');
			// A value is split only when it has exactly one colon, and the port part then replaces
			// icq_serverport; "srv:6000" gives server "srv" and port "6000". With no colon, or
			// with two or more, the whole value is used as the server.
			if(tmp.Length == 2)
			{
				ic.loginServer = tmp[0];
				ic.loginPort = tmp[1];
			}

			ic.settings_autoreconnect = Global.Config.ReadBoolValue("icq_autoreconnect", true);

			// Convert.ToBoolean accepts "True" or "False" in any letter case and throws
			// FormatException on other text, so these keys must hold one of the two.
			// icq_autoreconnect and icq_enable_connect_timeout go through ReadBoolValue instead.
			ic.settings_connectviaproxy = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_connectviaproxy", "False"));
			ic.settings_proxytype = Global.Config.ReadConfigValue("icq_proxytype", "socks5");
			ic.settings_proxyaddress = Global.Config.ReadConfigValue("icq_proxy_address", "");
			ic.settings_proxyport = Global.Config.ReadConfigValue("icq_proxy_port", "");
			ic.settings_proxylogin = Global.Config.ReadConfigValue("icq_proxy_login", "");
			ic.settings_proxypass = Global.Config.ReadConfigValue("icq_proxy_password", "");


			ic.settings_disablesrvlist = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_disablesrvlist2", "False"));
			ic.settings_serverlist = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_serverlist2", "True"));


			ic.settings_SendKA = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_send_ka", "False"));
			// The settings dialog writes these fields from free edit boxes, so text that is not a
			// number gives the default.
			if (!Int32.TryParse(Global.Config.ReadConfigValue("icq_ka_interval", "30"), out ic.settings_KA_interval)) ic.settings_KA_interval = 30;
			// The keep-alive interval and timeout fall back to 30 and 180 when the stored text is
			// not an integer.
			if (!Int32.TryParse(Global.Config.ReadConfigValue("icq_ka_timeout", "180"), out ic.settings_KA_Timeout)) ic.settings_KA_Timeout = 180;

			ic.settings_use_utf8_if_possible = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_use_utf8_if_possible", "True"));
			ic.settings_public_utf8_property = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_public_utf8_property", "True"));

			ic.use_md5_login = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_md5login", "True"));

			ic.status_showip = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_showip", "True"));
			ic.status_webaware = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_webaware", "false"));

			ic.typing_notify_support = Convert.ToBoolean(Global.Config.ReadConfigValue("icq_typingnotify", "False"));

			// The connect timeout falls back to 7 in the same way.
			if (!Int32.TryParse(Global.Config.ReadConfigValue("icq_connect_timeout", "7"), out ic.settings_connect_timeout)) ic.settings_connect_timeout = 7;
			ic.settings_enable_connect_timeout = Global.Config.ReadBoolValue("icq_enable_connect_timeout", true);

            
            // Both values are stored as integers and cast straight to the enums. The privacy
            // default 1 matches the first privacy menu item, whose Code is 1.
            ic.privacy_status = (icqPrivacyStatus)Global.Config.ReadIntValue("icq_privacy_status", 1);
			ic.xstatus = (icqXStatus)Global.Config.ReadIntValue("icq_xstatus_value", 0);

            // The code page comes from the global settings, not from an ICQ key.
            ic.settings_codepage = Global.Config.settings_codepage;

        }

		#region Handling Global Event
		// -------------------------------------------
		// Handling Global Event
		// -------------------------------------------
		void NotifyQueue_OnProtocolNotify(object eventdata)
		{
			// Only local status changes for this protocol are handled. mess.data carries the new
			// status, as in the notify posted by menuStatus_Click.
			dalreNorProtocolStatusMessage mess = (dalreNorProtocolStatusMessage)eventdata;

			if(mess.protocol != GetProtocolID()) return;

			if(mess.status != dalreNorProtocolState.ChangeLocalStatus) return;

			CheckStatus(mess.data);
		}

		void NotifyQueue_OnNetworkError(object eventdata)
		{
            dalreNorNetworkErrorMessage neterr = (dalreNorNetworkErrorMessage)eventdata;
			
			if(neterr.protocol != GetProtocolID()) return;

			// Any network error on this protocol shows Offline in the menu, whatever the cause.
			CheckStatus(dalreNorProtocolStatus.Offline);
		}


		void CheckStatus(dalreNorProtocolStatus status)
		{
			event_status = status;

            // Network events arrive off the UI thread, so the menu update is marshalled through
            // UIInvoke. event_status carries the value across, and a second event before
            // MenuInvoke runs replaces it.
            UIInvoke(new EventHandler(MenuInvoke));

		}

        /// <summary>
        /// Runs the handler on the main form's thread; this control never gets a window handle
        /// of its own to Invoke on. The search and password tabs show their boxes through it.
        /// </summary>
        internal static void UIInvoke(EventHandler handler)
        {
            // With no main form, or when the caller is already on its thread, the handler runs
            // directly on the caller's thread.
            Control ui = Global.MainForm;
            if (ui != null && ui.InvokeRequired)
                ui.Invoke(handler);
            else
                handler(null, EventArgs.Empty);
        }

        /// <summary>
        /// Radio-checks the status item whose SCode equals event_status across the status groups
        /// and leaves submenu headers alone. When no item matches, every leaf is unchecked.
        /// </summary>
        private void MenuInvoke(object sender, EventArgs args)
		{
            // On MSP the statuses sit under menuStatus in both layouts, so no short/full split is
            // needed there.
            if (Global.RunningDevice == "MSP")
            {
                foreach (GSMenuItem item in menuStatus.MenuItems)
                {
                    // Items with children are submenu headers and keep their state; only leaf
                    // items are compared with event_status.
                    if (item.MenuItems.Count <= 0)
                    {
                        item.Checked = item.SCode == event_status;
                    }
                }
            }
            else
            {
                // The short menu's statuses are the items of cm ahead of menuDopStatus; the full
                // menu's are under menuStatus.
                Menu statuses = (menuDopStatus != null) ? (Menu)cm : menuStatus;
                foreach (GSMenuItem item in statuses.MenuItems)
                {
                    // menuDopStatus follows the base statuses in cm. Stopping there leaves the
                    // privacy, xstatus and later items untouched.
                    if (item == menuDopStatus) break;
                    if (item.MenuItems.Count <= 0)
                    {
                        item.Checked = item.SCode == event_status;
                    }
                }
            }
            // The extra statuses are checked in the same call. Because the status codes in the two
            // lists are distinct, at most one leaf across both groups ends up checked.
            if (menuDopStatus != null)
            {
                foreach (GSMenuItem item in menuDopStatus.MenuItems)
                {
                    if (item.MenuItems.Count <= 0)
                    {
                        item.Checked = item.SCode == event_status;
                    }
                }
            }
       }

		void NotifyQueue_OnAfterInitPlugins(object eventdata)
		{

			// Connect to Protocol
			if(Global.Config.ReadBoolValue("icq_autoconnect", false))
			{
				// Connect still opens the settings instead of connecting when the UIN or password
				// is empty.
				Connect();
			}

            
           
		}
		#endregion
		

		#region Inherited functions from dalreNorProtocolPlugin
		public string Name()
		{
			return "Icq protocol (c) galrevo";
		}
		

		/// <summary>
		/// Disconnects through ic and saves the message count so the next Start resumes it.
		/// </summary>
		public void Stop()
		{
			// STOP!

			ic.SrvDisconnect(true);


            // save statistic data
            Global.Config["icq_session"] = messages_per_session.ToString();
		}

		public bool Connected()
		{
			return ic.isOnline;
		}

		public void Connect()
		{
			
			// Calling Connect again while online does nothing.
			if (ic.isOnline == false)
			{
				// The non-short-circuit | evaluates both tests. Either empty value opens this
				// plugin's short settings and returns.
				if((ic.loginUIN == string.Empty) | (ic.loginPass == string.Empty))
				{
					show_settings_Click(this, new EventArgs());
					return;
				}

				// Statistics go out before each connect attempt; they report, and then reset, the
				// count gathered since the previous one.
				SendStatistics();

				ic.Connect();
			}

		}

		public void SrvDisconnect(bool normal, string reason)
		{
			// reason is not passed on to ic.
			ic.SrvDisconnect(normal);
		}

		public void RequestInfo(dalreNor.Core.ContactItem ci)
		{
			ic.RequestInfo(ci);
		}

		public void RequestAuth(dalreNor.Core.ContactItem ci, string reason)
		{
			ic.SendAuthRequest(ci, reason);
		}

		public void SendAuthReply(ContactItem ci, string reason, bool val)
		{
			ic.SendAuthReply(ci, reason, val);
		}

		/// <summary>
		/// This must match the literal "ICQ" used in Start, in outgoing-message filtering and in
		/// the notify posted for Offline. Changing one means changing the others.
		/// </summary>
		public string GetProtocolID()
		{
			return "ICQ";
		}


		public void SaveContact(dalreNor.Core.ContactItem ci)
		{
			ic.SaveContact(ci);
		}


		public void RemoveContact(dalreNor.Core.ContactItem ci)
		{
			ic.RemoveContact(ci);
		}


		/// <summary>
		/// Reports the protocol tag, the message count and the login UIN through the connector.
		/// </summary>
		void SendStatistics()
		{
			fenlerenEvtetoConnector con = new fenlerenEvtetoConnector();

			fenlerenStatData sd = new fenlerenStatData();
			sd.protocol = "1";
			sd.number_mess = messages_per_session.ToString();
			sd.profile = ic.loginUIN;

			// Zeroed before the send; the value to report is already copied into sd as text.
			messages_per_session = 0;

			con.SendStatistics(sd);
		}
        #endregion


        #region Configuration section

        /// <summary>
        /// Builds the full settings section from ic's current values. Each item names the config
        /// key it edits, its caption key, a width and a control type.
        /// </summary>
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
		{
			// section
			fenlerenViewTreeSettings_Section section = new fenlerenViewTreeSettings_Section();
			string usersect = Global.Config.GetLangValue("[plug.icq]usersect");
			string protsect = Global.Config.GetLangValue("[plug.icq]protsect");
			string kasect = Global.Config.GetLangValue("[plug.icq]kasect");
			string netsect = Global.Config.GetLangValue("[plug.icq]netsect");
            string messages = Global.Config.GetLangValue("[plug.icq]automsg");
            section.name = Global.Config.GetLangValue("ICQ");
            // server host
            string configItem_server_host = Global.Config.ConstructCItem("03", "10", netsect, "icq_server", "[plug.icq]loginserver", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.loginServer);

            // The server item starts as a text box holding the current server. If the list file
            // exists under the application's Plugins folder, the item becomes a combo box instead.
            string serverListFile = Global.Config.settings_apppath + "Plugins\\icqservers.txt";
            if (File.Exists(serverListFile))
            {
                try
                {
                    // Items are joined with "|" with the current server first. A current "a" and
                    // file lines "b", "", "c" give "a|b|c", because blank lines are skipped.
                    string items = ic.loginServer;

                    using (StreamReader sr = new StreamReader(serverListFile, Encoding.ASCII))
                    {
                        string line;
                        while ((line = sr.ReadLine()) != null)
                        {
                            if (line != string.Empty)
                                items = items + "|" + line;
                        }

                    }

                    // The combo box gets width 60, where the text box had 30.
                    configItem_server_host = Global.Config.ConstructCItem("03", "10", netsect, "icq_server", "[plug.icq]loginserver", 60, fenlerenView.fenlerenViewControlTypes.Combobox, items);
                }
                catch (Exception e)
                {
                    // On any read error the text-box item built earlier is kept and the exception
                    // is only logged.
                    Global.Config.LogException("icqPlugin.cs:StartConfig", e);
                }
            }

            // ConstructCItem's first two arguments appear to order the items as section and
            // position.
            section.value = new string[] 
			{

				// user
                Global.Config.ConstructCItem("01", "01", usersect, "icq_uin", "[plug.icq]loginuin", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.loginUIN),
				Global.Config.ConstructCItem("01", "02", usersect, "icq_password", "[plug.icq]loginpass", 30, fenlerenView.fenlerenViewControlTypes.PasswordText, ic.loginPass), 

				// protocol
				Global.Config.ConstructCItem("02", "02", protsect, "icq_webaware", "[plug.icq]webaware", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.status_webaware.ToString()), 
				Global.Config.ConstructCItem("02", "02", protsect, "icq_showip", "[plug.icq]showip", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.status_showip.ToString()), 
				Global.Config.ConstructCItem("02", "02", protsect, "icq_disablesrvlist2", "[plug.icq]disablesrvlist", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.settings_disablesrvlist.ToString()), 
				Global.Config.ConstructCItem("02", "02", protsect, "icq_md5login", "[plug.icq]md5login", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.use_md5_login.ToString()), 
                Global.Config.ConstructCItem("02", "02", protsect, "icq_typingnotify", "[plug.icq]typingnotify", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.typing_notify_support.ToString()), 
				Global.Config.ConstructCItem("02", "02", protsect, "icq_use_utf8_if_possible", "[plug.icq]use_utf8", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.settings_use_utf8_if_possible.ToString()), 
				Global.Config.ConstructCItem("02", "02", protsect, "icq_public_utf8_property", "[plug.icq]public_utf8", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.settings_public_utf8_property.ToString()), 
				Global.Config.ConstructCItem("02", "02", protsect, "icq_autoconnect", "[plug.icq]autoconnect", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, Global.Config.ReadConfigValue("icq_autoconnect", "False")), 

				// ka
				Global.Config.ConstructCItem("04", "02", kasect, "icq_ka_timeout", "[plug.icq]ka_timeout", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.settings_KA_Timeout.ToString()), 
				Global.Config.ConstructCItem("04", "02", kasect, "icq_ka_interval", "[plug.icq]ka_interval", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.settings_KA_interval.ToString()), 
				Global.Config.ConstructCItem("04", "02", kasect, "icq_send_ka", "[plug.icq]sendka", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.settings_SendKA.ToString()), 

				// network 
				Global.Config.ConstructCItem("03", "01", netsect, "icq_connectviaproxy", "[plug.icq]connectviaproxy", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.settings_connectviaproxy.ToString()), 
                Global.Config.ConstructCItem("03", "02", netsect, "icq_proxy_address", "[plug.icq]settings_proxy_address", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.settings_proxyaddress), 
				Global.Config.ConstructCItem("03", "03", netsect, "icq_proxy_port", "[plug.icq]settings_proxy_port", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.settings_proxyport), 
				Global.Config.ConstructCItem("03", "04", netsect, "icq_proxy_password", "[plug.icq]settings_proxy_password", 30, fenlerenView.fenlerenViewControlTypes.PasswordText, ic.settings_proxypass), 
				Global.Config.ConstructCItem("03", "05", netsect, "icq_proxy_login", "[plug.icq]settings_proxy_login", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.settings_proxylogin), 
				Global.Config.ConstructCItem("03", "06", netsect, "icq_proxytype", "[plug.icq]proxytype", 30, fenlerenView.fenlerenViewControlTypes.Combobox, ic.settings_proxytype + "|socks5|http"), 

				Global.Config.ConstructCItem("03", "07", netsect, "icq_autoreconnect", "[plug.icq]autoreconnect", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.settings_autoreconnect.ToString()), 
				Global.Config.ConstructCItem("03", "08", netsect, "icq_enable_connect_timeout", "[plug.icq]icq_enable_connect_timeout", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, ic.settings_enable_connect_timeout.ToString()), 
				Global.Config.ConstructCItem("03", "09", netsect, "icq_connect_timeout", "[plug.icq]icq_connect_timeout", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.settings_connect_timeout.ToString()), 
				Global.Config.ConstructCItem("03", "11", netsect, "icq_serverport", "[plug.icq]loginport", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.loginPort), 
				configItem_server_host,

                // messages
                Global.Config.ConstructCItem("09", "01", messages, "", "[plug.icq]icq_xstatus_message", 1, fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("09", "02", messages, "icq_xstatus_message", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, Global.Config.ReadConfigValue("icq_xstatus_message", "")),

                Global.Config.ConstructCItem("09", "03", messages, "", "[plug.icq]icq_xstatus_title", 1, fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("09", "04", messages, "icq_xstatus_title", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, Global.Config.ReadConfigValue("icq_xstatus_title", "")),

                Global.Config.ConstructCItem("09", "05", messages, "", "[ST]AWAY", 1, fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("09", "06", messages, "icq_automessage_away", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, Global.Config.ReadConfigValue("icq_automessage_away", "")),

                Global.Config.ConstructCItem("09", "07", messages, "", "[ST]OCCUPIED", 1, fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("09", "08", messages, "icq_automessage_occupied", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, Global.Config.ReadConfigValue("icq_automessage_occupied", "")),

                Global.Config.ConstructCItem("09", "09", messages, "", "[ST]DND", 1, fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("09", "10", messages, "icq_automessage_dnd", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, Global.Config.ReadConfigValue("icq_automessage_dnd", "")),

                Global.Config.ConstructCItem("09", "11", messages, "", "[ST]FREEFORCHAT", 1, fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("09", "12", messages, "icq_automessage_freeforchat", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, Global.Config.ReadConfigValue("icq_automessage_freeforchat", "")),

                Global.Config.ConstructCItem("09", "13", messages, "", "[ST]NA", 1, fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("09", "14", messages, "icq_automessage_na", "", 99, fenlerenView.fenlerenViewControlTypes.Textbox, Global.Config.ReadConfigValue("icq_automessage_na", ""))


			};


			return section;
		}


		public fenlerenViewTreeSettings_Section MinimalConfig()
		{
			// section
			fenlerenViewTreeSettings_Section section = new fenlerenViewTreeSettings_Section();
			string usersect = Global.Config.GetLangValue("[plug.icq]usersect");
			section.name = Global.Config.GetLangValue("ICQ");

			// Only UIN and password, built with the shorter ConstructCItem overload that takes no
			// ordering codes; here the password comes before the UIN.
			section.value = new string[] 
			{

				// user
				Global.Config.ConstructCItem(usersect, "icq_password", "[plug.icq]loginpass", 30, fenlerenView.fenlerenViewControlTypes.PasswordText, ic.loginPass), 
				Global.Config.ConstructCItem(usersect, "icq_uin", "[plug.icq]loginuin", 30, fenlerenView.fenlerenViewControlTypes.Textbox, ic.loginUIN),
			};


			return section;
		}

		public void ReadConfig()
		{
			// Only ic's fields are refreshed. The menus are not rebuilt, so their check marks keep
			// the state set at startup or by clicks.
			ReadSettings();
		}


		public void CloseConfig()
		{
		}

        #endregion



        #region Menu Routines

        void CreateIcqMenu()
        {
            #region version-free section

                // Only the exact text "True" selects the short menu; "true" or any other text
                // gives the full one. A missing key reads as "True".
                bool short_menu = Global.Config.ReadConfigValue("icq_short_menu", "True") == "True";
                
                // Status menu
                cm = new ContextMenu();

                // Off MSP the menu hangs from a toolbar button inserted at the front of the
                // toolbar, showing the Offline icon at first.
                if (Global.RunningDevice != "MSP")
                {
                    fenlerenToolbarButton tb = new fenlerenToolbarButton();
                    tb.ButtonType = dalreNorToolBarButtonType.Protocol;
                    tb.SectionName = "protocols";
                    tb.FunctionName = GetProtocolID();
                    tb.ImageIndex = Global.GetStatusImageIndex(GetProtocolID(), GetProtocolID(), dalreNorProtocolStatus.Offline);
                    tb.DropDownMenu = cm;
                    
                    Global.MainToolBar.Insert(0, tb);
                }

            #endregion

            // number is passed through the builders and numbers the MSP ConnectMenu keys. With the
            // short menu on MSP the keys run ICQ0 status, ICQ1 extra statuses, ICQ2 privacy, ICQ3
            // xstatus, ICQ4 privacy lists, ICQ5 extras and ICQ6 settings; the full menu starts
            // privacy at ICQ1. Off MSP the counter still advances, but only the order of the cm
            // items matters.
            int number = 0;
            if (short_menu)
            {
                number = CreateShortStatusMenu();
            }
            else
            {
                number = CreateFullStatusesMenu();
            }
 
            number = CreatePrivacyMenu(number);

            number = CreateXStatusMenu(number);
            number = CreatePrivacyListsMenu(number);
            number = CreateExtrasMenu(number);

            
            // Not numbered, because it changes the INTF_INFO toolbar drop-downs rather than cm or
            // ConnectMenu.
            Add_Request_XSR_Menu();

			
			number = Create_SettingsMenu(number);
        }

        int CreateShortStatusMenu()
        {
            // create global menu for protocol
            int number = 0;
            GSMenuItem tmp_item;
            GSMenuItem rt;
            string[] statuses;
            dalreNorProtocolStatus[] sstatuses;
            GSMenuItem tt;
            string[] xstatuses;
            dalreNorProtocolStatus[] sxstatuses;

            #region version-free section

            // On MSP this header goes into ConnectMenu. Off MSP it is attached nowhere and the
            // statuses go straight into cm, but it is still kept as menuStatus.
            rt = new GSMenuItem();
            rt.Text = Global.Config.GetLangValue("[plug.icq]status");
            if (Global.RunningDevice == "MSP")
            {
                Global.ConnectMenu.Add("ICQ" + number.ToString(), rt);
            }
            menuStatus = rt;
            // The counter advances even off MSP, where the header was not added.
            number++;



            // build statuses list
            statuses = new string[]{
					Global.Config.GetLangValue("[ST]ONLINE"),
					Global.Config.GetLangValue("[ST]AWAY"),
					Global.Config.GetLangValue("[ST]NA"),
					Global.Config.GetLangValue("[ST]OCCUPIED"),
					Global.Config.GetLangValue("[ST]DND"),
					Global.Config.GetLangValue("[ST]INVISIBLE"),
					Global.Config.GetLangValue("[ST]OFFLINE")
				};

            // Must stay index-aligned with the names above: item i shows statuses[i] and carries
            // sstatuses[i].
            sstatuses = new dalreNorProtocolStatus[] {
					dalreNorProtocolStatus.Online,
					dalreNorProtocolStatus.Away,
					dalreNorProtocolStatus.NA,
					dalreNorProtocolStatus.OCCUPIED,
					dalreNorProtocolStatus.DND,
					dalreNorProtocolStatus.Invisible,
					dalreNorProtocolStatus.Offline
				};

            // add menu
            for (int i = 0; i < statuses.Length; i++)
            {
                tmp_item = new GSMenuItem();
                tmp_item.Text = statuses[i];
                tmp_item.SCode = sstatuses[i];
                tmp_item.Click += new EventHandler(menuStatus_Click);

                // Offline starts checked to match the disconnected state; MenuInvoke moves the
                // check later.
                if (tmp_item.SCode == dalreNorProtocolStatus.Offline)
                {
                    tmp_item.Checked = true;
                }

                if (Global.RunningDevice == "MSP")
                {
                    rt.MenuItems.Add(tmp_item);
                }
                else
                {
                    cm.MenuItems.Add(tmp_item);
                }
            }

            #endregion

            // create context menu
            tt = new GSMenuItem();
            tt.Text = Global.Config.GetLangValue("[plug.icq]short_menu_capt");
            if (Global.RunningDevice == "MSP")
            {
                Global.ConnectMenu.Add("ICQ" + number.ToString(), tt);
            }
            else
            {
                // Added after the base statuses, which makes it the stop marker in MenuInvoke's
                // scan of cm.
                cm.MenuItems.Add(tt);
            }
            menuDopStatus = tt;
            number++;

            // build statuses list
            xstatuses = new string[] {
					Global.Config.GetLangValue("[ST]FREEFORCHAT"),
					Global.Config.GetLangValue("[ST]EATING"),
					Global.Config.GetLangValue("[ST]EVIL"),
					Global.Config.GetLangValue("[ST]DEPRESSION"),
					Global.Config.GetLangValue("[ST]HOUSE"),
					Global.Config.GetLangValue("[ST]WORKING")
				};

            // Index-aligned with xstatuses, as for the base list.
            sxstatuses = new dalreNorProtocolStatus[] {
					dalreNorProtocolStatus.FFC,
					dalreNorProtocolStatus.EAT,
					dalreNorProtocolStatus.ANGRY,
					dalreNorProtocolStatus.DEPRESS,
					dalreNorProtocolStatus.HOME,
					dalreNorProtocolStatus.WORK
				};


            // add menu
            for (int i = 0; i < xstatuses.Length; i++)
            {
                tmp_item = new GSMenuItem();
                tmp_item.Text = xstatuses[i];
                tmp_item.SCode = sxstatuses[i];
                tmp_item.Click += new EventHandler(menuStatus_Click);

                if (tmp_item.SCode == dalreNorProtocolStatus.Offline)
                {
                    tmp_item.Checked = true;
                }

                // These items sit under the extra-statuses header on every device.
                tt.MenuItems.Add(tmp_item);
            }



            // Returns 2: one for the status header and one for the extra-statuses header.
            return number;
        }

        int CreateFullStatusesMenu()
        {
            // create global menu for protocol
            int number = 0;
            GSMenuItem rt;
            string[] statuses;
            dalreNorProtocolStatus[] sstatuses;
            GSMenuItem tmp_item;

            
            #region version-free section

            rt = new GSMenuItem();
            rt.Text = Global.Config.GetLangValue("[plug.icq]status");
            if (Global.RunningDevice == "MSP")
            {
                Global.ConnectMenu.Add("ICQ" + number.ToString(), rt);
            }
            else
            {
                // Off MSP the header is the first item of cm with the statuses under it.
                // menuDopStatus stays null, so MenuInvoke scans menuStatus.
                cm.MenuItems.Add(rt);
            }
            menuStatus = rt;
            number++;

            // build statuses list
            statuses = new string[]{
					Global.Config.GetLangValue("[ST]ONLINE"),
					Global.Config.GetLangValue("[ST]AWAY"),
					Global.Config.GetLangValue("[ST]NA"),
					Global.Config.GetLangValue("[ST]OCCUPIED"),
					Global.Config.GetLangValue("[ST]DND"),
					Global.Config.GetLangValue("[ST]INVISIBLE"),
					Global.Config.GetLangValue("[ST]FREEFORCHAT"),
					Global.Config.GetLangValue("[ST]EATING"),
					Global.Config.GetLangValue("[ST]EVIL"),
					Global.Config.GetLangValue("[ST]DEPRESSION"),
					Global.Config.GetLangValue("[ST]HOUSE"),
					Global.Config.GetLangValue("[ST]WORKING"),
					Global.Config.GetLangValue("[ST]OFFLINE")
				};

            // Same order as the names above; both arrays have 13 entries with Offline last.
            sstatuses = new dalreNorProtocolStatus[] {
					dalreNorProtocolStatus.Online,
					dalreNorProtocolStatus.Away,
					dalreNorProtocolStatus.NA,
					dalreNorProtocolStatus.OCCUPIED,
					dalreNorProtocolStatus.DND,
					dalreNorProtocolStatus.Invisible,
					dalreNorProtocolStatus.FFC,
					dalreNorProtocolStatus.EAT,
					dalreNorProtocolStatus.ANGRY,
					dalreNorProtocolStatus.DEPRESS,
					dalreNorProtocolStatus.HOME,
					dalreNorProtocolStatus.WORK,
					dalreNorProtocolStatus.Offline
				};

            // add menu
            for (int i = 0; i < statuses.Length; i++)
            {
                tmp_item = new GSMenuItem();
                tmp_item.Text = statuses[i];
                tmp_item.SCode = sstatuses[i];
                tmp_item.Click += new EventHandler(menuStatus_Click);

                if (tmp_item.SCode == dalreNorProtocolStatus.Offline)
                {
                    tmp_item.Checked = true;
                }

                rt.MenuItems.Add(tmp_item);
            }
            #endregion

            // Returns 1, since only the header was numbered.
            return number;
        }

        int CreatePrivacyMenu(int number)
        {
            GSMenuItem r, tmp_item;
            string[] s_names;

            // create menu
            r = new GSMenuItem();
            r.Text = Global.Config.GetLangValue("[plug.icq]privacy");
            if (Global.RunningDevice == "MSP")
            {
                Global.ConnectMenu.Add(GetProtocolID() + number.ToString(), r);
            }
            else
            {
                cm.MenuItems.Add(r);
            }
            number++;

            s_names = new string[] {
				Global.Config.GetLangValue("[plug.icq]privacy1"),
				Global.Config.GetLangValue("[plug.icq]privacy2"),
				Global.Config.GetLangValue("[plug.icq]privacy3"),
				Global.Config.GetLangValue("[plug.icq]privacy4"),
				Global.Config.GetLangValue("[plug.icq]privacy5")
			};

            for (int i = 0; i < s_names.Length; i++)
            {
                tmp_item = new GSMenuItem();
                tmp_item.Text = s_names[i];
                // Codes run from 1 to 5, so item i maps to icqPrivacyStatus value i+1. The item
                // matching ic.privacy_status starts checked; the default 1 checks the first item.
                tmp_item.Code = i + 1;
                if (tmp_item.Code == (int)ic.privacy_status)
                {
                    tmp_item.Checked = true;
                }
                tmp_item.Click += new EventHandler(menuPrivacyStatus_Click);
                r.MenuItems.Add(tmp_item);
            }

            // Kept so menuPrivacyStatus_Click can reach the sibling items.
            privacy_parent = r;

            return number;
        }

		int CreateExtrasMenu(int number)
		{
			GSMenuItem r, tmp_item;
			string[] s_names;

			// create menu
			r = new GSMenuItem();
			r.Text = Global.Config.GetLangValue("[plug.icq]extras");
			if (Global.RunningDevice == "MSP")
			{
				Global.ConnectMenu.Add(GetProtocolID() + number.ToString(), r);
			}
			else
			{
				cm.MenuItems.Add(r);
			}
			number++;

			// A single entry, the new-UIN registration. Its Code is 1, and menuExtras_Click does
			// not read it.
			s_names = new string[]
			{
				Global.Config.GetLangValue("[plug.icq]newuin"),
			};

			for (int i = 0; i < s_names.Length; i++)
			{
				tmp_item = new GSMenuItem();
				tmp_item.Text = s_names[i];
				tmp_item.Code = i + 1;
				tmp_item.Click += new EventHandler(menuExtras_Click);
				r.MenuItems.Add(tmp_item);
			}
			
			return number;
		}


        void menuExtras_Click(object sender, EventArgs e)
		{
			// connect to modem
			dalreNorPlugin plug1 = (dalreNorPlugin)dalreNor.Core.Global.Plugins._plugins["Agent.Plugins.Dialer.DialerPlugin"];
			if(plug1 != null)
				plug1.ProcessCommand("CONNECT");

			// get picture control
			Control ctrl = Global.MainForm.CreateUserArea(Global.Config.GetLangValue("[plug.icq]newuin"));
			// Without a user area no panel is built and newuin_tag is left as it was.
			if(ctrl == null) return;

			// A fresh tag per panel, so the controls and stage of an earlier registration are
			// dropped.
			newuin_tag = new TagData();

			// A tab item is unwrapped to its tab sheet, which is the control that receives the
			// children.
			if(ctrl.GetType() == typeof(fenlerenTabItem))
				ctrl = (ctrl as fenlerenTabItem).tabsheet;


			// constructing
			int current_top = 0;
			// VGA mode doubles control heights, so a default height h becomes 2h; the controls are
			// stacked down the area, and current_top tracks the next free row.
			int factor = Global.Config.settings_vgamode ? 2 : 1;

			Label lb = new Label();
			lb.Height *= factor;
			lb.Width = ctrl.ClientRectangle.Width - 2;
			lb.Location = new Point(0, current_top);
			lb.Text = Global.Config.GetLangValue("icq_enter_pass_for_newuin");
			ctrl.Controls.Add(lb);
			current_top += lb.Height;

			TextBox tb = new TextBox();
			tb.Height *= factor;
			tb.Width = ctrl.ClientRectangle.Width - 2;
			tb.Location = new Point(0, current_top);
			ctrl.Controls.Add(tb);
			current_top += tb.Height;

			Button btn = new Button();
			// The button takes the text box height, which is already scaled.
			btn.Height = tb.Height;
			btn.Width = ctrl.ClientRectangle.Width - 2;
			btn.Text = Global.Config.GetLangValue("icq_get_image_for_newuin");
			btn.Location = new Point(0, current_top);
			btn.Click += new EventHandler(get_image_btn_Click);
			ctrl.Controls.Add(btn);
			current_top += btn.Height;

			PictureBox pb = new PictureBox();
			pb.Location = new Point(0, current_top);
			pb.Width = ctrl.ClientRectangle.Width - 2;
			// The captcha area is a fixed 100 pixels high and not scaled by factor; newuin_tag.top
			// below records this picture box's top edge.
			pb.Height = 100;
			ctrl.Controls.Add(pb);

			// set tag
			newuin_tag.top = current_top;
			newuin_tag.textbox = tb;
			newuin_tag.label = lb;
			newuin_tag.button = btn;
			newuin_tag.ctrl = ctrl;
			newuin_tag.pb = pb;
			btn.Tag = newuin_tag;

		}

		void get_image_btn_Click(object sender, EventArgs e)
		{
			// Stage 0 subscribes to ic's results and requests the captcha image. The stage stays 0
			// until the image arrives, so clicking again before then sends another request.
			if(newuin_tag.stage==0)
			{
				// request the captcha image
				newuin_tag.label.Text = Global.Config.GetLangValue("icq_get_image_for_newuin_wait");

				ic.OnErrorGetUINImage += new dalreNorEvent(_OnErrorGetUINImage);
				ic.OnGetUINImage += new dalreNorEvent(_OnGetUINImage);

				ic.GetUINImage();
			}
			// At stage 1 the box holds the captcha text and newuin_tag.text holds the password
			// saved at stage 0. Both are sent, and the stage moves to 2 to wait for the new UIN.
			if(newuin_tag.stage==1)
			{
				newuin_tag.label.Text = Global.Config.GetLangValue("icq_register_newuin_wait");
				ic.SendNewUINData(newuin_tag.text, newuin_tag.textbox.Text);
					
				newuin_tag.stage = 2;
			}

			// At stage 3 the box shows the new UIN, which is written to config with the saved
			// password and re-read into ic. These tests are not else-linked, but stage 1 sets 2,
			// which no later test matches, so one block runs per click.
			if(newuin_tag.stage==3)
			{
				// set value
				Global.Config["icq_uin"] = newuin_tag.textbox.Text;
				Global.Config["icq_password"] = newuin_tag.text;
				ReadSettings();
			}

		}

        private void _OnErrorGetUINImage_Invoke(object sender, EventArgs args)
		{
			// The message depends on the stage at which the error arrives: 0 for the image
			// request, 2 for the registration.
			if(newuin_tag.stage==0)
			{
				newuin_tag.label.Text = Global.Config.GetLangValue("icq_get_image_error");
			}
			if(newuin_tag.stage==2)
			{
				newuin_tag.label.Text = Global.Config.GetLangValue("icq_get_uin_error");
			}
		}

		void _OnErrorGetUINImage(object eventdata)
		{
			// error, show message
			UIInvoke(new EventHandler(_OnErrorGetUINImage_Invoke));
		}


        private void _OnGetUINImage_Invoke(object sender, EventArgs Args)
		{
			// At stage 0 the payload is the image stream. The text typed so far becomes the
			// password, and the box is cleared for the captcha text.
			if(newuin_tag.stage==0)
			{
				// we get image, saved in eventdata
				System.IO.MemoryStream bmpstream = (System.IO.MemoryStream)OnGetUINImage_eventdata;
			
				// bmpstream is left open; a Bitmap built from a stream reads from that stream for
				// the bitmap's lifetime.
				Bitmap captch_image = new Bitmap(bmpstream);

				newuin_tag.text = newuin_tag.textbox.Text;
				newuin_tag.textbox.Text = string.Empty;

				newuin_tag.label.Text = Global.Config.GetLangValue("icq_enter_image_text");

				
				newuin_tag.button.Text = Global.Config.GetLangValue("icq_send_register_data");

				newuin_tag.stage = 1;


				newuin_tag.pb.Image = captch_image;
				newuin_tag.pb.Invalidate();

				return;

			}
			// At stage 2 the same event carries the new UIN as a string. It replaces the box text
			// for the stage 3 click.
			if(newuin_tag.stage==2)
			{
				newuin_tag.textbox.Text = (string)OnGetUINImage_eventdata;
				newuin_tag.label.Text = Global.Config.GetLangValue("icq_your_new_uin");

				newuin_tag.stage = 3;
				newuin_tag.button.Text = Global.Config.GetLangValue("icq_set_new_to_settings");

			}

		}

		void _OnGetUINImage(object eventdata)
		{
			// Stored before the hop so the invoked handler can read it. A second event before that
			// handler runs would overwrite it.
			OnGetUINImage_eventdata = eventdata;
			UIInvoke(new EventHandler(_OnGetUINImage_Invoke));

			
		}

        int CreatePrivacyListsMenu(int number)
        {
            GSMenuItem c;

            c = new GSMenuItem();
            c.Text = Global.Config.GetLangValue("[plug.icq]privacylists");
            if (Global.RunningDevice == "MSP")
            {
                Global.ConnectMenu.Add(GetProtocolID() + number.ToString(), c);
            }
            else
            {
                cm.MenuItems.Add(c);
            }
            // An action item with no children; each click builds a new panel.
            c.Click += new EventHandler(privacyLists_click);
            number++;

            return number;
        }

        void privacyLists_click(object sender, EventArgs e)
        {
            Control u = Global.MainForm.CreateUserArea(Global.Config.GetLangValue("[plug.icq]privacylists"));
            if (u == null) return;

            if (u.GetType() == typeof(fenlerenTabItem))
                u = (u as fenlerenTabItem).tabsheet;

            // ct is the running top edge as controls are stacked, and factor doubles heights in
            // VGA mode.
            int ct = 0;
            int factor = Global.Config.settings_vgamode ? 2 : 1;

            // area for user lists
            ComboBox cb = new System.Windows.Forms.ComboBox();
            cb.Location = new Point(0, ct);
            cb.Width = u.Width;
            cb.Height *= factor;

            ct += cb.Height;

            // Combo positions 0, 1 and 2 map to the visible, invisible and ignore lists in
            // privacy_list_name_changed.
            cb.Items.Add(Global.Config.GetLangValue("[plug.icq]list_visible"));
            cb.Items.Add(Global.Config.GetLangValue("[plug.icq]list_invisible"));
            cb.Items.Add(Global.Config.GetLangValue("[plug.icq]list_ignore"));

            cb.DropDownStyle = ComboBoxStyle.DropDownList;

            cb.SelectedValueChanged += new EventHandler(privacy_list_name_changed);

            u.Controls.Add(cb);
            privacy_cb = cb;


            // user lists
            TextBox tb = new TextBox();

            tb.Height *= factor;

            ListBox lb = new ListBox();
            lb.Location = new Point(0, ct);
            lb.Width = u.Width;

            // The list fills the height between the combo box and the bottom row holding the text
            // box.
            lb.Height = u.Height - ct - tb.Height;
            ct += lb.Height;
            u.Controls.Add(lb);
            privacy_lb = lb;

            tb.Location = new Point(0, ct);
            Button btn = new Button();
            privacy_btn = btn;
            btn.Height = tb.Height;

            btn.Text = "+";

            // The text box and the + button share the bottom row; the button keeps its default
            // width and sits one pixel to the right of the box.
            tb.Width = u.Width - 2 - btn.Width;
            btn.Location = new Point(tb.Width + 1, ct);
            btn.Click += new EventHandler(privacy_btn_Click);

            u.Controls.Add(tb);
            u.Controls.Add(btn);

            privacy_tb = tb;

            // Recomputed from the placed controls; ctrl_privacy_Resize repeats this whenever the
            // area resizes.
            privacy_lb.Height = privacy_tb.Top - (privacy_cb.Top + privacy_cb.Height);
            u.Resize += new EventHandler(ctrl_privacy_Resize);

            // This local cm hides the status-menu field of the same name; it is the list box's own
            // delete menu.
            ContextMenu cm = new ContextMenu();
            GSMenuItem m = new GSMenuItem();
            m.Text = Global.Config.GetLangValue("[plug.icq]list_delete");
            m.Click += new EventHandler(privacy_lb_delete_Click);
            cm.MenuItems.Add(m);
            lb.ContextMenu = cm;

        }



        void privacy_lb_delete_Click(object sender, EventArgs e)
        {
            // A delete needs both a selected row and a chosen list.
            if (privacy_lb.SelectedItem == null) return;
            if (selected_list == icqSSIType.None) return;

            // del
            ListBoxListItem item = (ListBoxListItem)privacy_lb.SelectedItem;
            // The removal is sent through ic and the row is dropped from the box at once.
            ic.SSI_RemoveItem(item.item, true);
            privacy_lb.Items.Remove(item);
        }

        void ctrl_privacy_Resize(object sender, EventArgs e)
        {
            Control s = (Control)sender;

            // Pins the + button and the text box to the bottom edge and stretches the list into
            // the space above. Widths are not adjusted.
            privacy_btn.Top = s.Height - privacy_btn.Height;
            privacy_tb.Top = privacy_btn.Top;

            privacy_lb.Height = privacy_tb.Top - (privacy_cb.Top + privacy_cb.Height);
        }

        void privacy_btn_Click(object sender, EventArgs e)
        {
            if (selected_list == icqSSIType.None) return;
            if (privacy_tb.Text == string.Empty) return;

            // Only the add request is sent. The box shows the new entry after
            // privacy_list_name_changed next rebuilds it.
            ic.SSI_AddItem(privacy_tb.Text, selected_list);
        }

        void privacy_list_name_changed(object sender, EventArgs e)
        {
            // Rebuilds the box from ic.ssi_items for the chosen list.
            privacy_lb.Items.Clear();

            switch (privacy_cb.SelectedIndex)
            {
                case 0:
                    selected_list = icqSSIType.VisibleListPermit;
                    break;
                case 1:
                    selected_list = icqSSIType.InvisibleListDeny;
                    break;
                case 2:
                    selected_list = icqSSIType.IgnoreListRecord;
                    break;
                default:
                    selected_list = icqSSIType.None;
                    break;
            }



            // Each SSI item is shown by name, with the contact's display name appended when the
            // contact list has it, as in "12345(Name)". Only items whose Type matches the chosen
            // list are added.
            foreach (SSI_Item si in ic.ssi_items.Items)
            {

                dalreNor.Core.ContactItem ci = dalreNor.Core.Global.Contacts.Find(si.Name, this);

                ListBoxListItem lbitem = new ListBoxListItem();
                lbitem.Name = si.Name;
                lbitem.item = si;
                if (ci != null) lbitem.Name = lbitem.Name + "(" + ci.DisplayName + ")";


                switch (privacy_cb.SelectedIndex)
                {
                    case 0:
                        if(si.Type == icqSSIType.VisibleListPermit)
                            privacy_lb.Items.Add(lbitem);
                        break;
                    case 1:
                        if(si.Type == icqSSIType.InvisibleListDeny)
                            privacy_lb.Items.Add(lbitem);
                        break;
                    case 2:
                        if(si.Type == icqSSIType.IgnoreListRecord)
                            privacy_lb.Items.Add(lbitem);
                        break;
                }

            }

        }

        int CreateXStatusMenu(int number)
        {
            GSMenuItem c;

            c = new GSMenuItem();
            c.Text = Global.Config.GetLangValue("[plug.icq]xstatus");
            if (Global.RunningDevice == "MSP")
            {
                Global.ConnectMenu.Add(GetProtocolID() + number.ToString(), c);
            }
            else
            {
                cm.MenuItems.Add(c);
            }
            // Opens the xstatus picker dialog rather than a submenu.
            c.Click += new EventHandler(select_xstatus_Click);
            number++;

            return number;
        }

        int Create_SettingsMenu(int number)
        {
            GSMenuItem c;

            c = new GSMenuItem();
            c.Text = Global.Config.GetLangValue("[plug.icq]icq_settings");
            if (Global.RunningDevice == "MSP")
            {
                Global.ConnectMenu.Add(GetProtocolID() + number.ToString(), c);
            }
            else
            {
                cm.MenuItems.Add(c);
            }
            // Opens the same short settings that Connect shows when the credentials are missing.
            c.Click += new EventHandler(show_settings_Click);
            number++;

            return number;
        }

        void show_settings_Click(object sender, EventArgs e)
        {
            Global.MainForm.Short_Settings(this);
        }


        void select_xstatus_Click(object sender, EventArgs e)
        {
            // The names are in icqXStatus order: MainForm_OnCloseSelectDialog turns a combo
            // position straight into the enum value, and this method indexes the array by the
            // current value.
            string[] ostatus = new string[]{
				Global.Config.GetLangValue("[plug.icq]xsNone"),
				Global.Config.GetLangValue("[plug.icq]xsAngry"),
				Global.Config.GetLangValue("[plug.icq]xsDuck"),
				Global.Config.GetLangValue("[plug.icq]xsTired"),
				Global.Config.GetLangValue("[plug.icq]xsParty"),
				Global.Config.GetLangValue("[plug.icq]xsBeer"),
				Global.Config.GetLangValue("[plug.icq]xsThinking"),
				Global.Config.GetLangValue("[plug.icq]xsEating"),
				Global.Config.GetLangValue("[plug.icq]xsTV"),
				Global.Config.GetLangValue("[plug.icq]xsFriends"),

				Global.Config.GetLangValue("[plug.icq]xsvCoffee"),
				Global.Config.GetLangValue("[plug.icq]xsMusic"),
				Global.Config.GetLangValue("[plug.icq]xsBusiness"),
				Global.Config.GetLangValue("[plug.icq]xsCamera"),
				Global.Config.GetLangValue("[plug.icq]xsFunny"),
				Global.Config.GetLangValue("[plug.icq]xsPhone"),
				Global.Config.GetLangValue("[plug.icq]xsGames"),
				Global.Config.GetLangValue("[plug.icq]xsCollege"),
				Global.Config.GetLangValue("[plug.icq]xsShopping"),
				Global.Config.GetLangValue("[plug.icq]xsSick"),

				Global.Config.GetLangValue("[plug.icq]xsSleeping"),
				Global.Config.GetLangValue("[plug.icq]xsSurfing"),
				Global.Config.GetLangValue("[plug.icq]xsInternet"),
				Global.Config.GetLangValue("[plug.icq]xsEngineering"),
				Global.Config.GetLangValue("[plug.icq]xsTyping"),
                Global.Config.GetLangValue("[plug.icq]xsBarbecue"),
                Global.Config.GetLangValue("[plug.icq]xsPPC"),
                Global.Config.GetLangValue("[plug.icq]xsMobile"),
                Global.Config.GetLangValue("[plug.icq]xsMan"),
                Global.Config.GetLangValue("[plug.icq]xsWC"),

                Global.Config.GetLangValue("[plug.icq]xsSmoking"),
                Global.Config.GetLangValue("[plug.icq]xsSex"),
                Global.Config.GetLangValue("[plug.icq]xsQuest"),
                Global.Config.GetLangValue("[plug.icq]xsGeometry"),
                Global.Config.GetLangValue("[plug.icq]xsLove"),
                Global.Config.GetLangValue("[plug.icq]xsReading"),
                Global.Config.GetLangValue("[plug.icq]xsGoogle"),
                Global.Config.GetLangValue("[plug.icq]xsRuLove")

			};

            #region version-free section

                // create window
                string icons_desc = "*IMG0,4 *IMG1,4 *IMG2,4 *IMG3,4 *IMG4,4 *IMG5,4 *IMG6,4 *IMG7,4 *IMG8,4 *IMG9,4 *IMG10,4 *IMG11,4 *IMG12,4 *IMG13,4 *IMG14,4 *IMG15,4 "
                        + "*IMG0,5 *IMG1,5 *IMG2,5 *IMG3,5 *IMG4,5 *IMG5,5 *IMG6,5 *IMG7,5 *IMG8,5 *IMG9,5 *IMG10,5 *IMG11,5 *IMG12,5 *IMG13,5 *IMG14,5 *IMG15,5 "
                        + "*IMG0,6 *IMG1,6 *IMG2,6 *IMG3,6 *IMG4,6";

                // The dialog gets the names, the saved xstatus message and the icon layout string.
                Global.MainForm.SetSelectByImagesMainStatus(ostatus, Global.Config.ReadConfigValue("icq_xstatus_message", string.Empty), icons_desc);
				
                ComboBox cb = Global.MainForm.GetSelectComboBox();
                // Preselects the current xstatus by its position in ostatus.
                cb.Text = ostatus[(int)ic.xstatus];
                // The handlers are added each time the dialog opens and removed when it closes.
                Global.MainForm.OnSelectImage += new dalreNorEvent(MainForm_OnSelectImage);
                Global.MainForm.OnCloseSelectDialog += new dalreNorEvent(MainForm_OnCloseSelectDialog);

            #endregion
        }

        void MainForm_OnCloseSelectDialog(object eventdata)
        {
            // Removing with a new delegate works because delegates compare by target and method.
            // The subscriptions made on open are dropped before the saved check.
            Global.MainForm.OnSelectImage -= new dalreNorEvent(MainForm_OnSelectImage);
            Global.MainForm.OnCloseSelectDialog -= new dalreNorEvent(MainForm_OnCloseSelectDialog);

            // eventdata is a bool that is true when the user saved; cancelling changes nothing.
            bool saved = (bool)eventdata;
            if (!saved) return;


            ComboBox cb = Global.MainForm.GetSelectComboBox();
            // The xstatus is taken from the combo box position, so the order of ostatus must match
            // the icqXStatus numbering. With nothing selected the current xstatus is kept.
            if (cb.SelectedIndex != -1) ic.xstatus = (icqXStatus)cb.SelectedIndex;

            TextBox tb = Global.MainForm.GetSelectTextBox();
            Global.Config["icq_xstatus_message"] = tb.Text;

            // if online -> send status
            if (ic.isOnline == true)
            {
                // When offline the new value is only stored, and ReadSettings loads it into ic on
                // a later start.
                ic.Set_xStatus(ic.xstatus);
            }

            Global.Config["icq_xstatus_value"] = ((int)ic.xstatus).ToString();

        }

        void MainForm_OnSelectImage(object eventdata)
        {
            int image_index = (int)eventdata;
            ComboBox cb = Global.MainForm.GetSelectComboBox();

            // Image index 63 selects combo position 0, 64 selects position 1, and so on.
            cb.SelectedIndex = image_index - 63;
        }

        void Add_Request_XSR_Menu()
        {


            // Skipped on MSP, as the toolbar button in CreateIcqMenu is.
            if (dalreNor.Core.Global.RunningDevice == "MSP") return;

            // add item for all toolbar buttons with INTF_INFO
            foreach (dalreNor.Controls.fenlerenToolbarButton tb in dalreNor.Core.Global.MainToolBar.Items)
            {
                // Each toolbar button whose FunctionName is INTF_INFO gets an "ICQ" submenu
                // holding the request item.
                if (tb.FunctionName == "INTF_INFO")
                {
                    // add ICQ point
                    GSMenuItem protitem = new GSMenuItem();
                    protitem.Text = Global.Config.GetLangValue("ICQ");
                    protitem.Tag = 0;
                    tb.DropDownMenu.MenuItems.Add(protitem);

                    GSMenuItem m = new GSMenuItem();
                    m.Text = Global.Config.GetLangValue("[plug.icq]request_xtext");
                    m.Tag = 0;
                    m.Click += new EventHandler(request_xtext_Click);

                    protitem.MenuItems.Add(m);
                }
            }

        }

        void request_xtext_Click(object sender, EventArgs e)
        {
            // Acts on the current contact, and only when this plugin owns it.
            ContactItem ci = Global.MainForm.CurrentContact;
            if (ci == null) return;
            if (ci.owner != this) return;

            ic.Send_XS_Text_Request(ci.ID);
        }

        void menuxStatus_Click(object sender, EventArgs e)
        {
            GSMenuItem item = (GSMenuItem)sender;

            foreach (MenuItem m in xstatus_parent.MenuItems)
            {
                m.Checked = false;
            }

            item.Checked = true;

            ic.Set_xStatus((icqXStatus)item.Code);

            Global.Config["icq_xstatus_value"] = item.Code.ToString();

        }

        void menuPrivacyStatus_Click(object sender, EventArgs e)
        {
            GSMenuItem item = (GSMenuItem)sender;

            // Radio behaviour: every sibling is cleared and then the clicked item is checked.
            foreach (MenuItem m in privacy_parent.MenuItems)
            {
                m.Checked = false;
            }

            item.Checked = true;

            // item.Code, from 1 to 5, becomes the privacy status, is sent through ic, and is saved
            // so that ReadSettings restores it.
            ic.privacy_status = (icqPrivacyStatus)item.Code;
            ic.SendPrivacyStatus();
            Global.Config["icq_privacy_status"] = item.Code.ToString();

        }



		void menuStatus_Click(object sender, EventArgs e)
		{
            GSMenuItem item = (GSMenuItem)sender;

            // Choosing Offline disconnects and posts a ChangeLocalStatus notify with Offline.
            // NotifyQueue_OnProtocolNotify then moves the menu check.
            if (item.SCode == dalreNorProtocolStatus.Offline)
			{
				ic.SrvDisconnect(true);
				dalreNorProtocolStatusMessage mess = new dalreNorProtocolStatusMessage();
				mess.status = dalreNorProtocolState.ChangeLocalStatus;
				mess.data = dalreNorProtocolStatus.Offline;
				mess.protocol = "ICQ";
				Global.NotifyQueue.onProtocolNotify(mess);

				return;
			}


			// If offline then connect
			if(ic.isOnline == false)
			{
				// Offline with another status chosen: connect, and leave the wanted status in ic
				// to be applied after login. Online needs no extra change.
				Connect();

				// set desired status after connect
                if (item.SCode != dalreNorProtocolStatus.Online)
				{
					ic.settings_autostatus_set = item.SCode;
					ic.settings_changestatus = true;
				}
				else
				{
					ic.settings_changestatus = false;
				}
        
			}
			else // simple set status
			{
                // Already online, so the status is sent directly.
                ic.SendStatus(item.SCode);
			}
		}



		#endregion




		#region NetworkEvents
		// -------------------------------------------
		// NetworkEvents
		// -------------------------------------------
		void NotifyQueue_OnOutgoingMessage(object eventdata)
		{
			dalreNorMessage mess = (dalreNorMessage)eventdata;

			// Only messages whose target contact has Proto "ICQ" go on.
			if(mess.tomsg.options["Proto"] != "ICQ") return;

			// Denied messages are skipped. Otherwise networktext, when not empty, is sent in place
			// of msgtext.
			if(mess.DenyProtocolSend) return;

			// ok - this message to ICQ contact

			string finally_msgtext = (mess.networktext == string.Empty) ? mess.msgtext : mess.networktext;
			
			// The flag passed to SendMessage is true only when the contact's saved CapsList
			// contains ic.capabilities_def[11] and the UTF-8 setting is on.
			bool utf_8 = !(mess.tomsg.nsave["CapsList"].IndexOf(ic.capabilities_def[11 ]) == -1);
			ic.SendMessage(mess.tomsg.ID, finally_msgtext, utf_8 && ic.settings_use_utf8_if_possible);

            // Counted for statistics after the send call.
            messages_per_session++;
		}

		void NotifyQueue_OnAddContact(object eventdata)
		{
			dalreNor.Core.ContactItem ci = (dalreNor.Core.ContactItem)eventdata;

			// Contacts of other protocols are ignored.
			if(ci.options["Proto"] == this.GetProtocolID())
			{
				ic.SendAddedcontact(ci.ID);
			}
		}

		#endregion

     }
}
