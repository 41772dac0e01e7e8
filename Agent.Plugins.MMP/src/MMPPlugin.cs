/*
 * Connects the host application to the MMP messaging protocol and to a mailbox. Start copies the
 * connection settings from the global config into the client `mc`. On the first call only, it also
 * builds the status and mail menu entries and subscribes to the host's notification queue. Chat
 * messages for contacts whose "Proto" option is "MMP" are sent through the client and counted, and
 * the count is saved on Stop and reported on the next Connect. The mail side creates a postman
 * object on first use from the stored credentials and a mail cache, then builds a folder tab. In
 * that tab, choosing a folder or a page loads ten headers per page into a list, three rows per
 * message. Reading, replying, forwarding and composing each add another tab, and a refresh runs on
 * a worker thread while the UI thread pumps messages behind a wait form that has a cancel button.
 */
using System;
using System.Drawing;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Collections.Generic;

using System.Windows.Forms;
using Agent.Core;
using dalreNor.Core;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using mGlobal = dalreNor.Core.Global;

namespace Agent.Plugins.MMP
{
	public class MMPPlugin : dalreNorProtocolPlugin, dalreNorPlugin, dalreNorConfigControlPlugin
	{
        /// <summary>
        /// Keeps the menu creation, the event subscriptions and the protocol registration to the
        /// first Start call, so a repeated Start only re-reads settings and replaces the mail
        /// cache.
        /// </summary>
        private bool _first_init = true;
        /// <summary>
        /// Protocol client that carries the credentials, server settings and connection state.
        /// Start sets its owner back to this plugin.
        /// </summary>
        public MMPClient mc = new MMPClient();

        private Hashtable controls = new Hashtable();
        /// <summary>
        /// Toolbar buttons that were visible when the folder tab was about to be selected; they are
        /// shown again when the user leaves that tab.
        /// </summary>
        private List<fenlerenToolbarButton> hide_buttons = new List<fenlerenToolbarButton>();

        /// <summary>
        /// Controls of the folder tab, keyed "folders", "list", "pages" and "label".
        /// CreateMailInterface clears and refills it each time it builds the tab.
        /// </summary>
        private Hashtable mail_controls = new Hashtable();
        /// <summary>
        /// Created anew by each Start, handed to a new postman, and cleared after a manual refresh.
        /// </summary>
        private MMPMailCache _mcache;

        /// <summary>
        /// These two buttons exist only on non-MSP devices, and the tab-change handlers that use
        /// them are attached only there too.
        /// </summary>
        private fenlerenToolbarButton new_mail;
        private fenlerenToolbarButton refresh_mail;

        /// <summary>
        /// The folder tab once it has been built. It stays null until the mailbox is first opened,
        /// and while it is null the mail buttons are kept hidden.
        /// </summary>
        private fenlerenTabItem postman_tab;
        /// <summary>
        /// Created on the first mailbox open. ReadSettings sets it back to null when the login or
        /// password changes, so the next open builds one with the new credentials.
        /// </summary>
        private fenlerenPostman postman;

        /// <summary>
        /// Set when the mailbox is opened and written to config by Stop. The previous value read
        /// from config is kept separately in the next field.
        /// </summary>
        private bool mmp_mailused = false;
        private bool mmp_mail_prevused = false;

        private bool mail_used_stat_send = false;

        /// <summary>
        /// Counts chat messages sent through the client since the last Connect. Stop saves it and
        /// Connect reports the saved value.
        /// </summary>
        private int messages_in_session = 0;

        ContextMenu mailbox_ContextMenu;
        /// <summary>
        /// The "move to" submenu item; its children are rebuilt from the postman's folder list
        /// whenever folders are reloaded.
        /// </summary>
        GSMenuItem folders;

        Thread mail_refresh;
        /// <summary>
        /// Set by the refresh worker or by the cancel button; mail_refresh_Click pumps UI messages
        /// until it becomes true.
        /// </summary>
        bool mail_refresh_exit = false;

        public MMPPlugin()
        {

        }

        /// <summary>
        /// Reads settings first, then creates the cache. On the very first call `_mcache` is still
        /// null inside ReadSettings, so its cache-folder update is skipped that time.
        /// </summary>
        public void Start()
        {
            mc.owner = this;
            ReadSettings();
            _mcache = new MMPMailCache();
            if (_first_init)
            {
                // CreateMmpMenu also creates the mail toolbar buttons, so no mail buttons or tab
                // hooks exist when the host has no connect menu.
                if (mGlobal.ConnectMenu != null) CreateMmpMenu();
                mGlobal.NotifyQueue.OnOutgoingMessage += new dalreNorEvent(NotifyQueue_OnOutgoingMessage);
                mGlobal.NotifyQueue.OnAddContact += new dalreNorEvent(NotifyQueue_OnAddContact);
                mGlobal.NotifyQueue.OnAfterInitPlugins += new dalreNorEvent(NotifyQueue_OnAfterInitPlugins);
                // Registering under the same ID that GetProtocolID returns lets the host route
                // requests for "MMP" contacts to this plugin.
                mGlobal.InstalledProtocols.Add("MMP", this);
                _first_init = false;
            }
        }

        /// <summary>
        /// Handles only the string command "OpenInbox", which opens the mailbox as if its toolbar
        /// button were clicked. It always returns null, and a command that is not a string fails at
        /// the cast.
        /// </summary>
        public object ProcessCommand(object command)
        {
            string cmd = (string)command;

            if (cmd == "OpenInbox")
                Postman_Click(this, new EventArgs());

            return null;
        }

        /// <summary>
        /// Copies the stored connection settings into the client and decides whether the current
        /// postman can be kept.
        /// </summary>
        private void ReadSettings()
        {
            string mmp_uin = mGlobal.Config.ReadConfigValue("mmp_uin", "");
            string mmp_password = mGlobal.Config.ReadConfigValue("mmp_password", "");
            mmp_mail_prevused = mGlobal.Config.ReadBoolValue("mmp_mailused", false);

            // Compares before overwriting: if either the stored login or the stored password
            // differs from what the client holds, the postman built with the old pair is dropped.
            if ((mc._username != mmp_uin) | (mc._userpass != mmp_password))
                postman = null;

            mc._username = mmp_uin;
            mc._userpass = mmp_password;
            mc.ConnectServer = mGlobal.Config.ReadConfigValue("mmp_server", "mrim.mail.ru");
            // Convert.ToInt32 throws on a stored value that is not numeric, for example "abc", and
            // this ends the settings load at this line.
            mc.ConnectPort = Convert.ToInt32(mGlobal.Config.ReadConfigValue("mmp_serverport", "2042"));
            // Any stored text other than the exact string "False" turns notifications off, so
            // "True" and also a lowercase "false" both disable them.
            mc.DisableMailNotify = mGlobal.Config.ReadConfigValue("mmp_disable_mail_notify", "False") != "False";
            mc.AutoReconnect = mGlobal.Config.ReadBoolValue("mmp_autoreconnect", true);
            // Parsed the same way as the port, with 0 as the default when nothing is stored.
            mc.ka_offset = Convert.ToInt32(mGlobal.Config.ReadConfigValue("mmp_ka_offset", "0"));
            if (_mcache != null) _mcache.UpdateCacheFolder();
        }

        /// <summary>
        /// Builds the four status choices and a settings entry. On MSP devices they go into the
        /// host's connect menu; elsewhere they go into the dropdown of a status toolbar button.
        /// </summary>
        private void CreateMmpMenu()
        {
            ContextMenu menu_status = new ContextMenu();
            // Every button here is inserted at index 0, so later inserts go in front. The final
            // order is status, refresh, new mail, then mailbox.
            Create_Postman_Button();

            if (mGlobal.RunningDevice != "MSP")
            {
                fenlerenToolbarButton tb_status = new fenlerenToolbarButton();
                tb_status.ButtonType = dalreNorToolBarButtonType.Protocol;
                tb_status.SectionName = "protocols";
                tb_status.FunctionName = GetProtocolID();
                tb_status.ImageIndex = mGlobal.GetStatusImageIndex(GetProtocolID(), GetProtocolID(), dalreNorProtocolStatus.Offline);
                tb_status.DropDownMenu = menu_status;
                mGlobal.MainToolBar.Insert(0, tb_status);
            }

            // Labels and status codes are parallel arrays, so entry i of one must match entry i of
            // the other in both order and length.
            string[] aStatuses = new string[] {
                mGlobal.Config.GetLangValue("[ST]ONLINE"), 
                mGlobal.Config.GetLangValue("[ST]AWAY"),
                mGlobal.Config.GetLangValue("[ST]INVISIBLE"),
                mGlobal.Config.GetLangValue("[ST]OFFLINE")
			                                 };
            dalreNorProtocolStatus[] aStatusIndex = new dalreNorProtocolStatus[] { dalreNorProtocolStatus.Online, dalreNorProtocolStatus.Away,
			                                                                  dalreNorProtocolStatus.Invisible, dalreNorProtocolStatus.Offline};
            // Gives the MSP connect-menu keys "MMP0" to "MMP3" for the four statuses and "MMP4"
            // for the settings entry that follows the loop.
            int device_index = 0;
            GSMenuItem tmi;

            for (int i = 0; i < aStatuses.Length; i++)
            {
                tmi = new GSMenuItem();
                tmi.Text = aStatuses[i];
                tmi.SCode = aStatusIndex[i];
                tmi.Click += new EventHandler(menuStatus_Click);




                if (mGlobal.RunningDevice == "MSP")
                {
                    mGlobal.ConnectMenu.Add(GetProtocolID() + device_index.ToString(), tmi);
                }
                else
                {
                    menu_status.MenuItems.Add(tmi);
                }

                device_index++;
            }
            // The settings entry always comes after the statuses.
            tmi = new GSMenuItem();
            tmi.Text = mGlobal.Config.GetLangValue("[plug.mmp]config_section");
            tmi.Click += new EventHandler(show_settings_Click);




            // The `else` below has no braces, so only the next statement belongs to it: on non-MSP
            // devices the settings entry goes into the status dropdown.
            if (mGlobal.RunningDevice == "MSP")
            {
                mGlobal.ConnectMenu.Add(GetProtocolID() + device_index.ToString(), tmi);
            }
            else

            menu_status.MenuItems.Add(tmi);
        }

        private void show_settings_Click(object sender, EventArgs e)
        {
            mGlobal.MainForm.Short_Settings(this);
        }

        /// <summary>
        /// Adds the mailbox, new-mail and refresh buttons on non-MSP devices and hooks the main
        /// form's tab events. The new-mail and refresh buttons start hidden and are shown only
        /// while the folder tab is selected.
        /// </summary>
        private void Create_Postman_Button()
        {
            if (mGlobal.RunningDevice != "MSP")
            {
                ContextMenu menu_status = new ContextMenu();
                fenlerenToolbarButton tb_mail = new fenlerenToolbarButton();
                tb_mail.ButtonType = dalreNorToolBarButtonType.Protocol;
                tb_mail.SectionName = "protocols";
                tb_mail.FunctionName = "INTF_POSTMAN";
                tb_mail.ImageIndex = mGlobal.Images["INTF_POSTMAN"];
                tb_mail.OnClick += new System.EventHandler(this.Postman_Click);
                mGlobal.MainToolBar.Insert(0, tb_mail);
                tb_mail = new fenlerenToolbarButton();
                tb_mail.ButtonType = dalreNorToolBarButtonType.Protocol;
                tb_mail.SectionName = "custom";
                tb_mail.FunctionName = "INTF_POSTMANNEWMSG";
                tb_mail.ImageIndex = mGlobal.Images["INTF_POSTMANNEWMSG"];
                tb_mail.OnClick += new System.EventHandler(this.Postman_newsmsg_Click);
                tb_mail.Visible = false;
                mGlobal.MainToolBar.Insert(0, tb_mail);
                new_mail = tb_mail;
                tb_mail = new fenlerenToolbarButton();
                tb_mail.ButtonType = dalreNorToolBarButtonType.Protocol;
                tb_mail.SectionName = "custom";
                tb_mail.FunctionName = "INTF_POSTMANREFRESH";
                tb_mail.ImageIndex = mGlobal.Images["INTF_POSTMANREFRESH"];
                tb_mail.OnClick += new System.EventHandler(this.Postman_refresh_Click);
                tb_mail.Visible = false;
                mGlobal.MainToolBar.Insert(0, tb_mail);
                refresh_mail = tb_mail;
                // The main form is cast to the application's form type to reach its tab control. A
                // different form type would throw here.
                Agent.Interface.gsForm f = (Agent.Interface.gsForm)mGlobal.MainForm;
                f.tabControl.SelectedIndexChanged += new dalreNor.Controls.SelectedHandler(mainfrom_tabControl_SelectedIndexChanged);
                f.tabControl.BeforeSelectedIndexChanged += new dalreNor.Controls.SelectedHandler(tabControl_BeforeSelectedIndexChanged);
            }
        }

        /// <summary>
        /// Runs before the selected tab changes and works together with the after-change handler
        /// below. When the sender is the folder tab, it records the currently visible buttons,
        /// leaving out the close and contact-list buttons. When the folder tab is the one being
        /// left, it hides the mail buttons and shows the recorded buttons again.
        /// </summary>
        void tabControl_BeforeSelectedIndexChanged(object sender, EventArgs e)
        {
            if (postman_tab == null)
            {
                new_mail.Visible = false;
                refresh_mail.Visible = false;
            }

            Agent.Interface.gsForm gsf = (Agent.Interface.gsForm)mGlobal.MainForm;
            // Only the tab held in `postman_tab` counts. Message and compose tabs carry the same
            // "Postman tab" tag but are different objects, so selecting them restores the normal
            // buttons.
            if (sender == postman_tab)
            {
                hide_buttons.Clear();
                foreach (fenlerenToolbarButton tbb in mGlobal.MainToolBar.Items)
                {
                    if ((tbb.FunctionName != "INTF_CLOSEWIN") & (tbb.FunctionName != "INTF_CONTACTLIST"))
                        if (tbb.Visible) hide_buttons.Add(tbb);
                }
                new_mail.Visible = true;
                refresh_mail.Visible = true;
            }
            else
            {
                if (gsf.tabControl.Selected == postman_tab)
                {
                    new_mail.Visible = false;
                    refresh_mail.Visible = false;
                    foreach (fenlerenToolbarButton tbb in hide_buttons)
                        tbb.Visible = true;
                }
            }
        }

        /// <summary>
        /// Runs after the selection has changed. If the folder tab is now selected, it hides every
        /// visible button except close and contact list, then shows the two mail buttons. The
        /// buttons must be shown after the loop, because the loop would otherwise hide them too.
        /// </summary>
        void mainfrom_tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (postman_tab == null)
            {
                new_mail.Visible = false;
                refresh_mail.Visible = false;
            }

            Agent.Interface.gsForm gsf = (Agent.Interface.gsForm)mGlobal.MainForm;
            if (gsf.tabControl.Selected == postman_tab)
            {
                foreach (fenlerenToolbarButton tbb in mGlobal.MainToolBar.Items)
                {
                    if ((tbb.FunctionName != "INTF_CLOSEWIN") & (tbb.FunctionName != "INTF_CONTACTLIST"))
                        if (tbb.Visible) tbb.Visible = false;
                }
                new_mail.Visible = true;
                refresh_mail.Visible = true;
            }
        }

        /// <summary>
        /// Connects automatically once all plugins have been initialized, if "mmp_autoconnect" is
        /// stored as true. The default is off.
        /// </summary>
        void NotifyQueue_OnAfterInitPlugins(object eventdata)
        {
            if (mGlobal.Config.ReadBoolValue("mmp_autoconnect", false)) Connect();
        }

        /// <summary>
        /// Disconnects first, then stores the mail-used flag and the count of messages sent this
        /// session as strings, for the next start.
        /// </summary>
        public void Stop()
        {
            mc.SrvDisconnect(true);
            mGlobal.Config["mmp_mailused"] = mmp_mailused.ToString();
            mGlobal.Config["mmp_sessiondata"] = messages_in_session.ToString();
        }

        public string Name()
        {
            return "MMP protocol v.0.4";
        }

        /// <summary>
        /// Reports authentication, not merely an open connection.
        /// </summary>
        public bool Connected()
        {
            return mc.Authentificated;
        }

        /// <summary>
        /// Does nothing when already authenticated. If the login or password is empty, it opens the
        /// settings instead of connecting.
        /// </summary>
        public void Connect()
        {
            if (!mc.Authentificated)
            {
                if ((mc._username == string.Empty) | (mc._userpass == string.Empty))
                {
                    show_settings_Click(this, new EventArgs());
                    return;
                }

                fenlerenEvtetoConnector statcon = new fenlerenEvtetoConnector();
                fenlerenStatData senddata = new fenlerenStatData();
                // Reports the count saved earlier and then replaces it with the in-memory count
                // before resetting that count. For example, Stop saved "5", so this Connect
                // reports "5". If three messages are sent before a later reconnect in the same
                // run, "3" is stored and reported by the Connect after that.
                senddata.number_mess = mGlobal.Config.ReadConfigValue("mmp_sessiondata", "0");
                mGlobal.Config["mmp_sessiondata"] = messages_in_session.ToString();
                messages_in_session = 0;
                senddata.profile = mc._username;

                // Statistics are sent before the client starts connecting.
                statcon.SendStatistics(senddata);

                mc.Connect();

            }
        }

        /// <summary>
        /// The reason text is not passed on; only the normal flag reaches the client.
        /// </summary>
        public void SrvDisconnect(bool normal, string reason)
        {
            mc.SrvDisconnect(normal);
        }

        public void RequestInfo(ContactItem ci)
        {
            mc.RequestInfo(ci.ID);
        }

        public void RequestAuth(ContactItem ci, String reason)
        {
            mc.RequestAuth(ci.ID, reason);
        }

        /// <summary>
        /// Replies only for contacts whose "Proto" option is this protocol's ID.
        /// </summary>
        public void SendAuthReply(ContactItem ci, string reason, bool accept)
        {
            if (ci.options["Proto"] == GetProtocolID()) mc.SendAuthMessage(ci.ID, accept, reason);
        }

        public String GetProtocolID()
        {
            return "MMP";
        }

        public void SaveContact(ContactItem ci)
        {
            // add
            mc.AddContactToList(ci);
        }

        public void RemoveContact(ContactItem ci)
        {
            mc.RemoveContactFromList(ci);
        }

        /// <summary>
        /// Describes the full settings section. Its seven entries use the same config keys that
        /// ReadSettings reads, plus "mmp_autoconnect". The current values are taken from the
        /// client, and the entries are listed from code "07" down to "01".
        /// </summary>
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            string sect;

            fenlerenViewTreeSettings_Section section = new fenlerenViewTreeSettings_Section();
            section.name = mGlobal.Config.GetLangValue("[plug.mmp]config_section");
            sect = section.name;

            string[] items = 
                {
                mGlobal.Config.ConstructCItem("01","07",sect,"mmp_ka_offset","[plug.mmp]ka_offset",30,fenlerenViewControlTypes.Textbox,mc.ka_offset.ToString()),
				
				mGlobal.Config.ConstructCItem("01","06",sect,"mmp_serverport","[plug.mmp]loginport",30,fenlerenViewControlTypes.Textbox,mc.ConnectPort.ToString()),
                mGlobal.Config.ConstructCItem("01","05",sect,"mmp_server","[plug.mmp]loginserver",30,fenlerenViewControlTypes.Textbox,mc.ConnectServer),
    			mGlobal.Config.ConstructCItem("01","04",sect,"mmp_disable_mail_notify","[plug.mmp]disable_mail_notify",10,fenlerenViewControlTypes.Checkbox,(mc.DisableMailNotify).ToString()),
				mGlobal.Config.ConstructCItem("01","03",sect,"mmp_autoconnect","[plug.mmp]autoconnect",10,fenlerenViewControlTypes.Checkbox,"False"),
				mGlobal.Config.ConstructCItem("01","02",sect,"mmp_password","[plug.icq]loginpass",30,fenlerenViewControlTypes.PasswordText,mc._userpass),
                mGlobal.Config.ConstructCItem("01","01",sect,"mmp_uin","[plug.mmp]loginuin",30,fenlerenViewControlTypes.Textbox,mc._username),
				};

            section.value = items;

            return section;
        }

        /// <summary>
        /// Reduced settings section with only the login and the password.
        /// </summary>
        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            string sect;

            fenlerenViewTreeSettings_Section section = new fenlerenViewTreeSettings_Section();
            section.name = mGlobal.Config.GetLangValue("MMP");
            sect = section.name;

            string[] items = 
				{
				mGlobal.Config.ConstructCItem(sect,"mmp_password","[plug.icq]loginpass",30,fenlerenViewControlTypes.PasswordText,mc._userpass),
                mGlobal.Config.ConstructCItem(sect,"mmp_uin","[plug.mmp]loginuin",30,fenlerenViewControlTypes.Textbox,mc._username),
				};

            section.value = items;

            return section;
        }

        /// <summary>
        /// Called to re-apply settings. Through ReadSettings it may drop the postman when the
        /// credentials have changed.
        /// </summary>
        public void ReadConfig()
        {
            ReadSettings();
        }

        public void CloseConfig()
        {
        }

        /// <summary>
        /// Sends chat messages addressed to "MMP" contacts unless sending is denied for this
        /// message. When the network text is not empty it is sent instead of the display text. Each
        /// message sent adds one to the session count.
        /// </summary>
        void NotifyQueue_OnOutgoingMessage(object eventdata)
        {
            dalreNorMessage message = (dalreNorMessage)eventdata;
            if (message.tomsg.options["Proto"] != GetProtocolID()) return;
            if (message.DenyProtocolSend) return;
            string msg_data = message.networktext == string.Empty ? message.msgtext : message.networktext;
            mc.SendMessage(message.tomsg.ID, msg_data);
            messages_in_session++;
        }

        void NotifyQueue_OnAddContact(object eventdata)
        {
        }

        /// <summary>
        /// Any status other than Online first raises an AskStatus notification that carries the
        /// chosen status. Offline then disconnects. If the client is not authenticated, choosing
        /// Online, Away or Invisible only starts Connect, and the status itself is not sent from
        /// here. Otherwise the status is sent to the server.
        /// </summary>
        void menuStatus_Click(object sender, EventArgs e)
        {
            GSMenuItem tmi = (GSMenuItem)sender;
            if (tmi.SCode != dalreNorProtocolStatus.Online)
            {
                dalreNorProtocolStatusMessage pcs = new dalreNorProtocolStatusMessage();
                pcs.status = dalreNorProtocolState.AskStatus;
                pcs.data = tmi.SCode;
                pcs.protocol = GetProtocolID();
                mGlobal.NotifyQueue.onProtocolNotify(pcs);
            }
            if (tmi.SCode == dalreNorProtocolStatus.Offline)
            {
                mc.SrvDisconnect(true);
                return;
            }
            if (!mc.Authentificated)
            {
                Connect();
                return;
            }
            mc.SendStatus(tmi.SCode);
        }

        private void Postman_refresh_Click(object sender, EventArgs e)
        {
            mail_refresh_Click(sender, e);
        }

        private void Postman_newsmsg_Click(object sender, EventArgs e)
        {
            CreateNewMessageInterface();
        }

        /// <summary>
        /// Opens or focuses the folder tab, makes sure a connected postman exists, and loads the
        /// folder list into both the folder combo and the "move to" submenu.
        /// </summary>
        private void Postman_Click(object sender, EventArgs e)
        {

            mmp_mailused = true;

            // The tab comes first because the combo and the submenu filled below belong to it.
            CreateMailInterface();
            if (postman == null)
            {
                postman = new fenlerenPostman(mc._username, mc._userpass, _mcache);
            }
            else if (!postman.Connected)
            {
                postman.ThreadConnect();
            }
            // Lets pending UI messages run before the folder request blocks the UI thread.
            mGlobal.ApplicationWait();
            // If the folder load fails, the user sees an error box and the tab stays empty.
            if (!postman.UpdateFoldersData(false))
            {
                MessageBox.Show("Ошибка связи с сервером.");
                return;
            }
            ComboBox cbmailbox = (ComboBox)mail_controls["folders"];
            cbmailbox.Items.Clear();
            folders.MenuItems.Clear();
            if (postman.folders != null)
            {
                string inbox = string.Empty;
                string item;
                foreach (fenlerenPostmanFolder folder in postman.folders)
                {

                    // Each entry reads "Name(count)", for example "Inbox(12)". Later handlers
                    // strip everything from the first '(' to get the name back.
                    item = folder.Name + "(" + folder.Messages.ToString() + ")";
                    cbmailbox.Items.Add(item);
                    // Remembers the entry for the folder whose name equals the inbox-name literal.
                    // If no folder matches, the combo text is set to an empty string below.
                    if (folder.Name == "Входящие") inbox = item;
                    GSMenuItem mi = new GSMenuItem();
                    mi.Text = folder.Name;
                    mi.Click += new System.EventHandler(this.mi_move_to_folder_Click);
                    mi.Tag = folder;
                    folders.MenuItems.Add(mi);
                }
                // Clears the page guard so that the page handler is not left blocked when the
                // folder selection loads the first page.
                block_pages_select = false;
                // Setting the text of a DropDownList combo selects the matching entry, and that
                // raises the folder handler, which loads the folder's first page.
                cbmailbox.Text = inbox;
            }
        }

        /// <summary>
        /// Rebuilds the folder combo and the submenu while keeping the current folder selected.
        /// When only_interface is true the server is not asked again, which is used after the
        /// refresh worker has already reloaded the data.
        /// </summary>
        private void UpdateFolders(bool only_interface, bool force_reload)
        {
            if (!only_interface) postman.UpdateFoldersData(force_reload);
            ComboBox cbmailbox = (ComboBox)mail_controls["folders"];
            // Strips the count: "Inbox(12)" becomes "Inbox". A text with no '(' is used as it is.
            int p = cbmailbox.Text.IndexOf('(');
            string foldr = cbmailbox.Text;
            if (p != -1)
                foldr = cbmailbox.Text.Substring(0, p);

            cbmailbox.Items.Clear();
            folders.MenuItems.Clear();
            if (postman.folders != null)
            {
                string item;
                foreach (fenlerenPostmanFolder folder in postman.folders)
                {

                    item = folder.Name + "(" + folder.Messages.ToString() + ")";
                    cbmailbox.Items.Add(item);
                    GSMenuItem mi = new GSMenuItem();
                    mi.Text = folder.Name;
                    mi.Click += new System.EventHandler(this.mi_move_to_folder_Click);
                    mi.Tag = folder;
                    folders.MenuItems.Add(mi);
                    // Maps the kept name to the new entry with its updated count, for example
                    // "Inbox(13)", so the same folder is selected again.
                    if (folder.Name == foldr) foldr = item;
                }
                cbmailbox.Text = foldr;
            }
        }

        /// <summary>
        /// Moves the selected message to the folder stored in the clicked submenu item's Tag, then
        /// reloads the folders from the server so the counts change.
        /// </summary>
        private void mi_move_to_folder_Click(object sender, EventArgs e)
        {
            GSMenuItem gsmi = (GSMenuItem)sender;
            fenlerenView maillist = (fenlerenView)mail_controls["list"];
            if (maillist.SelectedBlock == null) return;
            // All three rows of a message carry the same message Hashtable as Tag, so a click on
            // any of its rows finds the message.
            fenlerenViewItem message_item = maillist.items[maillist.SelectedBlock.ItemNo];
            Hashtable message = (Hashtable)message_item.Tag;
            if (postman.MoveMessage(message, (fenlerenPostmanFolder)gsmi.Tag))
                UpdateFolders(false, true);
        }

        /// <summary>
        /// Builds the folder tab: the folder combo on top, the header list in the middle, and a
        /// bottom row with the message-count label, the paging buttons and the page combo.
        /// </summary>
        private void CreateMailInterface()
        {
            Agent.Interface.gsForm f = (Agent.Interface.gsForm)mGlobal.MainForm;
            // Looks through the tabs in index order. The first one whose Tag is the string
            // "Postman tab" is selected and nothing is rebuilt; note that message and compose tabs
            // carry that tag as well.
            for (int i = 0; i < f.tabControl.Count; i++)
            {
                object tag = f.tabControl.GetItem(i).Tag;
                if (tag != null)
                    if (tag.GetType() == typeof(string))
                    {
                        string tag_s = (string)tag;
                        if (tag_s == "Postman tab")
                        {
                            if (f.tabControl.SelectedIndex != i) f.tabControl.SelectedIndex = i;
                            return;
                        }
                    }
            }
            fenlerenTabItem mailtab = f.tabControl.AddItem(mGlobal.Config.GetLangValue("[plug.mmp]folders_tab"), Color.LightSkyBlue);
            mailtab.Tag = "Postman tab";
            mailtab.ImageIndex = 46;
            postman_tab = mailtab;
            mailbox_ContextMenu = new ContextMenu();
            GSMenuItem mi;
            mi = new GSMenuItem();
            mi.Text = "Прочитать";
            mi.Code = 0;
            mi.Click += new EventHandler(this.item_mailbox_read_Click);
            mailbox_ContextMenu.MenuItems.Add(mi);
            mi = new GSMenuItem();
            mi.Text = "Ответить";
            mi.Code = 1;
            mi.Click += new EventHandler(this.item_mailbox_reply_Click);
            mailbox_ContextMenu.MenuItems.Add(mi);
            mi = new GSMenuItem();
            mi.Text = "Переадресовать";
            mi.Code = 1;
            mi.Click += new EventHandler(this.item_mailbox_forward_Click);
            mailbox_ContextMenu.MenuItems.Add(mi);
            mi = new GSMenuItem();
            mi.Text = "Удалить";
            mi.Code = 1;
            mi.Click += new EventHandler(this.item_mailbox_delete_Click);
            mailbox_ContextMenu.MenuItems.Add(mi);
            mi = new GSMenuItem();
            mi.Text = "Переместить в...";
            mi.Code = 2;
            mailbox_ContextMenu.MenuItems.Add(mi);
            // The "move to" item gets no handler of its own. Its children are added when the
            // folders are loaded.
            folders = mi;
            // Cleared before the keys are added again, because Hashtable.Add throws on a key that
            // is already present.
            mail_controls.Clear();
            // Doubles control heights and some widths in VGA mode.
            int DC = mGlobal.Config.settings_vgamode ? 2 : 1;
            // Running top coordinate; each control below is placed under the previous one.
            int last_h = 2;
            ComboBox c;
            c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Left = 1;
            c.Top = last_h;
            c.Height *= DC;
            c.Width = mailtab.tabsheet.ClientRectangle.Width - 2;
            mailtab.tabsheet.Controls.Add(c);
            mail_controls.Add("folders", c);
            c.SelectedValueChanged += new EventHandler(this.cb_mailbox_SelectedValueChanged);
            last_h += c.Height;
            // The list fills the space between the folder combo and a bottom strip one combo high.
            // For example, with a sheet 200 high and combos 20 high, the list gets top 22 and
            // height 200 - 22 - 20 - 2 = 156.
            Rectangle r = new Rectangle(1, last_h,
            mailtab.tabsheet.ClientRectangle.Width - 2,
                                        mailtab.tabsheet.ClientRectangle.Height - last_h - c.Height - 2);
            fenlerenView v = new fenlerenView(r, true);
            ((v.templates[0] as fenlerenViewTemplateString)).cutLines = true;
            v.Images = mGlobal.Config.SkinData.getImage("postman");
            v.OnDoubleClick += new fenlerenViewOnClick(this.view_mailbox_OnDoubleClick);
            v.BlockClick += new fenlerenViewOnClick(this.view_mailbox_BlockClick);
            v.ContextMenu = mailbox_ContextMenu;
            v.vKeyUp += new KeyEventHandler(this.mail_headers_view_KeyUp);
            v._id = "mail_headers";
            mailtab.tabsheet.Controls.Add(v);
            v.Focus();
            mail_controls.Add("list", v);
            last_h += r.Height;
            c = new ComboBox();
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.Top = last_h;
            c.Height *= DC;
            c.Width = 50;
            // The page combo is 50 wide and aligned to the right edge.
            c.Left = mailtab.tabsheet.ClientRectangle.Width - c.Width - 2;
            mailtab.tabsheet.Controls.Add(c);
            mail_controls.Add("pages", c);
            c.SelectedValueChanged += new EventHandler(this.cb_pages_SelectedValueChanged);
            // The ">" button sits just left of the page combo and the "<" button left of that. In
            // VGA mode each button is 30 wide.
            Button btn = new Button();
            btn.Width = 15 * DC; btn.Text = ">";
            btn.Top = last_h;
            btn.Left = c.Left - btn.Width - 2;
            btn.Height *= DC;
            btn.Click += new EventHandler(this.btn_nextpage_Click);
            mailtab.tabsheet.Controls.Add(btn);
            btn = new Button();
            btn.Width = 15 * DC;
            btn.Text = "<";
            btn.Top = last_h;
            btn.Left = c.Left - btn.Width * 2 - 2 * 2;
            btn.Height *= DC;
            btn.Click += new EventHandler(this.btn_prevpage_Click);
            mailtab.tabsheet.Controls.Add(btn);
            // Shows the total number of messages in the chosen folder, filled in by the folder
            // handler.
            Label lb = new Label();
            lb.Text = "";
            lb.Left = 1;
            lb.Width = c.Left - 2;
            lb.Height *= DC;
            lb.Top = last_h;
            mailtab.tabsheet.Controls.Add(lb);
            mail_controls.Add("label", lb);
            // Selecting the new tab fires the tab-change handlers, which switch the toolbar to the
            // mail buttons.
            f.tabControl.Selected = mailtab;
        }

        /// <summary>
        /// Each message takes three consecutive rows with MessageNo 0, 1 and 2. Subtracting
        /// MessageNo from the clicked row's index gives the message's first row, and the selection
        /// moves there by a relative step. For example, a click on index 7 with MessageNo 1 gives
        /// row 6; with the selection starting at index 3, the step is +3.
        /// </summary>
        void view_mailbox_BlockClick(object sender, fenlerenViewClickData eventdata)
        {
            if (eventdata.block == null) return;
            fenlerenView v = (fenlerenView)sender;
            fenlerenViewItem item = v.items[eventdata.block.ItemNo];
            fenlerenViewItemCollection items = v.items;
            if (item.MessageNo == -1) return;
            int p = items.IndexOf(item) - item.MessageNo;

            // With no current selection there is no reference row, so nothing moves.
            if (items.SelStart != null)
            {
                int cp = items.IndexOf(items.SelStart);
                p = p - cp;
                items.SelStep(p);
                v.Invalidate();
            }
        }

        /// <summary>
        /// Up and Down move by three rows, which is one whole message. Return opens the message
        /// whose rows are selected.
        /// </summary>
        void mail_headers_view_KeyUp(object sender, KeyEventArgs e)
        {
            fenlerenView v = (fenlerenView)sender;
            if (e.KeyCode == Keys.Up)
            {
                v.items.SelStep(-3);
                v.Invalidate();
            }
            if (e.KeyCode == Keys.Down)
            {
                v.items.SelStep(3);
                v.Invalidate();
            }
            if ((e.KeyCode == Keys.Return) & (v.items.SelStart != null))
            {
                fenlerenViewItem item = v.items.SelStart;
                Hashtable message = (Hashtable)item.Tag;
                this.CreateMessageInterface(message);
            }
        }

        /// <summary>
        /// Goes back one page by changing the page combo text, which raises the page handler. On
        /// page 1 nothing happens, and text that is not a number makes int.Parse throw.
        /// </summary>
        private void btn_prevpage_Click(object sender, EventArgs e)
        {
            ComboBox cbpage = (ComboBox)mail_controls["pages"];
            int page_id = int.Parse(cbpage.Text);
            page_id--;
            if (page_id < 1) return;

            cbpage.Text = page_id.ToString();
        }

        /// <summary>
        /// Uses the folder that the folder handler stored in the page combo's Tag. For example,
        /// with the text "2" it calls Load_Headers for the folder with 10 and 2, then sets "3",
        /// which makes the page handler load zero-based page 2.
        /// </summary>
        private void btn_nextpage_Click(object sender, EventArgs e)
        {
            ComboBox cbpage = (ComboBox)mail_controls["pages"];
            fenlerenPostmanFolder folder = (fenlerenPostmanFolder)cbpage.Tag;
            int page_id = int.Parse(cbpage.Text);
            if (folder.rList == string.Empty) return;
            postman.Load_Headers(folder, 10, page_id);
            cbpage.Text = (page_id + 1).ToString();
        }

        /// <summary>
        /// Reloads the folder data on a worker thread while the UI thread keeps pumping behind the
        /// wait form.
        /// </summary>
        private void mail_refresh_Click(object sender, EventArgs e)
        {

            OpenWaitForm(new EventHandler(mail_refresh_cancel_handler));
            // Reset before the worker starts, so that a true left over from an earlier refresh or
            // cancel does not end the wait loop at once.
            mail_refresh_exit = false;
            mail_refresh = new Thread(new ThreadStart(mail_refresh_thread));
            mail_refresh.Start();
            // The UI thread keeps pumping messages until either the worker or the cancel button
            // sets the flag. The cache clear and folder redraw below run in both cases.
            while (!mail_refresh_exit)
                mGlobal.ApplicationWait();
            // The cache and session are reset only after the worker has finished or its request was
            // cancelled, so they are not cleared while UpdateFoldersData may still be using them.
            _mcache.ClearCache();
            postman.ResetSession();
            UpdateFolders(true, false);
            CloseWaitForm();
        }

        /// <summary>
        /// Sets the flag once UpdateFoldersData returns, whatever its result.
        /// </summary>
        void mail_refresh_thread()
        {
            postman.UpdateFoldersData(true);
            mail_refresh_exit = true;
        }


        void mail_refresh_cancel_handler(object sender, EventArgs e)
        {
            // The postman's pending request is cancelled, so UpdateFoldersData returns with no
            // result and clears its own state; the flag is set here to end the wait loop at once.
            postman.CancelRequest();
            mail_refresh_exit = true;
        }

        /// <summary>
        /// Opens the selected message in a new tab. Unlike a double-click, it does not mark the
        /// message as read.
        /// </summary>
        private void item_mailbox_read_Click(object sender, EventArgs e)
        {
            fenlerenView maillist = (fenlerenView)mail_controls["list"];
            if (maillist.SelectedBlock == null) return;
            fenlerenViewItem message_item = maillist.items[maillist.SelectedBlock.ItemNo];
            Hashtable message = (Hashtable)message_item.Tag;

            this.CreateMessageInterface(message);
        }

        /// <summary>
        /// Asks for confirmation with No as the default button, and only a Yes answer removes the
        /// message through the postman.
        /// </summary>
        private void item_mailbox_delete_Click(object sender, EventArgs e)
        {
            fenlerenView maillist = (fenlerenView)mail_controls["list"];
            if (maillist.SelectedBlock == null) return;
            fenlerenViewItem message_item = maillist.items[maillist.SelectedBlock.ItemNo];
            Hashtable message = (Hashtable)message_item.Tag;

            DialogResult res = MessageBox.Show("Действительно удалить сообщение?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (res == DialogResult.Yes)
            {
                postman.RemoveMessage(message);
            }
        }

        /// <summary>
        /// Opens a compose tab with the sender's address as recipient and the subject prefixed with
        /// "Re: ", then puts the focus in the recipient field.
        /// </summary>
        private void item_mailbox_reply_Click(object sender, EventArgs e)
        {
            fenlerenView maillist = (fenlerenView)mail_controls["list"];
            if (maillist.SelectedBlock == null) return;
            fenlerenViewItem message_item = maillist.items[maillist.SelectedBlock.ItemNo];
            Hashtable message = (Hashtable)message_item.Tag;

            Hashtable new_message_window_controls = this.CreateNewMessageInterface();
            TextBox tb;
            tb = (TextBox)new_message_window_controls["to"];
            tb.Text = (string)message["FromEmail"];
            tb = (TextBox)new_message_window_controls["subj"];
            tb.Text = "Re: " + ((string)message["Subject"]);
            tb = (TextBox)new_message_window_controls["to"];
            tb.Focus();
        }

        /// <summary>
        /// Opens a compose tab with the subject prefixed with "Fwd: " and the decoded text body
        /// below a fixed header line. The recipient is left empty for the user to fill in.
        /// </summary>
        private void item_mailbox_forward_Click(object sender, EventArgs e)
        {
            fenlerenView maillist = (fenlerenView)mail_controls["list"];
            if (maillist.SelectedBlock == null) return;
            fenlerenViewItem message_item = maillist.items[maillist.SelectedBlock.ItemNo];
            Hashtable message = (Hashtable)message_item.Tag;

            Hashtable new_message_window_controls = CreateNewMessageInterface();
            TextBox tb1, tb2, tb3;
            tb1 = (TextBox)new_message_window_controls["to"];
            tb2 = (TextBox)new_message_window_controls["subj"];
            tb2.Text = "Fwd: " + ((string)message["Subject"]);
            tb3 = (TextBox)new_message_window_controls["body"];
            Hashtable decoded = postman.LoadMessage(message);
            object mbody;
            mbody = decoded["Body_Text_TEXT"];
            if (mbody != null)
            {
                tb3.Text = "пересылаемое письмо: \r\n" + (string)mbody;
            }
            // Changes the body Tag from "NEW" to "FWD", which makes the send handler pass "1" as
            // the forward flag.
            tb3.Tag = "FWD";
            tb1.Focus();
        }

        /// <summary>
        /// Loads the message through the postman and shows it in a new tab titled with the subject.
        /// A header row with the sender's name, address and subject is followed by the body. The
        /// tab gets content only when the decoded message has a "Body_Text_TEXT" entry; otherwise
        /// it stays empty.
        /// </summary>
        private void CreateMessageInterface(Hashtable message)
        {
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            Agent.Interface.gsForm f = (Agent.Interface.gsForm)mGlobal.MainForm;
            // The subject is shown with the &quot; and &#039; entities turned back into quote
            // characters.
            string tabcaption = ((string)message["Subject"]).Replace("&quot;", "\"");
            tabcaption = tabcaption.Replace("&#039;", "'");
            fenlerenTabItem mailtab = f.tabControl.AddItem(tabcaption, Color.LightSkyBlue);
            mailtab.Tag = "Postman tab";
            int DC = mGlobal.Config.settings_vgamode ? 2 : 1;
            int last_h = 2;

            Rectangle r = new Rectangle(1, last_h,
                mailtab.tabsheet.ClientRectangle.Width - 2,
                                        mailtab.tabsheet.ClientRectangle.Height - last_h - 2);

            fenlerenView mailview = new fenlerenView(r, true);
            mailtab.tabsheet.Controls.Add(mailview);
            last_h += r.Height;

            // The tab and its view are created before the load, so the tab exists even when the
            // message has no text body.
            Hashtable decoded = postman.LoadMessage(message);
            object mbody;
            string body;
            mbody = decoded["Body_Text_TEXT"];
            if (mbody != null)
            {
                body = "<b>From: </b>{0}, {1}\r\n<b>Subject: </b>{2}";
                body = string.Format(body, message["FromName"], message["FromEmail"], tabcaption);
                this.AddMessage(mailview, body, Color.LightSkyBlue, Color.Black, decoded, GSMsg.CENTERTEXT);
                body = (string)mbody;
                AddMessage(mailview, body, Color.White, Color.Black, decoded, GSMsg.CENTERTEXT);
            }

            f.tabControl.Selected = mailtab;
            System.Windows.Forms.Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Builds a compose tab and returns its controls keyed "from", "to", "subj", "body" and
        /// "tabsheet". The same Hashtable goes into the send button's Tag so that the send handler
        /// can read the fields.
        /// </summary>
        private Hashtable CreateNewMessageInterface()
        {
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            Agent.Interface.gsForm f = (Agent.Interface.gsForm)mGlobal.MainForm;
            fenlerenTabItem mailtab = f.tabControl.AddItem("Новое письмо", Color.LightSkyBlue);
            mailtab.Tag = "Postman tab";
            Hashtable controls_temp = new Hashtable();
            int DC = mGlobal.Config.settings_vgamode ? 2 : 1;

            int last_h = 2;
            Label lb = new Label();
            lb.Text = "От: ";
            lb.Left = 1;
            lb.Top = last_h;
            lb.Width = 40 * DC;
            lb.Height *= DC;
            mailtab.tabsheet.Controls.Add(lb);
            TextBox tb = new TextBox();
            tb.Text = mc._username;
            tb.Left = (lb.Left + lb.Width) + 2;
            tb.Width = (mailtab.tabsheet.ClientRectangle.Width) - tb.Left - 2;
            tb.Height = lb.Height;
            controls_temp.Add("from", tb);
            mailtab.tabsheet.Controls.Add(tb);
            last_h += lb.Height;
            lb = new Label();
            lb.Text = "Кому: ";
            lb.Left = 1;
            lb.Top = last_h;
            lb.Width = 40 * DC;
            lb.Height *= DC;
            mailtab.tabsheet.Controls.Add(lb);
            tb = new TextBox();
            tb.Left = (lb.Left + lb.Width) + 2;
            tb.Width = (mailtab.tabsheet.ClientRectangle.Width) - tb.Left - 2;
            tb.Height = lb.Height;
            tb.Top = last_h;
            controls_temp.Add("to", tb);
            mailtab.tabsheet.Controls.Add(tb);
            last_h += lb.Height + 2;
            lb = new Label();
            lb.Text = "Тема: ";
            lb.Left = 1;
            lb.Top = last_h;
            lb.Width = 40 * DC;
            lb.Height *= DC;
            mailtab.tabsheet.Controls.Add(lb);
            tb = new TextBox();
            tb.Left = (lb.Left + lb.Width) + 2;
            tb.Width = (mailtab.tabsheet.ClientRectangle.Width) - tb.Left - 2;
            tb.Height = lb.Height;
            tb.Top = last_h;
            controls_temp.Add("subj", tb);
            mailtab.tabsheet.Controls.Add(tb);
            last_h += lb.Height + 2;

            // The button is created before the body box because the body's height is whatever is
            // left above the button.
            Button btn = new Button();
            btn.Height *= DC;
            btn.Text = "Отправить";
            btn.Click += new EventHandler(this.btn_sendmail_Click);
            btn.Tag = controls_temp;
            tb = new TextBox();
            tb.Left = 1;
            tb.Top = last_h;
            tb.Width = (mailtab.tabsheet.ClientRectangle.Width) - 2;
            tb.Multiline = true;
            tb.Height = (mailtab.tabsheet.ClientRectangle.Height) - last_h - btn.Height - 2;
            // Marks the body as a new letter; forwarding changes this Tag to "FWD".
            tb.Tag = "NEW";
            controls_temp.Add("body", tb);
            mailtab.tabsheet.Controls.Add(tb);
            last_h += tb.Height + 2;

            btn.Top = last_h;
            mailtab.tabsheet.Controls.Add(btn);
            controls_temp.Add("tabsheet", mailtab);
            f.tabControl.Selected = mailtab;
            System.Windows.Forms.Cursor.Current = Cursors.Default;
            return controls_temp;
        }

        /// <summary>
        /// Sends the compose tab's fields through the postman. The forward flag is "1" only when
        /// the body Tag is "FWD". On success the compose tab is removed; on failure it stays open
        /// so the letter can be sent again.
        /// </summary>
        private void btn_sendmail_Click(object sender, EventArgs e)
        {
            Hashtable controls_global = (Hashtable)(sender as Button).Tag;

            string subj = ((TextBox)controls_global["subj"]).Text;
            string msg_from = ((TextBox)controls_global["from"]).Text;
            string msg_to = ((TextBox)controls_global["to"]).Text;
            string body = ((TextBox)controls_global["body"]).Text;
            string fwd = (string)((TextBox)controls_global["body"]).Tag == "FWD" ? "1" : "0";

            if (postman.SendMessage(msg_from, msg_to, subj, body, fwd))
            {
                MessageBox.Show("Сообщение отправлено");
                fenlerenTabItem tabitem = (fenlerenTabItem)controls_global["tabsheet"];
                Agent.Interface.gsForm f = (Agent.Interface.gsForm)mGlobal.MainForm;
                f.tabControl.RemoveItem(tabitem);
                return;
            }
            MessageBox.Show("Сбой при отправке сообщения");
        }

        /// <summary>
        /// Opens the message, then marks it read on the server. On success the local flag is
        /// replaced and the current page is reloaded, so the message no longer shows the unread
        /// style.
        /// </summary>
        private void view_mailbox_OnDoubleClick(object sender, fenlerenViewClickData eventdata)
        {
            if (eventdata.block == null) return;
            fenlerenView v = (fenlerenView)sender;
            fenlerenViewItem item = v.items[eventdata.block.ItemNo];
            Hashtable message = (Hashtable)item.Tag;
            this.CreateMessageInterface(message);
            if (postman.MarkMessageAsRead(message))
            {
                // Removed and then added, because Hashtable.Add throws when the key already
                // exists.
                message.Remove("FlagUnread");
                message.Add("FlagUnread", "0");
                this.cb_pages_SelectedValueChanged(this, new EventArgs());
            }
        }

        /// <summary>
        /// Set while the folder handler fills the page combo, so that its changes do not start a
        /// second page load.
        /// </summary>
        bool block_pages_select = false;

        /// <summary>
        /// Loads the page named in the page combo, counting from 1 in the combo and from 0
        /// internally; for example, "1" loads page 0. The list is cleared first, so it stays empty
        /// when the folder reports fewer loaded pages than the requested index.
        /// </summary>
        private void cb_pages_SelectedValueChanged(object sender, EventArgs e)
        {
            if (block_pages_select) return;
            fenlerenView v = (fenlerenView)mail_controls["list"];
            ComboBox cbpage = (ComboBox)mail_controls["pages"];
            v.items.Clear();
            v.ForceRefreshItems();
            int pg_i = (int.Parse(cbpage.Text)) - 1;
            fenlerenPostmanFolder fold = (fenlerenPostmanFolder)cbpage.Tag;

            if (fold.PageLoaded < pg_i) return;
            LoadPage_N_Folder(fold, pg_i);

        }

        /// <summary>
        /// Finds the folder by the combo text with the count stripped off. It then fills the
        /// message-count label and the page combo, stores the folder in the page combo's Tag and
        /// loads the first page.
        /// </summary>
        void cb_mailbox_SelectedValueChanged(object sender, EventArgs e)
        {
            if (postman.folders == null) return;
            System.Windows.Forms.Cursor.Current = Cursors.WaitCursor;
            ComboBox cbmailbox = (ComboBox)mail_controls["folders"];
            fenlerenView v = (fenlerenView)mail_controls["list"];
            v.items.Clear();
            v.ForceRefreshItems();
            int p = cbmailbox.Text.IndexOf('(');
            string foldr = cbmailbox.Text;
            if (p != -1)
                foldr = cbmailbox.Text.Substring(0, p);

            int i;

            foreach (fenlerenPostmanFolder folder in postman.folders)
                if (folder.Name == foldr)
                {
                    block_pages_select = true;

                    Label lb = (Label)mail_controls["label"];
                    lb.Text = "Всего сообщений: " + folder.Messages.ToString();
                    // The combo variable is reused here for the page combo.
                    cbmailbox = (ComboBox)mail_controls["pages"];
                    cbmailbox.Tag = folder;
                    // Computes the number of pages, rounding up, at ten messages per page. For
                    // example, 23 messages leave a remainder of 3, so there are 3 pages; 20
                    // messages give 2 pages. An empty folder still gets one page.
                    i = folder.Messages - (folder.Messages / 10) * 10;
                    if (i > 0)
                        i = folder.Messages / 10 + 1;
                    else
                        i = folder.Messages / 10;

                    if (folder.Messages == 0) i = 1;


                    cbmailbox.Items.Clear();
                    for (int j = 1; j <= i; j++)
                        cbmailbox.Items.Add(j.ToString());


                    cbmailbox.Text = "1";
                    LoadPage_N_Folder(folder, 0);

                    block_pages_select = false;
                    break;
                }
            System.Windows.Forms.Cursor.Current = Cursors.Default;
        }

        /// <summary>
        /// Requests ten headers for the page and turns each header into three list rows: date,
        /// sender and subject. Unread messages are shown in bold with a different image marker. If
        /// the request returns null the list is left alone and only the page text is updated.
        /// </summary>
        private void LoadPage_N_Folder(fenlerenPostmanFolder folder, int page_id)
        {
            int k = 0;
            List<string> headers_list = postman.RequestMessages(folder, 10, page_id);

            if (headers_list != null)
            {
                fenlerenView v = (fenlerenView)mail_controls["list"];
                // Keeps the view from redrawing after every added row; it is refreshed once after
                // the loop.
                v.LockRefresh = true;
                Hashtable message;
                foreach (string res in headers_list)
                {
                    message = postman.ParseResponse(res);
                    postman.PostMessageProcess(message);

                    string subject = (string)message["Subject"];
                    subject = subject.Replace("&#039;", "'");
                    string fromname = (string)message["FromName"];
                    string s_tmstmp = (string)message["Date"];
                    bool s_unrd = (string)message["FlagUnread"] == "1";
                    // The date is read as seconds since 1970-01-01. For example, "86400" becomes
                    // 1970-01-02 00:00. A value that is not a number makes long.Parse throw.
                    System.DateTime tmstmp = new System.DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(long.Parse(s_tmstmp));
                    fenlerenViewItem new_item;
                    if (s_unrd)
                        new_item = AddMessage("*IMG1,0  <b> " + tmstmp.ToString() + " </b>",
                            mGlobal.Config.SkinData.getColor(GSColor.MailListDate), Color.Red, message, GSMsg.MAIL);
                    else
                        new_item = AddMessage("*IMG2,0 " + tmstmp.ToString() + " ",
                            mGlobal.Config.SkinData.getColor(GSColor.MailListDate), Color.Red, message, GSMsg.MAIL);

                    new_item.TopBorder = true;
                    new_item.SelectedBackColor = mGlobal.Config.SkinData.getColor(GSColor.ViewSelMessageBG);
                    new_item.SelectedForeColor = Color.Red;
                    // MessageNo gives each row's place within its message, 0 to 2. The click and
                    // key handlers rely on these values to move by whole messages.
                    new_item.MessageNo = 0;
                    // Only the first message of the page gets the alert selection modes.
                    if (k == 0) new_item.SelectMode = GSMsg.USEALERT;

                    if (s_unrd)
                        new_item = AddMessage("<b> От: " + fromname + " </b>",
                            mGlobal.Config.SkinData.getColor(GSColor.MailListDate), mGlobal.Config.SkinData.getColor(GSColor.MailListBack), message, GSMsg.MAIL);
                    else
                        new_item = AddMessage("От: " + fromname + " ",
                            mGlobal.Config.SkinData.getColor(GSColor.MailListDate), mGlobal.Config.SkinData.getColor(GSColor.MailListBack), message, GSMsg.MAIL);


                    new_item.SelectedBackColor = mGlobal.Config.SkinData.getColor(GSColor.ViewSelMessageBG);
                    new_item.SelectedForeColor = mGlobal.Config.SkinData.getColor(GSColor.MailListBack);
                    new_item.MessageNo = 1;
                    if (k == 0) new_item.SelectMode = GSMsg.USEALERT2;

                    if (s_unrd)
                        new_item = AddMessage("<b>" + subject.Replace("&quot;", "\"") + "</b>",
                            mGlobal.Config.SkinData.getColor(GSColor.MailListDate), mGlobal.Config.SkinData.getColor(GSColor.MailListSbj), message, GSMsg.CENTERTEXT);
                    else
                        new_item = AddMessage(subject.Replace("&quot;", "\"") + " ",
                            mGlobal.Config.SkinData.getColor(GSColor.MailListDate), mGlobal.Config.SkinData.getColor(GSColor.MailListSbj), message, GSMsg.CENTERTEXT);


                    new_item.SelectedBackColor = mGlobal.Config.SkinData.getColor(GSColor.ViewSelBG);

                    new_item.SelectedForeColor = mGlobal.Config.SkinData.getColor(GSColor.MailListSbj);

                    new_item.MessageNo = 2;
                    if (k == 0) new_item.SelectMode = GSMsg.USEALERT2;
                    k++;
                }
                v.LockRefresh = false;
                v.ForceRefreshItems();

            }

            // Keeps the page combo in step with the page that was requested.
            ComboBox cbpage = (ComboBox)mail_controls["pages"];
            cbpage.Text = (page_id + 1).ToString();
        }

        /// <summary>
        /// Adds a row to the folder tab's header list.
        /// </summary>
        private fenlerenViewItem AddMessage(string text, Color BackColor, Color ForeColor, object Tag, int Template)
        {
            fenlerenView v = (fenlerenView)mail_controls["list"];
            return AddMessage(v, text, BackColor, ForeColor, Tag, Template);
        }

        /// <summary>
        /// Adds a row with the given template and colors. The Tag lets handlers get the message
        /// Hashtable back from any row.
        /// </summary>
        private fenlerenViewItem AddMessage(fenlerenView view, string text, Color BackColor, Color ForeColor, object Tag, int Template)
        {
            int PrevScrollBarV = view.ScrollBar.Value;
            int PrevScrollBarM = view.ScrollBar.Maximum;

            fenlerenViewItem item = view.AddItem(text, Template, ForeColor, BackColor);
            item.Tag = Tag;

            return item;
        }

        /// <summary>
        /// The wait form that is currently open, or null. Its cancel button calls the handler
        /// stored next to it.
        /// </summary>
        Form wait_form;
        EventHandler _OnCancelHandler;

        /// <summary>
        /// Shows a borderless, non-modal form with a caption and a cancel button, sized from the
        /// primary screen. A screen at least 320 in both dimensions doubles the scale. For example,
        /// on 480x640 the scale is 2, so the left margin is 60, the top is 240 and the width is 480
        /// - 120 = 360.
        /// </summary>
        private void OpenWaitForm(EventHandler OnCancelHandler)
        {
            _OnCancelHandler = OnCancelHandler;
            Form f = new Form();
            f.FormBorderStyle = FormBorderStyle.None;
            int m = 0, k = 1;
            int x, y, w, h;

            Rectangle r = Screen.PrimaryScreen.Bounds;
            m = r.Height;
            r = Screen.PrimaryScreen.Bounds;
            k = r.Width;
            if ((m >= 320) & (k >= 320)) k = 2;
            else k = 1;
            x = 30 * k; y = x * 4; w = x;
            w = r.Width - x * 2;
            h = 100;

            f.MaximizeBox = false;
            f.MinimizeBox = false;
            f.FormBorderStyle = FormBorderStyle.None;
            f.ClientSize = new Size(w, h);
            f.Location = new Point(x, y);

            y = 5;
            Label nl = new Label();
            nl.Top = y;
            nl.Left = 5;
            nl.Text = "Запрос к серверу";
            nl.Width = f.ClientRectangle.Width;
            f.Controls.Add(nl);
            y += nl.Height;

            Button nb = new Button();
            nb.Left = 5;
            nb.Top = y;
            nb.Width = f.ClientRectangle.Width - 10;
            nb.Click += new EventHandler(waitform_btn_Click);
            nb.Text = "Отмена";
            y += nb.Height;
            f.Controls.Add(nb);

            wait_form = f;
            // The height is set to the label plus the button plus a margin, replacing the initial
            // 100.
            f.Height = (y + 5);
            f.Show();
            // Pumps once so that the form is painted before the caller enters its wait loop.
            mGlobal.ApplicationWait();
        }

        /// <summary>
        /// Can be called more than once; after the first call the form reference is null.
        /// </summary>
        private void CloseWaitForm()
        {
            if (wait_form != null)
            {
                wait_form.Close();
                wait_form = null;
            }
        }

        private void waitform_btn_Click(object sender, EventArgs e)
        {
            CloseWaitForm();
            // The form is closed before the cancel handler runs; for mail refresh, that handler
            // cancels the postman's request.
            if (_OnCancelHandler != null) _OnCancelHandler(sender, e);
        }
    }
}
