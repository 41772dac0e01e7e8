/*
 * Runs the main window of a Windows CE messenger client: tab 0 holds the contact tree, each later
 * tab holds one conversation, and a toolbar and context menus drive the rest. The current screen
 * (contact list, welcome prompt, first-run wizard, settings, add or rename panel, about, image
 * picker) is held in FormStatus, and the toolbar's OK and close buttons dispatch on it. Core
 * events from Global.NotifyQueue can arrive on any thread; they are queued in eventdata and
 * marshalled with Invoke to MessageHandler, which routes each payload by type. Each ContactItem
 * keeps a ContactIFace under its "interface" key, linking the contact to its tree node, dialog
 * tab, input box and message log, and most handlers reach the UI through that link. gsForm_Load
 * sets everything up in a fixed order and ends in either the wizard or the normal list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Text;
using System.Net;
using System.Runtime.InteropServices;
using dalreNor.Core;
using dalreNor.CfgView;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using Agent.Core;

using Microsoft.WindowsCE.Forms;
using OpenNETCF.Win32;

using Agent.Plugins.Vibrate;
using Agent.Plugins.NotifyControl;
using Agent.Plugins.AntiSpam;
using Agent.Plugins.PluginSelector;
using Agent.Plugins.Dialer;
using Agent.Plugins.History;
using Agent.Plugins.SelectSmileys;

namespace Agent.Interface
{
    /// <summary>
    /// Derives from fenlerenMainForm and overrides its hooks (CreateNotification,
    /// SetSelectByImagesMainStatus, GetSelectComboBox, GetSelectTextBox, SetNormalStatus,
    /// Short_Settings, CurrentContact, CreateUserArea, CloseUserArea), so the base class and
    /// plugins can drive this window. Each non-list screen hides tabControl, shows its own controls
    /// and sets FormStatus; leaving it restores the tabs and the toolbar layout for the selected
    /// tab.
    /// </summary>
    public class gsForm : fenlerenMainForm
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;

        /// <summary>
        /// Imports from coredll.dll, the Windows CE system library. GetModuleHandle with null
        /// returns the handle of the running executable, which gsForm_Load passes to LoadIcon to
        /// get an icon for the tray entry.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "GetModuleHandleW", SetLastError = true)]
        public static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("coredll.dll")]
        private static extern IntPtr LoadIcon(IntPtr hInstance, uint Icon);

        [DllImport("coredll.dll")]
        public static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

        [DllImport("coredll.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("coredll.dll")]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        /// <summary>
        /// Starts at the enum's first value, SplashScreen, until gsForm_Load sets it. Most handlers
        /// check it before acting, and the close paths choose Normal or SplashScreen from
        /// show_contactlist.
        /// </summary>
        private fenlerenInterfaceStatus FormStatus;

        // main
        public Panel cPanel;
        /// <summary>
        /// Input box of the panel built by SetAddContactMainStatus or SetSelectByImagesMainStatus;
        /// each call replaces it. The OK handlers (add contact, rename, create group) and the copy
        /// and paste buttons read it.
        /// </summary>
        private TextBox  cTextBox;
        /// <summary>
        /// Combo box of that same panel: protocol IDs for add contact, or the caller's values for
        /// the image picker. GetSelectComboBox hands it to the base class.
        /// </summary>
        private ComboBox proto;
        /// <summary>
        /// Contact being renamed, set by RenameMI_Click and read by RenameContact once OK is
        /// pressed.
        /// </summary>
        private ContactItem cItem;
        /// <summary>
        /// Tree node of the group being renamed, set by RenameMI_Click for group nodes.
        /// </summary>
        private fenlerenViewTreeNode cNode;

        /// <summary>
        /// Settings view. It survives between openings only while interface_config_cache is on;
        /// otherwise CloseSettings destroys it and ShowSettings builds a new one.
        /// </summary>
        private ConfigView cfview;

        // other
        private Hashtable controls = new Hashtable();
        /// <summary>
        /// Starts true, so no balloon is shown before any protocol is online. changeStatus clears
        /// it on a non-offline status and sets it again on offline; CreateNotification returns at
        /// once while it is true.
        /// </summary>
        private bool disable_notify = true;
        /// <summary>
        /// True while the form is the active window (Activated sets it, Deactivate clears it).
        /// OpenMsgTab switches tabs only when it is true, and receiveMessage shows a balloon only
        /// when it is false.
        /// </summary>
        private bool fVisible = true;

        /// <summary>
        /// Contact whose details were last requested; set by the request-info paths, cleared when
        /// the details arrive in recvIcqInfo or when a protocol goes offline.
        /// </summary>
        private ContactItem req_info;

        /// <summary>
        /// Helper list object used only for the toolbar image list (LoadImages) and for building
        /// new group nodes (AddNewGroup).
        /// </summary>
        private ContactList2 cl = new ContactList2();
        /// <summary>
        /// Text of the connect prompt; DrawConnectStatus replaces it with the language value for
        /// the current network state.
        /// </summary>
        private string status_string = "Tap here to online!";

        /// <summary>
        /// Hit area tested in gsForm_MouseDown; a tap inside it, edges included, opens settings on
        /// first run or connects every installed protocol.
        /// </summary>
        private Rectangle text_rect = new Rectangle(0, 0, 0, 0);
        /// <summary>
        /// Balloon notifications kept by key; gsForm_Closed disposes each one.
        /// </summary>
        private Hashtable baloons = new Hashtable();

        // Context menu
        public ContextMenu    clMenu;

        /// <summary>
        /// Lock object for the first tab's caption, which several branches of protocolNotify write.
        /// </summary>
        private object captionLock = new object();

        /// <summary>
        /// FIFO of event payloads shared by the thread that raises a core event and the UI thread;
        /// every Enqueue and Dequeue is done under a lock on the queue itself.
        /// </summary>
        private Queue eventdata = new Queue();

        private MenuItem RequestInfoMI;
        private MenuItem MoveToGroupMI;
        private MenuItem SendMessageMI;
        private MenuItem AddContactMI;
        private MenuItem DeleteMI;
        private MenuItem RenameMI;
        
        /// <summary>
        /// Height of the soft input panel while it is shown, else 0; ResizeTabControl subtracts it
        /// so the tabs end above the keyboard.
        /// </summary>
        public int ipHeight = 0;
        public InputPanel iPanel;
        /// <summary>
        /// Cached iPanel.Enabled. It is refreshed on EnabledChanged, GotFocus and Resize, and it
        /// decides whether input boxes are shown and how tall the tabs and logs are.
        /// </summary>
        public bool settings_ipanel_status = false;
        /// <summary>
        /// Whether the tab control should come back when a temporary screen closes. It is false on
        /// the welcome prompt and in the wizard, so closing settings or about returns to
        /// SplashScreen there.
        /// </summary>
        private bool show_contactlist = false;

        /// <summary>
        /// Sound file names are joined directly to settings_apppath before playing, so they are
        /// relative to the application folder.
        /// </summary>
        private string interface_sounds_incoming = "in_msg.wav";
        private string interface_sounds_gotonline = "";
        /// <summary>
        /// The interface_* fields start with built-in defaults and mirror config keys of the same
        /// name after ReadSettings. Several handlers read the config directly instead, so after a
        /// change through the settings menu a field can lag its key until HideSettings runs
        /// ReadSettings again.
        /// </summary>
        public int interface_messages_template = 2;
        public bool interface_disablewelcomescreen = true;
        public bool interface_settings_cache = false;
        public bool interface_show_tray_icon = false;
        public bool interface_hideoffline = false;
        /// <summary>
        /// Logical height of the message input box in pixels; layout code multiplies it by 2 in VGA
        /// mode.
        /// </summary>
        public int interface_textboxheight = 32;
        public bool interface_force_qvgamode = false;
        public bool interface_override_status_by_xstatus = false;
        public bool interface_show_xstatus_and_client = false;
        public bool interface_show_xstatus = true;
        public bool interface_show_clientico = true;
        public bool interface_save_autoadded = true;
        public bool interface_use_shift_combo = false;
        public bool interface_showcounters = true;
        public bool interface_collapse_groups = true;
        public bool interface_sort_by_status = false;
        public bool interface_sort_by_event = false;
        public string interface_evteto_pass = string.Empty;
        public string interface_evteto_login = string.Empty;
        
        private Icon baloon_icon;
        private MenuItem menuItem1;
        private MenuItem CreateGroupMI;
        private MenuItem menuItem2;
        public fenlerenViewTree treeView;
        public fenlerenTab tabControl;
        public fenlerenToolbar toolBar;
        /// <summary>
        /// Version text shown on the about screen and sent with the update query.
        /// </summary>
        private String vers = "2.0";
        private MenuItem SaveToSrvMI;
        private MenuItem DelFromServerMI;
        private MenuItem ViewInInvisMI;
        /// <summary>
        /// Welcome bitmap, loaded lazily by Check_Orient_Before_Draw and released by DisposeImages
        /// once the list is shown.
        /// </summary>
        private Bitmap well_scr;
        /// <summary>
        /// Screen size as "width x height" text, e.g. "240x320", recorded when well_scr was loaded;
        /// a different value releases the cached bitmap.
        /// </summary>
        private string last_mode = "0x0";
        /// <summary>
        /// Tray icon, created only when interface_show_tray_icon is on; Dispose removes it.
        /// </summary>
        private MyNotifyIcon notifyIcon;
        /// <summary>
        /// Screen width at the last paint. gsForm_Paint compares the current width with it and
        /// re-runs the resize logic on a change, e.g. from 240 to 320 when the screen turns.
        /// </summary>
        private int _lastX = Screen.PrimaryScreen.Bounds.Width;
        /// <summary>
        /// Skin bitmap with the contact-list images, shared by the tree, the toolbar, the tab icons
        /// and the image picker.
        /// </summary>
        private Bitmap Images;
        /// <summary>
        /// Hide-offline entry of the settings drop-down, kept so HideSettings can set its check
        /// mark after the option changes in the settings screen.
        /// </summary>
        private MenuItem menu_hideoffline;

        /// <summary>
        /// The _last_* values are captured by ShowSettings and compared by HideSettings with the
        /// saved config, to rebuild only the parts of the UI whose options changed.
        /// </summary>
        private int _last_columns_count = 0;
        private bool _last_hideoffline = false;
        private bool _last_show_groups = false;
        private bool _last_hideemptygroups = false;
        private bool _enable_config_cache = false;
        private bool _last_show_tray_icon = false;

        /// <summary>
        /// Makes the update check run once, on the first change to a non-offline status.
        /// </summary>
        private bool vers_is_checked = false;

        /// <summary>
        /// Working-area size at the last layout pass. Both start at 0, so the first gsForm_Resize
        /// after CreateInterface always runs; later calls return early while the size is unchanged.
        /// </summary>
        private int last_width = 0;
        private int last_height = 0;

        /// <summary>
        /// True when the previous character typed in an input box was an unsent Enter;
        /// sendTextBox_KeyPress uses it for the double-Enter send.
        /// </summary>
        private bool _last_key_enter = false;
        /// <summary>
        /// Whether Shift was the only modifier at the last key-down in an input box; KeyPress
        /// carries no modifier state, so it is recorded here.
        /// </summary>
        private bool bShift = false;

        /// <summary>
        /// The single shell balloon, created on demand by CreateNotification and reused for later
        /// messages; it is cleared when the user responds or when the form is activated.
        /// </summary>
        private Notification shell_notify;
        /// <summary>
        /// First-run wizard controls and its Back menu item, keyed by name; the Next, Back and
        /// account handlers look them up here, and Close_Wizard removes the Control entries from
        /// the form.
        /// </summary>
        private Hashtable wizard_controls = new Hashtable();
        /// <summary>
        /// Account text entered on wizard step one and step two, so Back and Next can restore what
        /// was typed on the other step.
        /// </summary>
        private string first_step_item = string.Empty;
        private string second_step_item = string.Empty;
        /// <summary>
        /// Index of the account picked from the wizard's list, or -1 when none was picked; clearing
        /// the text then offers to delete that account.
        /// </summary>
        private int cb_accounts_current_index = -1;

        /// <summary>
        /// Whether the filter box was shown when settings opened; HideSettings adds or removes the
        /// box when the option differs.
        /// </summary>
        private bool _last_filter = true;
        private TextBox FilterTextBox;
        /// <summary>
        /// Set by CloseForm once shutdown is confirmed; protocolNotify_refreshlist then ignores
        /// further list updates.
        /// </summary>
        private bool _dalrenor_stopping = false;

        /// <summary>
        /// True until CreateInterface has built every control; gsForm_Resize returns early while it
        /// is set.
        /// </summary>
        private bool interface_not_ready = true;
        /// <summary>
        /// While true, every close request is cancelled in gsForm_Closing; only CloseForm clears
        /// it, after the user confirms.
        /// </summary>
        private bool _cancel_form_close = true;
        private Hashtable notify_list = new Hashtable();

        /// <summary>
        /// Only the designer layout runs here; all runtime setup is in gsForm_Load.
        /// </summary>
        public gsForm()
        {
            InitializeComponent();
          
        }

        /// <summary>
        /// Removes the tray icon before base disposal; notifyIcon is null when the tray option was
        /// off, which the check allows for.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (notifyIcon != null) notifyIcon.Remove();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. It fills clMenu with every item, but treeView_OnSelectedNodeChanged
        /// later clears and refills the menu for each selection, and gsForm_Load replaces the item
        /// texts with language values.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(gsForm));
            this.clMenu = new System.Windows.Forms.ContextMenu();
            this.SendMessageMI = new System.Windows.Forms.MenuItem();
            this.RequestInfoMI = new System.Windows.Forms.MenuItem();
            this.ViewInInvisMI = new System.Windows.Forms.MenuItem();
            this.SaveToSrvMI = new System.Windows.Forms.MenuItem();
            this.DelFromServerMI = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.AddContactMI = new System.Windows.Forms.MenuItem();
            this.RenameMI = new System.Windows.Forms.MenuItem();
            this.DeleteMI = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.CreateGroupMI = new System.Windows.Forms.MenuItem();
            this.MoveToGroupMI = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // clMenu
            // 
            this.clMenu.MenuItems.Add(this.SendMessageMI);
            this.clMenu.MenuItems.Add(this.RequestInfoMI);
            this.clMenu.MenuItems.Add(this.ViewInInvisMI);
            this.clMenu.MenuItems.Add(this.SaveToSrvMI);
            this.clMenu.MenuItems.Add(this.DelFromServerMI);
            this.clMenu.MenuItems.Add(this.menuItem2);
            this.clMenu.MenuItems.Add(this.AddContactMI);
            this.clMenu.MenuItems.Add(this.RenameMI);
            this.clMenu.MenuItems.Add(this.DeleteMI);
            this.clMenu.MenuItems.Add(this.menuItem1);
            this.clMenu.MenuItems.Add(this.CreateGroupMI);
            this.clMenu.MenuItems.Add(this.MoveToGroupMI);
            // 
            // SendMessageMI
            // 
            this.SendMessageMI.Text = "send message";
            this.SendMessageMI.Click += new System.EventHandler(this.SendMessageMI_Click);
            // 
            // RequestInfoMI
            // 
            this.RequestInfoMI.Text = "Request info";
            this.RequestInfoMI.Click += new System.EventHandler(this.RequestInfoMI_Click);
            // 
            // ViewInInvisMI
            // 
            this.ViewInInvisMI.Text = "[popup]viewininvis";
            this.ViewInInvisMI.Click += new System.EventHandler(this.ViewInInvisMI_Click);
            // 
            // SaveToSrvMI
            // 
            this.SaveToSrvMI.Text = "[popup]savetoserver";
            this.SaveToSrvMI.Click += new System.EventHandler(this.SaveToSrvMI_Click);
            // 
            // DelFromServerMI
            // 
            this.DelFromServerMI.Text = "[popup]delfromsrv";
            this.DelFromServerMI.Click += new System.EventHandler(this.DelFromServerMI_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Text = "-";
            // 
            // AddContactMI
            // 
            this.AddContactMI.Text = "Add contact";
            this.AddContactMI.Click += new System.EventHandler(this.AddContactMI_Click);
            // 
            // RenameMI
            // 
            this.RenameMI.Text = "Rename";
            this.RenameMI.Click += new System.EventHandler(this.RenameMI_Click);
            // 
            // DeleteMI
            // 
            this.DeleteMI.Text = "Delete";
            this.DeleteMI.Click += new System.EventHandler(this.DeleteMI_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = "-";
            // 
            // CreateGroupMI
            // 
            this.CreateGroupMI.Text = "Create Group";
            this.CreateGroupMI.Click += new System.EventHandler(this.CreateGroupMI_Click);
            // 
            // MoveToGroupMI
            // 
            this.MoveToGroupMI.Text = "Move to group";
            // 
            // gsForm
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
            this.ClientSize = new System.Drawing.Size(240, 268);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "gsForm";
            this.Text = "Агент@TeldeRia";
            this.Paint += new System.Windows.Forms.PaintEventHandler(this.gsForm_Paint);
            this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.gsForm_MouseDown);
            this.Resize += new System.EventHandler(this.gsForm_Resize);
            this.Load += new System.EventHandler(this.gsForm_Load);
            this.GotFocus += new System.EventHandler(this.gsForm_GotFocus);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.gsForm_Closing);
            this.ResumeLayout(false);

        }

        #region Init
        /// <summary>
        /// Each read passes the current field value as its default, so a missing key keeps the
        /// built-in value or the value from the last read. The last two reads fill the evteto
        /// credentials from the mmp account keys.
        /// </summary>
        private void ReadSettings()
        {
            interface_sounds_incoming = Global.Config.ReadConfigValue("interface_sounds_incoming", interface_sounds_incoming);
            interface_sounds_gotonline = Global.Config.ReadConfigValue("interface_sounds_gotonline", interface_sounds_gotonline);
            interface_messages_template = Global.Config.ReadIntValue("interface_messages_template", interface_messages_template);
            
            interface_settings_cache = Global.Config.ReadBoolValue("interface_settings_cache", interface_settings_cache);
            interface_disablewelcomescreen = Global.Config.ReadBoolValue("interface_disablewelcomescreen", interface_disablewelcomescreen);
            interface_show_tray_icon = Global.Config.ReadBoolValue("interface_show_tray_icon", interface_show_tray_icon);
            interface_hideoffline = Global.Config.ReadBoolValue("interface_hideoffline", interface_hideoffline);
            interface_textboxheight = Global.Config.ReadIntValue("interface_textboxheight", interface_textboxheight);
            interface_force_qvgamode = Global.Config.ReadBoolValue("interface_force_qvgamode", interface_force_qvgamode);
            interface_override_status_by_xstatus = Global.Config.ReadBoolValue("interface_override_status_by_xstatus", interface_override_status_by_xstatus);
            interface_show_xstatus_and_client = Global.Config.ReadBoolValue("interface_show_xstatus_and_client", interface_show_xstatus_and_client);
            interface_show_clientico = Global.Config.ReadBoolValue("interface_show_clientico", interface_show_clientico);
            interface_show_xstatus = Global.Config.ReadBoolValue("interface_show_xstatus", interface_show_xstatus);
            interface_save_autoadded = Global.Config.ReadBoolValue("interface_save_autoadded", interface_save_autoadded);
            interface_use_shift_combo = Global.Config.ReadBoolValue("interface_use_shift_combo", interface_use_shift_combo);
            interface_showcounters = Global.Config.ReadBoolValue("interface_showcounters", interface_showcounters);
            interface_collapse_groups = Global.Config.ReadBoolValue("interface_collapse_groups", interface_collapse_groups);
            interface_sort_by_status = Global.Config.ReadBoolValue("interface_sort_by_status", interface_sort_by_status);
            interface_sort_by_event = Global.Config.ReadBoolValue("interface_sort_by_event", interface_sort_by_event);
            // These two reads use the MMP account keys, so the credentials SaveToEvteto sends
            // change whenever the MMP account changes in the wizard or settings, after the next
            // ReadSettings.
            interface_evteto_pass = Global.Config.ReadConfigValue("mmp_password", interface_evteto_pass);
            interface_evteto_login = Global.Config.ReadConfigValue("mmp_uin", interface_evteto_login);
        }

        /// <summary>
        /// Forwards to the global splash screen; it is used only during gsForm_Load, before
        /// CloseSplash.
        /// </summary>
        private void SplashText(string text)
        {
            Global.SplashText(text);
        }

        /// <summary>
        /// Plugins are keyed by full type name. A Hashtable rejects a duplicate key, so registering
        /// the same type twice throws before the second Start runs. A built-in disabled under its
        /// Agent.Plugins.<X>.dll name (settings_disabledplugins) is not registered.
        /// </summary>
        private void RegisterPlugin(dalreNorPlugin plug)
        {
            if (Global.Config.settings_disabledplugins.IndexOf(plug.GetType().Namespace + ".dll") != -1) return;
            Global.Plugins._plugins.Add(plug.GetType().FullName, plug);
            plug.Start();
        }

        /// <summary>
        /// Setup runs in this order: settings, controls, core event wiring, menu texts, plugins,
        /// contact list, tray icon, tree fill, and finally the choice between the wizard and the
        /// normal list. Controls must exist before the events are wired, because the handlers use
        /// treeView and tabControl at once.
        /// </summary>
        private void gsForm_Load(object sender, EventArgs e)
        {
            // Provisional size and position; the form is resized to the working area near the end
            // of this method.
            Height = 320;
            Top = 0;
            
            BackColor = Global.Config.SkinData.getColor("interface_formcolor");
        
            // InputPanel is the soft keyboard. Its EnabledChanged event drives
            // inputPanel_EnabledChanged, which resizes the tabs and logs around it.
            iPanel = new InputPanel();
            iPanel.EnabledChanged += new EventHandler(inputPanel_EnabledChanged);
            settings_ipanel_status = iPanel.Enabled;

            SplashText("Read config settings");
            ReadSettings();
            // Each status-offset key gets a default only when Global.Config has no entry for it;
            // the value returned is not used here.
            if (Global.Config["interface_status_ICQ_offset"] == null)  Global.Config.ReadConfigValue("interface_status_ICQ_offset","16");
            if (Global.Config["interface_status_JABBER_offset"] == null)  Global.Config.ReadConfigValue("interface_status_JABBER_offset","32");
            if (Global.Config["interface_status_MMP_offset"] == null) Global.Config.ReadConfigValue("interface_status_MMP_offset","112");
            if (Global.Config["interface_status_MSN_offset"] == null) Global.Config.ReadConfigValue("interface_status_MSN_offset","128");
            
            SplashText("Create interface controls...");
            // FormStatus still has its initial SplashScreen value, so this ResizeControls call
            // sizes the tabs and contact page but skips the dialog pages.
            CreateInterface();
            ResizeControls();
            
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            
            MaximizeBox = true;
            
            
            SplashText("Initializing core events...");
            // All five message events go through dalreNorMessageHandler, which queues the payload
            // and marshals to the UI thread. The dialog-creation and config-reload events are
            // bound directly, so their handlers run on the thread that raises them.
            Global.NotifyQueue.OnContactChangeStatus += new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnReceiveMessage += new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnNetworkError += new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnProtocolNotify += new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnOutgoingMessage += new dalreNorEvent(dalreNorMessageHandler);
            Global.NotifyQueue.OnCreateContactDialog += new dalreNorEvent(NotifyQueue_OnCreateContactDialog);
            Global.NotifyQueue.OnAfterLoadConfig += new dalreNorEvent(NotifyQueue_OnAfterLoadConfig);
            
            // settings_apppath is concatenated without a separator, here and in every
            // contacts-file path, so it must end with one.
            Global.Config.settings_LogPath = Global.Config.settings_apppath + @"debug\";

            Activated += new EventHandler(gsForm_Activated);
            Deactivate += new EventHandler(gsForm_Deactivate);
            Paint += new PaintEventHandler(this.gsForm_Paint);
            Closed += new EventHandler(gsForm_Closed);
            // Designer texts are replaced with language values looked up under "[popup]" keys.
            SendMessageMI.Text = Global.Config.GetLangValue("[popup]Send message");
            RequestInfoMI.Text = Global.Config.GetLangValue("[popup]Request info");
            RenameMI.Text = Global.Config.GetLangValue("[popup]Rename");
            DeleteMI.Text = Global.Config.GetLangValue("[popup]Delete");
            MoveToGroupMI.Text = Global.Config.GetLangValue("[popup]Move to group");
            AddContactMI.Text = Global.Config.GetLangValue("[popup]addcontact");
            CreateGroupMI.Text = Global.Config.GetLangValue("[popup]creategroup");
            SaveToSrvMI.Text = Global.Config.GetLangValue("[popup]savetoserver");
            DelFromServerMI.Text = Global.Config.GetLangValue("[popup]delfromsrv");
            ViewInInvisMI.Text = Global.Config.GetLangValue("[popup]viewininvis");

            // Popup sets the invisible-list check mark from the selected contact before the menu
            // shows.
            clMenu.Popup += new EventHandler(clMenu_Popup);

            // The instance is not stored; only the effects of its constructor are used.
            new fenlerenDefaultDialogCreator();

            SplashText("Load plugins....");
            // External plugins are loaded first; the built-in ones are then registered and started
            // one by one in the listed order.
            Global.Plugins.LoadPlugins();

            RegisterPlugin(new AntiSpamPlugin());
            RegisterPlugin(new Agent.Plugins.Dialer.DialerPlugin());
            RegisterPlugin(new Agent.Plugins.History.HistoryPlugin());
            RegisterPlugin(new NotifyControlPlugin());
            RegisterPlugin(new SelectSmileysPlugin());
            RegisterPlugin(new VibratePlugin());
            RegisterPlugin(new PluginSelectorPlugin());

            SplashText("Load contactlist...");
            // An empty settings_contactsdb means contacts.cdb in the application folder; every
            // save in this class repeats the same rule.
            if (Global.Config.settings_contactsdb == string.Empty)
            {
                Global.Contacts.Load(Global.Config.settings_apppath + "contacts.cdb");
            }
            else
            {
                Global.Contacts.Load(Global.Config.settings_contactsdb);
            }

            // Forces a full collection and waits for finalizers, so garbage from plugin and
            // contact loading is reclaimed before the tree is filled.
            GC.Collect();
            GC.WaitForPendingFinalizers();

            if (interface_show_tray_icon)
            {
                IntPtr hIcon = gsForm.LoadIcon(gsForm.GetModuleHandle(null), 32512); // IDI_APPLICATION
                notifyIcon = new MyNotifyIcon();
                notifyIcon.Click += new EventHandler(notifyIcon_Click);
                notifyIcon.Add(hIcon);
            }

            #region Init tabpage 1
            if (treeView.Nodes.Count > 0) treeView.SelectedNode = treeView.Nodes[0];
            #endregion
            
            // MoveToGroupMI still has its designer state here; CreateMoveToGroupMenu below sets
            // its real state.
            CreateGroupMI.Enabled = MoveToGroupMI.Enabled;
            SetButtons((int)dalreNorToolBarSituation.Normal);
            
            if (FormStatus == fenlerenInterfaceStatus.Normal) treeView.Focus();
            
            SplashText("Initializing interface...");

            // The tree is hidden while Load fills it and shown with one invalidate afterwards.
            treeView.Visible = false;
            Global.Contacts.Load(treeView, interface_hideoffline, true);
            treeView.Visible = true;
            treeView.Invalidate();

            // The Move-to-group submenu is built only now, after the contacts and their groups are
            // loaded.
            CreateMoveToGroupMenu(MoveToGroupMI);

            SplashText("All done.");

            // Tells plugins that the interface part of startup is finished.
            Global.NotifyQueue.onAfterInitPlugins("interface");
            
            Global.CloseSplash();

            // The device's shell keeps a top-level form on the whole screen. A desktop host does
            // not, so the form takes the working area here, as its client size, which the host
            // keeps when a menu is set or removed.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            ClientSize = new Size(wa.Width - (Width - ClientSize.Width), wa.Height - (Height - ClientSize.Height));
            ResizeControls();
            
            // The wizard is shown only when both accounts are incomplete. Example: ICQ number set
            // but ICQ password empty gives true for ICQ; MMP login and password both set give
            // false for MMP; true & false is false, so the normal list opens.
            bool show_wizard = Global.Config.ReadConfigValue("icq_uin", string.Empty) == string.Empty;
            show_wizard = (show_wizard |Global.Config.ReadConfigValue("icq_password", string.Empty) == string.Empty);
            
            bool mmp_params = Global.Config.ReadConfigValue("mmp_uin", string.Empty) == string.Empty;            
            mmp_params = (mmp_params | Global.Config.ReadConfigValue("mmp_password", string.Empty) == string.Empty);
            
            show_wizard = (show_wizard & mmp_params);
            
            // In the wizard the tabs stay hidden and the state is SplashScreen, until Close_Wizard
            // or the first online status switches to Normal.
            if (show_wizard)
            {
                ShowFirstRunWizard();
                tabControl.Visible = false;
                FormStatus = fenlerenInterfaceStatus.SplashScreen;
            }
            else
            {
                FormStatus = fenlerenInterfaceStatus.Normal;
                show_contactlist = true;
            }
            // The host applies a size to a shown window only, so it is set again once the form
            // is up.
            Size full = ClientSize;
            BeginInvoke(new MethodInvoker(delegate { ClientSize = full; Location = wa.Location; }));
            
       }
       
        #endregion

        #region MessageHandler
        /// <summary>
        /// Runs on the thread that raised the event. A null payload is replaced by a plain object
        /// so every call queues exactly one entry; MessageHandler matches it to no type and drops
        /// it. Invoke waits for the UI thread, and any exception, e.g. once the form is gone, is
        /// swallowed.
        /// </summary>
        private void dalreNorMessageHandler(object param)
        {
            try
            {
                lock (eventdata)
                    if (param != null)
                        eventdata.Enqueue(param);
                    else
                        eventdata.Enqueue(new object());
                Invoke(new EventHandler(MessageHandler));
            }
            catch { }
        }

        /// <summary>
        /// Takes one entry under the lock and handles it outside the lock, so raising threads are
        /// not held during UI work. It then calls itself to drain whatever else is queued, so one
        /// Invoke can handle several entries and later Invokes may find the queue empty.
        /// </summary>
        public void MessageHandler(object sender, EventArgs args)
        {
            try
            {
                object param = null;
                lock (eventdata)
                {
                    // An empty queue ends the recursion.
                    if (eventdata.Count == 0) return;
                    param = eventdata.Dequeue();
                }
                
                // The payload is routed by its runtime type to one of the handlers below; a
                // handler's exception is logged and draining continues.
                if (param is ContactItem) changeContactStatus(param);
                if (param is dalreNorMessage) receiveMessage(param);
                if (param is dalreNorProtocolStatusMessage) protocolNotify(param);
                if (param is dalreNorNetworkErrorMessage) dalreNorNetworkError(param);
                if (param is EvtetoEvent) EvtetoOtherEvents(param);
            }
            catch (Exception e)
            {
                Global.Config.ALog(e.Message);
            }

            MessageHandler(sender, args);
        }

        /// <summary>
        /// Only the "StoreURL" command is handled; its ParamString is stored against the contact of
        /// the selected tab through SaveToEvteto.
        /// </summary>
        private void EvtetoOtherEvents(object evnt)
        {
            EvtetoEvent se = (EvtetoEvent)evnt;
            switch (se.Command)
            {
                case "StoreURL":
                    SaveToEvteto(se.ParamString);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Connect updates the prompt text; Error looks up a language value under "[error]" plus
        /// the error string, e.g. "[error]timeout", and shows it in a modal box on the UI thread.
        /// </summary>
        private void dalreNorNetworkError(object param)
        {
            dalreNorNetworkErrorMessage nem = (dalreNorNetworkErrorMessage)param;
            switch (nem.status)
            {
                case dalreNorNetworkStatus.Connect:
                    DrawConnectStatus(Global.Config.GetLangValue("[cs]taptoconnect"));
                    break;
                case dalreNorNetworkStatus.Error:
                    string perr = "[error]" + nem.ErrorString;
                    perr = Global.Config.GetLangValue(perr);
                    MessageBox.Show(perr);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Updates the protocol's toolbar icon, then switches screens. Any non-offline status
        /// leaves the welcome screen and enables notifications. Offline marks that protocol's
        /// contacts offline and, once no protocol is connected, returns to the welcome prompt
        /// unless interface_disablewelcomescreen is set.
        /// </summary>
        private void changeStatus(dalreNorProtocolStatus status,string protocol)
        {
            // Toolbar 
            foreach (fenlerenToolbarButton button in this.toolBar.Items)
            {
                // Only the first protocol button whose FunctionName equals the protocol ID is
                // updated.
                if (button.ButtonType != dalreNorToolBarButtonType.Protocol) continue;
                if (button.FunctionName != protocol) continue;
                button.ImageIndex = Global.GetStatusImageIndex(protocol, protocol, status);
                break;
            }

            if (status != dalreNorProtocolStatus.Offline)
            {
                disable_notify = false;
                // Leaving the welcome screen shows the list and releases the welcome bitmap.
                if (FormStatus == fenlerenInterfaceStatus.SplashScreen)
                {
                    FormStatus = fenlerenInterfaceStatus.Normal;
                    tabControl.Visible = true;
                    treeView.Visible = true;
                    show_contactlist = true;
                    tabControl.Invalidate();
                    DisposeImages();
                }
                if (!this.vers_is_checked)
                {
                    Check_Version_Update();
                    vers_is_checked = true;
                }
            }
            else
            {
                // An offline report while still on the welcome screen changes nothing.
                if (FormStatus == fenlerenInterfaceStatus.SplashScreen) return;
                req_info = null;
                disable_notify = true;
                SetOfflineStatusInList(protocol);
                // While any protocol is still connected the list stays; the welcome prompt returns
                // only when all of them are disconnected.
                foreach (dalreNorProtocolPlugin plug in Global.InstalledProtocols.Values)
                {
                    if (plug.Connected()) return;
                }

                

                if (!Global.Config.ReadBoolValue("interface_disablewelcomescreen", false))
                {
                    // Tab 0 is selected before the tabs are hidden, so the list is the page shown
                    // when they come back.
                    if (FormStatus == fenlerenInterfaceStatus.Normal)
                    {
                        FormStatus = fenlerenInterfaceStatus.SplashScreen;
                        tabControl.SelectedIndex = 0;
                        tabControl.Visible = false;
                        show_contactlist = false;
                        SetButtons((int)dalreNorToolBarSituation.Normal);
                        DrawConnectStatus(Global.Config.GetLangValue("[cs]taptoconnect"));
                    }
                }
                else
                {
                    // With the welcome screen disabled only the Normal state continues; it keeps
                    // the list visible and resets the first tab's caption.
                    if (FormStatus != fenlerenInterfaceStatus.Normal) return;
                    tabControl.Visible = true;
                    show_contactlist = true;
                    FormStatus = fenlerenInterfaceStatus.Normal;
                    tabControl.GetItem(0).Text = Global.Config.GetLangValue("[tab]Contacts");
                }
            }
        }

        private void Check_Version_Update()
        {
           
        }

        /// <summary>
        /// Builds a GET query with the version and, when stored, the update_id as a cache-busting
        /// value, and reads the body as ASCII text. A body "id|version" updates both update_id and
        /// update_vers, a body without '|' updates only update_vers, and a newer version number
        /// shows a message. Any failure is swallowed.
        /// </summary>
        private void Check_Version_Update1()
        {
            string post = "http://updates.example/smaper_checkinstall.php?os=wm&version=Smaper%20v"+vers;
            string n = Global.Config["update_id"];
            if (n != null) post += "&nocache=" + n; 
 
            WebRequest webRequest = WebRequest.Create(post);
            try
            {
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();
                if (webResponse.StatusCode == HttpStatusCode.OK)
                {
                    Stream connectStream = webResponse.GetResponseStream();
                    // The buffer is sized from the response's Content-Length header.
                    byte[] connectResponseData = new byte[webResponse.ContentLength];
                    connectStream.Read(connectResponseData, 0, connectResponseData.Length);
                    string connectResponse = Encoding.ASCII.GetString(connectResponseData, 0, connectResponseData.Length);
                    // Example: "17|v2.05w" stores update_id "17" and update_vers "v2.05w"; a body
                    // with two or more '|' leaves both keys as they were.
                    string[] versinfo = connectResponse.Split('|');
                    if (versinfo.Length == 2)
                    {
                        Global.Config["update_id"] = versinfo[0];
                        Global.Config["update_vers"] = versinfo[1];
                    }
                    if (versinfo.Length == 1)
                    {
                        Global.Config["update_vers"] = versinfo[0];
                    }
                    if (GetVersionNumber(Global.Config.ReadConfigValue("update_vers", "Smaper v1.00w")) > GetVersionNumber(vers)) System.Windows.Forms.MessageBox.Show("Есть новая версия: " + Global.Config["update_vers"]);
                    
                }

            }
            catch { }
        }

        /// <summary>
        /// Needs exactly two dot-separated parts, else returns 0. Text up to and including the
        /// first 'v' of the first part is cut, and the last character of the second part is
        /// dropped. Example: "v1.05w" gives 1 and "05", so 1 * 100 + 5 = 105; "1.2.3" gives 0. Any
        /// parse error also returns 0.
        /// </summary>
        private int GetVersionNumber(string vers)
        {
            try
            {
                string[] v = vers.Split('.');
                int res;
                if (v.Length != 2) return 0; 
                int idx = v[0].IndexOf('v');
                if (idx!= -1)
                {
                    idx++;
                    v[0] = v[0].Substring(idx);
                }
                int i1 = int.Parse(v[0]);
                int i2 = int.Parse(v[1].Substring(0, v[1].Length -1)); 
                res = i1 * 100 + i2;
                return res;

            }
            catch {return 0;}
        }

        /// <summary>
        /// Refreshes everything shown for one contact after a status report: group counters, marker
        /// images, extra icons, the tab icon, visibility under hide-offline, the go-online sound
        /// and the recorded last status. Contacts without a ContactIFace are ignored. Tree refresh
        /// is locked while the node changes and released before one node refresh and an invalidate.
        /// </summary>
        private void changeContactStatus(object param)
        {
            ContactItem ci = (ContactItem)param;
            ContactIFace iface = (ContactIFace)ci["interface"];
            if (iface == null) return;

            this.treeView.LockRefresh = true;

            // The last recorded status, or Offline when none was recorded, so a contact's first
            // Online report counts as a change.
            object lastStatus = ci["LastNotifyStatus"];
            dalreNorProtocolStatus prevStatus = dalreNorProtocolStatus.Offline;
            if (lastStatus != null) prevStatus = (dalreNorProtocolStatus)lastStatus;

            // Counters show only when interface_showcounters is on, groups are enabled
            // (interface_disablegroups off) and the contact is in a group. iface.group is the
            // group's tree node and iface.group_node its GroupNode, whose tn is that same node, so
            // the loop bound and the indexing use one list. Example: group "Friends" with 3 of 5
            // members online gets "<b>Friends</b> (3/5)".
            if (Global.Config.ReadBoolValue("interface_showcounters", true) && !Global.Config.ReadBoolValue("interface_disablegroups", true) &&
                iface.group != null)
            {
                iface.group_node.Total = iface.group.ChildCount;
                iface.group_node.Online = 0;
                for (int k = 0; k < iface.group_node.tn.Nodes.Count; k++)
                {
                    fenlerenViewTreeNode node = iface.group.Nodes[k];
                    if (node.Tag.GetType() == typeof(ContactItem))
                    {
                        ContactItem tmpci = (ContactItem)node.Tag;
                        if (tmpci.status != dalreNorProtocolStatus.Offline) ++iface.group_node.Online;
                    }
                }
                iface.group.Text = "<b>" + iface.group_node.Text + "</b>" + string.Format(" ({0}/{1})", iface.group_node.Online, iface.group_node.Total);
            }

            // "*IMG12,6" and "*IMG14,6" are inline image markers in the node's BeforeText. The
            // copy with the marker stripped decides whether a separating space is needed, and
            // whether the marker is there already, so each status change adds it at most once.
            if (ci.nsave["STATUS_BIRTHDAY"] == "True")
            {
                string img = iface.node.BeforeText;
                img = img.Replace("*IMG12,6", "");
                if (img == string.Empty)
                    iface.node.BeforeText = "*IMG12,6";
                else if (img == iface.node.BeforeText)
                    iface.node.BeforeText += " *IMG12,6";
            }
            
             // The option is compared with the text "True", the form bool.ToString gives.
             if (ci.options["AuthRequired"] == true.ToString())
            {
                string img = iface.node.BeforeText; 
                img = img.Replace("*IMG14,6", "");
                if (img == string.Empty)
                    iface.node.BeforeText = "*IMG14,6";
                else if (img == iface.node.BeforeText)
                    iface.node.BeforeText += " *IMG14,6";
            }

            // The flags are positional: client-and-xstatus, client icon, xstatus,
            // override-status-by-xstatus, in the order SetAdditionalIcons reads them.
            Global.Contacts.SetAdditionalIcons(iface.node, ci, new bool[] { this.interface_show_xstatus_and_client, this.interface_show_clientico, this.interface_show_xstatus, this.interface_override_status_by_xstatus });

            // Tab icon choice: no icon (-1) when images in captions are off; otherwise the typing
            // image, else the unread image, else the node's status image.
            if (iface.tb != null)
            {
                if (!dalreNor.Core.Global.Config.settings_useimagesintabcaption)
                {
                    iface.tb.ImageIndex = -1;
                }
                else
                {
                    if (ci.nsave["TypingNotify"] == "ON")
                        iface.tb.ImageIndex = 30;
                    else
                        if (ci.nsave.AsBool("Unread"))
                            iface.tb.ImageIndex = 46;
                        else
                            iface.tb.ImageIndex = iface.node.ImageIndex;
                }
            }

            // Visibility only follows the status in two directions: a hidden contact that is no
            // longer offline is shown, and a shown contact that goes offline is hidden only while
            // hide-offline is on.
            if (!(iface.Visible) & !(ci.status == dalreNorProtocolStatus.Offline))
            {
                iface.node.Visible = true;
                iface.Visible = true;
            }

            if ((iface.Visible) & (ci.status == dalreNorProtocolStatus.Offline) & Global.Config.ReadBoolValue("interface_hideoffline", false))
            {
                iface.node.Visible = false;
                iface.Visible = false;
            }

            // The sound plays only on a change into exactly Online; other non-offline statuses
            // stay silent.
            if ((ci.status == dalreNorProtocolStatus.Online) & (ci.status != prevStatus))
            {
                if (Global.Config.ReadBoolValue("interface_playsound_gotonline", false)) dalreNor.Core.Sound.Play(Global.Config.settings_apppath+this.interface_sounds_gotonline);
            }

            if (Global.Config.ReadBoolValue("interface_enablestatusnotify", false) & !Global.Config.ReadBoolValue("interface_disableallnotify", false))
            {
                // With onlyactivesnotify only contacts that have a dialog tab (index 1 and up) are
                // considered, and the search stops at the first tab whose contact has the same ID.
                if (Global.Config.ReadBoolValue("interface_onlyactivesnotify", false))
                {
                    // слежение только для открытых окон
                    for (int n = 1; n < tabControl.ItemsCount(); n++)
                    {
                        Type objtype = this.tabControl.GetItem(n).Tag.GetType();
                        if (objtype == typeof(ContactItem))
                        {
                            ContactItem tab_contact = (ContactItem)tabControl.GetItem(n).Tag;
                            if (tab_contact.ID == ci.ID)
                            {
                                if (prevStatus == ci.status) break;
                                ci["LastNotifyStatus"] = ci.status;
                                break;
                            }
                        }
                    }
                }
                else
                    if (prevStatus != ci.status & !Global.Config.ReadBoolValue("interface_disableallnotify", false))
                    {
                        ci["LastNotifyStatus"] = ci.status;
                    }
            }
            // Recorded on every call, so the next report is compared with this one.
            ci["LastNotifyStatus"] = ci.status;
            this.treeView.LockRefresh = false;
            iface.node.Refresh();
            treeView.Invalidate();
        }

        /// <summary>
        /// Skips messages marked DenyInterfaceShow or already shown; InterfaceShow is set at the
        /// end, so a message delivered twice is logged once. Messages from the fixed service sender
        /// only raise a balloon. All others open the right dialog tab without activating it, may
        /// notify and play a sound, and are added to the log.
        /// </summary>
        private void receiveMessage(object param)
        {
            dalreNorMessage msg = (dalreNorMessage)param;
            
            if (msg.DenyInterfaceShow) return;
            if (msg.InterfaceShow) return;

            // Sender ID compared with a fixed service ID; param true makes CreateNotification use
            // the inbox link.
            if (msg.frommsg.ID == "telderia")
            {
                CreateNotification(msg, true);
                return;
            }

            // Stays false, so OpenMsgTab never switches tabs from here and an unselected tab
            // always starts flashing.
            bool tab_visible = false;
            ContactItem msgitem = null;
            // For outgoing (also replayed sent lines) and service messages the tab belongs to the
            // recipient. Otherwise it belongs to the sender.
            if ((msg.direction == dalreNorMessageDirection.Service) | (msg.direction == dalreNorMessageDirection.Outgoing) | (msg.direction == dalreNorMessageDirection.HistOutgoing))
                msgitem = msg.tomsg;
            else
                msgitem = msg.frommsg;

            // Creates the ContactIFace and tab when missing, so the lookup below finds both.
            OpenMsgTab(msgitem, tab_visible);

            ContactIFace iface = (ContactIFace)msgitem["interface"];
            iface.tb.ImageIndex = iface.node.ImageIndex;

            // A balloon appears only for incoming messages that ask for notification, while
            // notifications are not globally off and the form is not active.
            if (!Global.Config.ReadBoolValue("interface_disableallnotify", false) && (msg.InterfaceNotification != dalreNorMessageNotificationType.None) &
                (msg.direction == dalreNorMessageDirection.Incoming) & !fVisible)
            {
                CreateNotification(msg, false);
            }
           
            if ((msg.InterfaceNotification != dalreNorMessageNotificationType.None) & (msg.direction == dalreNorMessageDirection.Incoming) &&
                Global.Config.ReadBoolValue("interface_playsound", true))
            {
                dalreNor.Core.Sound.Play(Global.Config.settings_apppath + this.interface_sounds_incoming);
            }

            
            // A received nickname replaces the display name only when that name still parses as a
            // 64-bit integer and the nickname is not empty. Example: "123456" with nickname "Ann"
            // becomes "Ann"; "Bob" makes Convert throw, which is caught, and the name stays.
            if (msg.type == dalreNorMessageType.ICQInfo)
            {
                if (msgitem.DisplayName != msg.info.nickname)
                {
                    try
                    {
                        Convert.ToInt64(msgitem.DisplayName);
                        if (msg.info.nickname != string.Empty)
                        {
                            msgitem.DisplayName = msg.info.nickname;
                            iface.node.Text = msg.info.nickname;
                        }
                    }
                    catch { }
                }
                recvIcqInfo(msg.info);
            }
            else if (msg.type == dalreNorMessageType.ServerMail)
            {
                iface.dialog.messagelog.AddMessage(msg.info.StatusText, dalreNorMessageType.ServerMail);
            }
            else
            {
                iface.dialog.messagelog.AddMessage(msg);
                // The flash, the unread flags and the unread tab icon apply only when the
                // message's tab is not the selected one.
                if (iface.tb != tabControl.Selected)
                {
                    iface.tb.FlashEnable = !tab_visible;
                    if (msg.direction == dalreNorMessageDirection.Incoming)
                    {
                        msgitem.nsave["Unread"] = bool.TrueString;
                        msgitem.nsave["ShowUnread"] = bool.TrueString;
                    }

                    if (iface.tb != null)
                    {
                        if (!dalreNor.Core.Global.Config.settings_useimagesintabcaption)
                        {
                            iface.tb.ImageIndex = -1;
                        }
                        else
                        {
                            if (msgitem.nsave["TypingNotify"] == "ON")
                                iface.tb.ImageIndex = 30;
                            else
                                if (msgitem.nsave.AsBool("Unread"))
                                {
                                    // With ShowUnread false an unread contact keeps its current
                                    // tab icon.
                                    if (msgitem.nsave.AsBool("ShowUnread"))
                                        iface.tb.ImageIndex = 46;
                                }
                                else
                                    iface.tb.ImageIndex = iface.node.ImageIndex;
                        }
                    }
                }
                // When the message's own tab is selected, focus goes back to its input box.
                if (this.tabControl.Selected.Tag != null && this.tabControl.Selected.Tag.GetType() == typeof(ContactItem))
                {
                    ContactItem tci = (ContactItem)this.tabControl.Selected.Tag;
                    if (tci == msgitem)
                        iface.stb.Focus();
                }
                // With sort-by-event the node is removed and added again to its parent, which
                // moves it to the end of its group.
                if (this.interface_sort_by_event && iface.node.parent != null) { iface.node.parent.Nodes.Remove(iface.node); iface.node.parent.Add(iface.node); }

                msg.InterfaceShow = true;
                treeView.ForceRefreshItems();

            }
        }

        /// <summary>
        /// Uses info.other when it is not empty; otherwise it builds the ID line followed by one
        /// CRLF-prefixed "label:value" line for each non-empty field. ExtendedInfo is appended and
        /// then cleared, so it is shown only once. The text goes to the contact's log as an info
        /// message.
        /// </summary>
        private void recvIcqInfo(object param)
        {
            if (param == null) return;
            dalreNorContactInfo info = (dalreNorContactInfo)param;
            ContactIFace iface = (ContactIFace)info.ci["interface"];
            string msg = "";
            if (info.other != string.Empty) msg = info.other;
            else
            {
                msg = msg + "УИН=" + info.ci.ID;
                if (info.nickname != "") msg = msg + "\r\nНик:" + info.nickname;
                if (info.first != "") msg = msg + "\r\nИмя:" + info.first;
                if (info.last != "") msg = msg + "\r\nФамилия:" + info.last;
                if (info.email != "") msg = msg + "\r\nЕ-мейл:" + info.email;
                if (info.street != "") msg = msg + "\r\nУлица:" + info.street;
                if (info.city != "") msg = msg + "\r\nГород:" + info.city;
                if (info.state != "") msg = msg + "\r\nОбласть:" + info.state;
                if (info.zip != "") msg = msg + "\r\nИндекс:" + info.zip;
                if (info.phone != "") msg = msg + "\r\nТелефон:" + info.phone;
                if (info.fax != "") msg = msg + "\r\nФакс:" + info.fax;
                if (info.cellular != "") msg = msg + "\r\nМобильный:" + info.cellular;
            }
            if (info.ExtendedInfo != string.Empty)
            {
                msg = msg + "\r\n" + info.ExtendedInfo;
                info.ExtendedInfo = string.Empty;
            }
            iface.dialog.messagelog.AddMessage(msg,dalreNorMessageType.ICQInfo);

            req_info = null;
        }

        /// <summary>
        /// Checks run in order: a list update refreshes and returns; a user notification sets or
        /// clears the first tab's caption and returns; a local status change goes to changeStatus
        /// and then falls through to the caption updates. With packet statistics on, ICQ notices
        /// write idata as the caption, e.g. {12, 5} gives "12/05" and {12, 0} gives "12"; with them
        /// off the notice message, or the "Contacts" caption when it is empty, is shown.
        /// </summary>
        private void protocolNotify(object param)
        {
            dalreNorProtocolStatusMessage notice = (dalreNorProtocolStatusMessage)param;

            if (notice.status == dalreNorProtocolState.ContactListUpdatedEvent)
            {
                protocolNotify_refreshlist(notice.protocol);
                return;
            }

            if (notice.status == dalreNorProtocolState.UpdateUserNotification)
            {
                // captionLock serialises writes to the first tab caption.
                lock (captionLock)
                {
                    if (notice.message != "#clear")
                        tabControl.GetItem(0).Text = notice.message;
                    else if (!Global.Config.ReadBoolValue("interface_view_pck_stat", false))
                        tabControl.GetItem(0).Text = Global.Config.GetLangValue("[tab]Contacts");
                }
                return;
            }

            if (notice.status == dalreNorProtocolState.ChangeLocalStatus)
            {
                changeStatus(notice.data, notice.protocol);
            }

            if (notice.protocol == "ICQ")
            {
                lock (captionLock)
                {
                    if (Global.Config.ReadBoolValue("interface_view_pck_stat", false))
                    {
                        string txt = notice.idata[0].ToString();
                        if (notice.idata[1] != 0)
                        {
                            string str2 = notice.idata[1].ToString();
                            if (str2.Length < 2) str2 = "0" + str2;
                            txt = txt + "/" + str2;
                        }

                        if (tabControl.GetItem(0).Text != txt)
                            tabControl.GetItem(0).Text = txt;
                    }
                }
            }

            lock (captionLock)
            {
                if (!Global.Config.ReadBoolValue("interface_view_pck_stat", false))
                {
                    if (notice.message != string.Empty)
                        tabControl.GetItem(0).Text = notice.message;
                    else
                        tabControl.GetItem(0).Text = Global.Config.GetLangValue("[tab]Contacts");
                }
            }
        }

        /// <summary>
        /// "INTERNAL" only redraws the tree; any other protocol reloads the tree from the contact
        /// store and saves the contacts file. The tree is hidden during the reload either way, and
        /// fupdate is true only while the list is on screen.
        /// </summary>
        private void protocolNotify_refreshlist(string protocol)
        {
            if (this._dalrenor_stopping) return;

            if (protocol == "INTERNAL")
            {
                treeView.RefreshItems();
                return;
            }
            bool fupdate = false;
            if (FormStatus == fenlerenInterfaceStatus.Normal & tabControl.SelectedIndex == 0)
            {
                fupdate = true;
                treeView.Visible = true;
            }
            treeView.Visible = false;
            Global.Contacts.Load(treeView, Global.Config.ReadBoolValue("interface_hideoffline",false), fupdate);
            treeView.Visible = true;
            if (Global.Config.settings_contactsdb == string.Empty)
                Global.Contacts.Save(Global.Config.settings_apppath + "contacts.cdb", this.interface_save_autoadded);
            else
                Global.Contacts.Save(Global.Config.settings_contactsdb, this.interface_save_autoadded);
        }

        /// <summary>
        /// Skipped while settings are open; otherwise a cached settings view is destroyed so the
        /// next ShowSettings rebuilds it from the reloaded config.
        /// </summary>
        private void NotifyQueue_OnAfterLoadConfig(object eventdata)
        {
            if (FormStatus == fenlerenInterfaceStatus.Settings) return;
            if (cfview != null)
                if (_enable_config_cache)
                {
                    cfview.DestroyConfig();
                    cfview = null;
                }
        }

        /// <summary>
        /// Called through onCreateContactDialog from OpenMsgTab after the tab exists. It picks the
        /// contact's view style, else the global one, creates the dialog control and sizes it to
        /// the tab sheet minus the input row. Example: sheet 268 high, box height 32, VGA: 268 -
        /// (64 + 1) = 203.
        /// </summary>
        private void NotifyQueue_OnCreateContactDialog(object eventdata)
        {
            ContactItem ci = (ContactItem)eventdata;

            string vs = Global.Config.ReadConfigValue("interface_viewstyle_current", "default");
            
            if (ci.options["viewstyle"] != string.Empty) vs = ci.options["viewstyle"];
            ImgsChatDialogControl cdc = Global.RegisteredDialogs.CreateDialog(vs, ci);
            ContactIFace iface = (ContactIFace)ci["interface"];

            Rectangle rect = iface.tb.tabsheet.ClientRectangle;
            int height = rect.Height;
            int device_mod = Global.Config.settings_vgamode ? 2 : 1;
            bool sendmsgbutton = Global.Config.ReadBoolValue("interface_show_sendbutton", true);
            bool always_show_inputbox = Global.Config.ReadBoolValue("interface_always_show_inputbox", true);

            // With the keyboard off and the input box not always shown, the send button is
            // dropped; the row is reserved when either the button or the box remains.
            if (!settings_ipanel_status & !always_show_inputbox) sendmsgbutton = false;
            if (sendmsgbutton | always_show_inputbox) height -= (Global.Config.ReadIntValue("interface_textboxheight", 32) * device_mod + 1);

            cdc.InitControl(new Rectangle(0, 0, iface.tb.tabsheet.ClientRectangle.Width, height));

            iface.dialog.messagelog = cdc;
            iface.tb.tabsheet.Controls.Add(cdc.getControl());
        }
        #endregion
        #region StartUI
        /// <summary>
        /// Stores the text and repaints only while the contact list is not shown.
        /// </summary>
        private void DrawConnectStatus(string stat)
        {
            status_string = stat;
            if (show_contactlist) return;
            Invalidate();
        }

        /// <summary>
        /// Releases the cached welcome bitmap when the screen size changes, then loads it again
        /// whenever none is cached.
        /// </summary>
        private void Check_Orient_Before_Draw()
        {
            string mode;
            int width = Screen.PrimaryScreen.Bounds.Width;
            mode = width.ToString() + "x" + Screen.PrimaryScreen.Bounds.Height.ToString();
            if (mode != last_mode)
            {
                if (well_scr != null)
                {
                    well_scr.Dispose();
                    well_scr = null;
                }
                last_mode = mode;
            }
            if (well_scr == null)
                well_scr = Global.Config.SkinData.getImage("wellcome");
        }

        private void DrawImages(Graphics g, Rectangle rect)
        {
        }

        /// <summary>
        /// Releases the welcome bitmap; Check_Orient_Before_Draw loads it again on demand.
        /// </summary>
        private void DisposeImages()
        {
            if (well_scr != null)
            {
                well_scr.Dispose();
                well_scr = null;
            }
        }
        #endregion 
        #region Paint procedures
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
        }
        /// <summary>
        /// Checks the screen width on every paint and runs gsForm_Resize when it differs from the
        /// last one seen.
        /// </summary>
        private void gsForm_Paint(object sender, PaintEventArgs e)
        {
            int width = Screen.PrimaryScreen.Bounds.Width;

            if (_lastX != width)
            {
                gsForm_Resize(sender, e);
                _lastX = width;
            }
        }
        #endregion

        /// <summary>
        /// Lays out the wizard top-down with a running y offset h: labels take 40% of the width and
        /// inputs the rest minus a margin, with heights and gaps doubled in VGA mode. Example:
        /// width 240, QVGA: labels 96, inputs 240 - 96 - 10 = 134. Every control is kept by name in
        /// wizard_controls, and a Back/Next main menu replaces the toolbar.
        /// </summary>
        private void ShowFirstRunWizard()
        {
            // device mode
            int device_mod = Global.Config.settings_vgamode ? 2 : 1;

            int lbl_wdth = (int)(this.ClientRectangle.Width * .4);
            int cntrl_wdth = this.ClientRectangle.Width - lbl_wdth - 10*device_mod;

            
            // image
            PictureBox pict_box = new PictureBox();
            pict_box.Top = 0;
            pict_box.Left = 0;
            Bitmap img = Global.Config.SkinData.getImageI("wizard_logo");
            pict_box.Height = img.Height;
            pict_box.Width = img.Width;
            pict_box.Image = img;

            this.Controls.Add(pict_box);
            this.wizard_controls.Add("pict_box",pict_box);


            int h = pict_box.Height + 10 * device_mod;

            // label0
            Label lbl = new Label();
            lbl.ForeColor = Global.Config.SkinData.getColor(3);
            lbl.Left = 10;
            lbl.Top = h;
            lbl.Text = "Настройка Agent@telderia";
            lbl.Height = lbl.Height * device_mod;
            lbl.Width = this.ClientRectangle.Width - 10 - 2 * device_mod;
            lbl.Font = new Font("Verdana", 9, FontStyle.Bold);
            lbl.TextAlign = ContentAlignment.TopCenter;

            h += lbl.Height;

            this.wizard_controls.Add("label0", lbl);
            this.Controls.Add(lbl);

            // label1
            lbl = new Label();
            lbl.Left = 10;
            lbl.Top = h;
            lbl.Text = "e-mail:";
            lbl.TextAlign = ContentAlignment.TopRight;
            lbl.Height = lbl.Height * device_mod;
            lbl.Width = lbl_wdth - lbl.Left - 2 * device_mod;

            this.wizard_controls.Add("label1", lbl);
            this.Controls.Add(lbl);

            ComboBox cb1 = new ComboBox();
            cb1.Top = h;
            cb1.Left = lbl_wdth;
            cb1.Width = cntrl_wdth;
            cb1.Height = lbl.Height;
            cb1.DropDownStyle = ComboBoxStyle.DropDown;
            this.Controls.Add(cb1);
            this.wizard_controls.Add("cb_accounts", cb1);

            // An empty accounts_list splits into one empty string, so the list starts with a blank
            // entry; Close_Wizard skips blanks when saving.
            string accs = Global.Config.ReadConfigValue("accounts_list", string.Empty);
            string[] cbitems = accs.Split('|');
            foreach (string s in cbitems)
            {
                cb1.Items.Add(s);
            }
            // Bound after the items are added, so filling the list triggers no selection handling.
            cb1.SelectedIndexChanged += new EventHandler(cb_accounts_SelectedIndexChanged);

            h += lbl.Height + 2 * device_mod;

            // label2
            lbl = new Label();
            lbl.Left = 10;
            lbl.Top = h;
            lbl.Text = "пароль:";
            lbl.TextAlign = ContentAlignment.TopRight;
            lbl.Height = lbl.Height * device_mod;
            lbl.Width = lbl_wdth - lbl.Left - 2 * device_mod;

            this.wizard_controls.Add("label2", lbl);
            this.Controls.Add(lbl);

            TextBox tb = new TextBox();
            tb.Top = h;
            tb.Left = lbl_wdth;
            tb.Width = cntrl_wdth;
            tb.Height = lbl.Height;
            tb.PasswordChar = '*';
            this.Controls.Add(tb);
            this.wizard_controls.Add("tb_password", tb);

            h += lbl.Height + 2 * device_mod;


            // chb1
            CheckBox chb = new CheckBox();
            chb.Top = h;
            chb.Left = lbl_wdth;
            chb.Width = cntrl_wdth;
            chb.Height = chb.Height * device_mod;
            chb.Text = "Сохранить пароль";
            chb.Checked = true;

            this.Controls.Add(chb);
            this.wizard_controls.Add("chb_savepass", chb);

            h += lbl.Height + 2 * device_mod;
            
            // chb2
            chb = new CheckBox();
            chb.Top = h;
            chb.Left = lbl_wdth;
            chb.Width = cntrl_wdth;
            chb.Height = chb.Height * device_mod;
            chb.Text = "Показать пароль";
            chb.Checked = false;
            chb.CheckStateChanged += new EventHandler(chb_viewpass_CheckStateChanged);
            this.Controls.Add(chb);
            this.wizard_controls.Add("chb_viewpass", chb);

            h += lbl.Height + 5 * device_mod;

            // chb3
            chb = new CheckBox();
            chb.Top = h;
            chb.Left = lbl_wdth;
            chb.Width = cntrl_wdth;
            chb.Height = chb.Height * device_mod;
            chb.Text = "Автоподключение";
            chb.Checked = false;
            
            this.Controls.Add(chb);
            this.wizard_controls.Add("chb_autoconnect", chb);


            h += lbl.Height + 5 * device_mod;

            // label3
            lbl = new Label();
            lbl.ForeColor = Global.Config.SkinData.getColor(3);
            lbl.Left = 10;
            lbl.Top = h;
            lbl.Text = "Настройка прокси-сервера";
            lbl.Height = lbl.Height * device_mod;
            lbl.Width = this.ClientRectangle.Width - 10 - 2 * device_mod;
            lbl.Font = new Font("Verdana", 9, FontStyle.Bold);
            lbl.TextAlign = ContentAlignment.TopCenter;

            this.wizard_controls.Add("label4", lbl);
            this.Controls.Add(lbl);

            h += lbl.Height + 2 * device_mod;

            // chb4
            chb = new CheckBox();
            chb.Top = h;
            chb.Left = 10;
            chb.Width = this.ClientRectangle.Width - 10 - 2 * device_mod;
            chb.Height = chb.Height * device_mod;
            chb.Text = "Не использовать прокси-сервер";
            chb.Checked = true;
            // Checked means no proxy, so the address and port boxes below start disabled to match.
            chb.CheckedChanged += new EventHandler(chb_useproxy_CheckedChanged);

            this.Controls.Add(chb);
            this.wizard_controls.Add("chb_useproxy", chb);

            h += lbl.Height + 2 * device_mod;

            // label5
            lbl = new Label();
            lbl.Left = 10;
            lbl.Top = h;
            lbl.Text = "сервер:";
            lbl.TextAlign = ContentAlignment.TopRight;
            lbl.Height = lbl.Height * device_mod;
            lbl.Width = lbl_wdth - lbl.Left - 2 * device_mod;
            this.wizard_controls.Add("label5", lbl);
            this.Controls.Add(lbl);

            tb = new TextBox();
            tb.Top = h;
            tb.Left = lbl_wdth;
            tb.Width = cntrl_wdth;
            tb.Height = lbl.Height;
            tb.Enabled = false;
            this.Controls.Add(tb);
            this.wizard_controls.Add("tb_proxyaddr", tb);

            h += lbl.Height + 2 * device_mod;

            // label6
            lbl = new Label();
            lbl.Left = 10;
            lbl.Top = h;
            lbl.Text = "порт:";
            lbl.TextAlign = ContentAlignment.TopRight;
            lbl.Height = lbl.Height * device_mod;
            lbl.Width = lbl_wdth - lbl.Left - 2 * device_mod;
            this.wizard_controls.Add("label6", lbl);
            this.Controls.Add(lbl);

            tb = new TextBox();
            tb.Top = h;
            tb.Left = lbl_wdth;
            tb.Width = cntrl_wdth / 2;
            tb.Height = lbl.Height;
            tb.Enabled = false;
            this.Controls.Add(tb);
            this.wizard_controls.Add("tb_proxyport", tb);

            h += lbl.Height + 2 * device_mod;

            // The toolbar is hidden while the wizard's own menu is in use; Close_Wizard shows it
            // again.
            this.toolBar.Visible = false;

            MainMenu mm = new MainMenu();
            GSMenuItem mi = new GSMenuItem();
            mi.Text = "Назад";
            mi.Click+=new EventHandler(item_wizard_prev_Click);
            mi.Enabled = false;
            mm.MenuItems.Add(mi);
            this.wizard_controls.Add("menu_prev",mi);
            


            mi = new GSMenuItem();
            mi.Text = "Дальше";
            mi.Click += new EventHandler(item_wizard_next_Click);
            mm.MenuItems.Add(mi);


            this.Menu = mm;

            // The account used last time is put into the text box.
            if (Global.Config["account_lastvalue"] != null) cb1.Text = Global.Config["account_lastvalue"];

            return;
        }

        /// <summary>
        /// Returns to step one: the step-one labels come back, the step-two text is kept in
        /// second_step_item and the step-one text is restored. The step is known only from label1's
        /// text.
        /// </summary>
        private void item_wizard_prev_Click(object sender, EventArgs e)
        {
            Label lbl = (Label)wizard_controls["label1"];
            lbl.Text = "e-mail: ";
            lbl = (Label)wizard_controls["label0"];
            lbl.Text = "Настройка Agent@telderia";
            ComboBox cb = (ComboBox)wizard_controls["cb_accounts"];
            second_step_item = cb.Text;
            cb.Text = first_step_item;
            GSMenuItem mi = (GSMenuItem)wizard_controls["menu_prev"];
            mi.Enabled = false;
        }

        /// <summary>
        /// The step is read from label1: "icq: " means step two; otherwise this click switches the
        /// labels to the ICQ step. An empty account text either offers to delete the picked
        /// account, closes the wizard on step two, or resets the step. Any other text is saved
        /// under protocol and per-account keys, added to the list, and then the wizard closes (step
        /// two) or moves to step two.
        /// </summary>
        private void item_wizard_next_Click(object sender, EventArgs e)
        {
            Label lbl = (Label)wizard_controls["label1"];
            int step = 1;
            if (lbl.Text == "icq: ")
            {
                step = 2;
            }
            else
            {
                lbl.Text = "icq: ";
                lbl = (Label)wizard_controls["label0"];
                lbl.Text = "Настройка ICQ";
                GSMenuItem mi = (GSMenuItem)wizard_controls["menu_prev"];
                mi.Enabled = true;
            }
            
            TextBox tb_password = (TextBox)wizard_controls["tb_password"];
            ComboBox cb = (ComboBox)wizard_controls["cb_accounts"];
            CheckBox chb_viewpass = (CheckBox)wizard_controls["chb_viewpass"];
            CheckBox chb_savepass = (CheckBox)wizard_controls["chb_savepass"];
            CheckBox chb_autoconnect = (CheckBox)wizard_controls["chb_autoconnect"];
            CheckBox chb_useproxy = (CheckBox)wizard_controls["chb_useproxy"];
            TextBox tb_proxyaddr = (TextBox)wizard_controls["tb_proxyaddr"];
            TextBox tb_proxyport = (TextBox)wizard_controls["tb_proxyport"];

            if (cb.Text == string.Empty)
            {
                // A cleared text with an account picked from the list offers to delete that
                // account's stored settings.
                if (cb_accounts_current_index != -1)
                {
                    string cur_account = (string)cb.Items[cb_accounts_current_index];
                    if (cur_account != string.Empty)
                    {
                        // Button2 makes No the default answer.
                        DialogResult dr = MessageBox.Show("Удалить данные аккаунта " + cur_account + " ?", "Подтверждение", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                        if (dr == DialogResult.Yes)
                        {
                            cb.Items.Remove(cb.Items[cb_accounts_current_index]);
                            cb_accounts_current_index = -1;
                            cb.Text = string.Empty;
                            tb_password.Text = string.Empty;
                            
                            Global.Config["account_" + cur_account + "_password"] = null;
                            Global.Config["account_" + cur_account + "_savepass"] = null;
                            Global.Config["account_" + cur_account + "_useproxy"] = null;
                            Global.Config["account_" + cur_account + "_proxyaddr"] = null;
                            Global.Config["account_" + cur_account + "_proxyport"] = null;
                            if (Global.Config["account_lastvalue"] != null && Global.Config["account_lastvalue"] == cur_account) Global.Config["account_lastvalue"] = null;
                        }
                        // Returns after the prompt whatever the answer, without saving anything.
                        return;
                    }
                }
                else
                {
                    if (step == 2)
                    {
                        // выходим
                        Close_Wizard();
                        return;
                    }

                    if (second_step_item != string.Empty)
                    {
                        cb.Text = second_step_item; // показываем
                        return;
                    }
                    else
                    {
                        cb.Text = string.Empty;
                        tb_password.Text = string.Empty;
                        chb_useproxy.Checked = true;
                        chb_viewpass.Checked = false;
                        chb_savepass.Checked = true;
                        return;
                    }
                }
            }

            // The '@' decides the protocol: "a@b" is saved as MMP, "123456" as ICQ.
            string proto = cb.Text.IndexOf('@') == -1 ? "ICQ" : "MMP";
            first_step_item = cb.Text;

            if (proto == "ICQ")
            {
                Global.Config["icq_uin"] = cb.Text;
                Global.Config["icq_password"] = tb_password.Text;
                Global.Config["icq_autoconnect"] = chb_autoconnect.Checked.ToString();
                // The ICQ plugin reads its proxy under these keys.
                Global.Config["icq_connectviaproxy"] = (!chb_useproxy.Checked).ToString();
                Global.Config["icq_proxy_address"] = tb_proxyaddr.Text;
                Global.Config["icq_proxy_port"] = tb_proxyport.Text;
            }

            if (proto == "MMP")
            {
                Global.Config["mmp_uin"] = cb.Text;
                Global.Config["mmp_password"] = tb_password.Text;
                Global.Config["mmp_autoconnect"] = chb_autoconnect.Checked.ToString();
            }

            // Adds the text to the list only when no item equals it.
            bool inlist = false;
            
            foreach (object o in cb.Items)
            {
                string l = (string)o;
                if (l == cb.Text)
                {
                    inlist = true;
                    break;
                }
            }
            
            if (!inlist) cb.Items.Add(cb.Text);

            // A password the user chose not to save is kept for this session only, under a "!"
            // key, which the config file never gets.
            Global.Config["account_" + cb.Text + "_password"] = chb_savepass.Checked ? tb_password.Text : null;
            Global.Config["!account_" + cb.Text + "_password"] = tb_password.Text;
            Global.Config["account_" + cb.Text + "_savepass"] = chb_savepass.Checked.ToString();
            Global.Config["account_" + cb.Text + "_autoconnect"] = chb_autoconnect.Checked.ToString();
            Global.Config["account_" + cb.Text + "_useproxy"] = chb_useproxy.Checked.ToString();
            Global.Config["account_" + cb.Text + "_proxyaddr"] = tb_proxyaddr.Text;
            Global.Config["account_" + cb.Text + "_proxyport"] = tb_proxyport.Text;

            // Restored into the text box the next time the wizard opens.
            Global.Config["account_lastvalue"] = cb.Text;

            if (step == 2)
            {
                // выходим
                Close_Wizard();
                return;
            }

            // Moving to step two shows that step's earlier text, or blank fields with the wizard's
            // starting check states.
            if (second_step_item != string.Empty)
            {
                cb.Text = second_step_item; // показываем
                return;
            }
            else
            {
                cb.Text = string.Empty;
                tb_password.Text = string.Empty;
                chb_useproxy.Checked = true;
                chb_viewpass.Checked = false;
                chb_savepass.Checked = true;
                return;
            }

        }

        /// <summary>
        /// The proxy address and port can be edited only while "do not use proxy" is cleared.
        /// </summary>
        private void chb_useproxy_CheckedChanged(object sender, EventArgs e)
        {
            bool use = !(sender as CheckBox).Checked;
            ((TextBox)wizard_controls["tb_proxyaddr"]).Enabled = use;
            ((TextBox)wizard_controls["tb_proxyport"]).Enabled = use;
        }

        /// <summary>
        /// '\0' turns masking off, so the password shows as typed.
        /// </summary>
        private void chb_viewpass_CheckStateChanged(object sender, EventArgs e)
        {
            TextBox tb_password = (TextBox)wizard_controls["tb_password"];
            tb_password.PasswordChar = (sender as CheckBox).Checked ? '\0' : '*';
        }

        /// <summary>
        /// Picking a known account loads its password (the one given this session, else the saved
        /// one) and options. The proxy option defaults to true when unset, which is the "do not use
        /// proxy" box.
        /// </summary>
        private void cb_accounts_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox cb = (ComboBox)sender;
            // Session key first, then the saved key, then empty.
            string pass = Global.Config.ReadConfigValue("!account_" + cb.Text + "_password", Global.Config.ReadConfigValue("account_" + cb.Text + "_password", string.Empty));
            TextBox tb = (TextBox)wizard_controls["tb_password"];
            tb.Text = pass;

            CheckBox chb_savepass = (CheckBox)wizard_controls["chb_savepass"];
            CheckBox chb_viewpass = (CheckBox)wizard_controls["chb_viewpass"];
            CheckBox chb_autoconnect = (CheckBox)wizard_controls["chb_autoconnect"];
            CheckBox chb_useproxy = (CheckBox)wizard_controls["chb_useproxy"];
            TextBox tb_proxyaddr = (TextBox)wizard_controls["tb_proxyaddr"];
            TextBox tb_proxyport = (TextBox)wizard_controls["tb_proxyport"];

            chb_autoconnect.Checked = Global.Config.ReadBoolValue("account_" + cb.Text + "_autoconnect", false);
            chb_savepass.Checked = Global.Config.ReadBoolValue("account_" + cb.Text + "_savepass", false);
            chb_viewpass.Checked = false;
            chb_useproxy.Checked = Global.Config.ReadBoolValue("account_" + cb.Text + "_useproxy", true);
            tb_proxyaddr.Text = Global.Config.ReadConfigValue("account_" + cb.Text + "_proxyaddr", string.Empty);
            tb_proxyport.Text = Global.Config.ReadConfigValue("account_" + cb.Text + "_proxyport", string.Empty);
            // Remembered so that clearing the text later can offer to delete this account.
            cb_accounts_current_index = cb.SelectedIndex;
            return;
        }

        /// <summary>
        /// Joins the non-empty list entries with '|', e.g. "", "123", "a@b" becomes "123|a@b", then
        /// has the protocol plugins read the new config and removes the wizard controls. The Back
        /// item is not a Control and is removed with the main menu.
        /// </summary>
        private void Close_Wizard()
        {
            ComboBox cb = (ComboBox)wizard_controls["cb_accounts"];
            string acccs = string.Empty;
            foreach (object o in cb.Items)
            {
                string l = (string)o;
                if (l == string.Empty) continue;
                if (acccs == string.Empty)
                    acccs = l;
                else
                    acccs = acccs + "|" + l;
            }

            Global.Config["accounts_list"] = acccs;

            // The protocol plugins read the accounts the wizard saved, as after the settings screen.
            foreach (dalreNorProtocolPlugin plug in Global.InstalledProtocols.Values)
            {
                if (plug is dalreNorConfigControlPlugin) ((dalreNorConfigControlPlugin)plug).ReadConfig();
            }

            foreach (object tc in this.wizard_controls.Values)
            {
                if (tc is Control) this.Controls.Remove((Control)tc);
            }

            this.Menu = null;
            this.toolBar.Visible = true;
            show_contactlist = true;

            this.tabControl.Visible = true;
            FormStatus = fenlerenInterfaceStatus.Normal;
        }

        /// <summary>
        /// Builds the toolbar, the tab control with the Contacts page, the tree inside it, an
        /// optional online animation and the filter box. tbheight is the row and image size: 32 in
        /// VGA mode, 16 otherwise. interface_not_ready is cleared last, so gsForm_Resize does
        /// nothing until all of these exist.
        /// </summary>
        private void CreateInterface()
        {
            int tbheight = 16;

            tbheight = Global.Config.settings_vgamode ? 32 : 16;

            Images = Global.Config.SkinData.getImage("contactlist");

            // The toolbar is built first because ResizeTabControl below reads its type and height.
            CreateToolBar();

            tabControl = new fenlerenTab();
            tabControl.TabOnTop = Global.Config.ReadBoolValue("interface_tabontop", false);
            ResizeTabControl();
            tabControl.TabIcons = new dalreNor.Core.fenlerenBitmap();
            tabControl.BackColor = Global.Config.SkinData.getColor("interface_tab_backcolor");
            tabControl.SelectedTabColor = Global.Config.SkinData.getColor("interface_tab_pageselectedcolor");
            tabControl.maxTabCaptionLength = Global.Config.ReadIntValue("interface_max_tabitem_caption_length", 15);

            fenlerenTabItem page = tabControl.AddItem(Global.Config.GetLangValue("[tab]Contacts"), Global.Config.SkinData.getColor(4));
            this.Controls.Add(tabControl);

            // The tree is inset by one pixel on each side of the page.
            treeView = new fenlerenViewTree(new Rectangle(1, 1, page.ClientRectangle.Width - 2, page.ClientRectangle.Height - 2), tbheight);
            treeView.TopPaintOffset = dalreNor.Core.Global.Config.SkinData.getIntValue("interface_toppaintoffset");
            treeView.OnDoubleClick += new fenlerenViewOnClick(treeView_OnDoubleClick);
            treeView.KeyUp += new KeyEventHandler(treeView_KeyUp);
            treeView.ContextMenu = clMenu;
            treeView.Images = Images;
            treeView.HideEmptyGroup = (dalreNor.Core.Global.Config.ReadConfigValue("interface_hide_empty_groups","True") == "True") ? true : false;
            treeView.OnSelectedNodeChanged += new EventHandler(treeView_OnSelectedNodeChanged);
            
            treeView.ChildNodesOffset = dalreNor.Core.Global.Config.SkinData.getIntValue("interface_childnodesoffset");
            treeView.Font = Global.Config.SkinData.getFont("interface_contactlist_font");
            ((treeView.templates[0]) as fenlerenViewTemplateColumn).ForeColor = Global.Config.SkinData.getColor(3);
            ((treeView.templates[0]) as fenlerenViewTemplateColumn).BackColor = Global.Config.SkinData.getColor(4);
            treeView.DefaultBackColor = Global.Config.SkinData.getColor(4);
            ResetTreeBackground();

            // File name carries the row size, e.g. anim\online_contact16.png in QVGA; the strip
            // holds two frames side by side, so each frame is half its width.
            string apath = Global.Config.settings_apppath + @"anim\online_contact" + tbheight.ToString() + ".png";
            fenlerenAnimatedSmile asmin;
            if (File.Exists(apath))
            {
                asmin = new fenlerenAnimatedSmile();
                asmin.FramesCount = 2;
                asmin.MaxWorkCycles = 20;
                asmin.FramesTiming = new byte[2] {3,3};
                asmin.smiley = new Bitmap(apath.Replace('\\', Path.DirectorySeparatorChar));
                asmin.Height = asmin.smiley.Height;
                asmin.Width = asmin.smiley.Width / asmin.FramesCount;
                treeView.NodesAnimation[0] = asmin;
                treeView.AnimationEnabled = true;
            }

            //
            // filter
            //
            FilterTextBox = new TextBox();

            // Doubled in VGA mode (tbheight / 16 is 2) and placed in the bottom right half of the
            // tree. Example: tree 238 wide, scroll bar 13: width 238 / 2 - 2 - 13 = 104, left edge
            // 105.
            FilterTextBox.Height = FilterTextBox.Height * (tbheight / 16);
            FilterTextBox.Top = treeView.Height - 2 - FilterTextBox.Height;
            FilterTextBox.Width = this.treeView.Width / 2 - 2 - this.treeView.ScrollBarWidth;
            FilterTextBox.Left = FilterTextBox.Width + 1;
            // The box is created and wired even when hidden, so HideSettings can add it later.
            if (Global.Config.ReadConfigValue("interface_cl_filter", "True") == "True")
            {
                treeView.Controls.Add(FilterTextBox);
            }
            FilterTextBox.KeyUp += new KeyEventHandler(FilterTB_KeyUp);

            // Create images for dialogs tabs
            tabControl.TabIcons.ImageData = treeView.Images;
            tabControl.TabIcons.ImageSize = tbheight;
            treeView.ColumnsCount = Global.Config.ReadIntValue("interface_columnscount", 2);
            treeView.Visible = true;
            page.tabsheet.Controls.Add(treeView);

            tabControl.SelectedIndexChanged += new SelectedHandler(tabControl_SelectedIndexChanged);
            tabControl.BeforeSelectedIndexChanged += new SelectedHandler(tabControl_BeforeSelectedIndexChanged);

            
             interface_not_ready = false;
        }

        /// <summary>
        /// Returns null for no selection, no tag, or a tag that is not exactly ContactItem.
        /// </summary>
        ContactItem GetCurrentContactInContacts()
        {
            ContactItem tag = null;

            if (treeView.SelectedNode == null) return tag;
            if (treeView.SelectedNode.Tag == null) return tag;
            if (treeView.SelectedNode.Tag.GetType() != typeof(ContactItem)) return tag;
            tag = (ContactItem)treeView.SelectedNode.Tag;
            return tag;
        }

        /// <summary>
        /// Refills the context menu for each selection: with nothing selected only add-contact and
        /// create-group; a contact node gets a disabled title with its ID and every contact item; a
        /// group gets rename, add and create. The Move-to-group submenu is rebuilt each time.
        /// </summary>
        private void treeView_OnSelectedNodeChanged(object sender, EventArgs e)
        {
            clMenu.MenuItems.Clear();

            fenlerenViewTreeNode tn = treeView.SelectedNode;

            if (tn == null)
            {
                clMenu.MenuItems.Add(AddContactMI);
                clMenu.MenuItems.Add(CreateGroupMI);
                return;
            }

            if (!tn.IsGroup)
            {
                ContactItem tag = GetCurrentContactInContacts();
                if (tag != null)
                {
                    MenuItem title = new MenuItem();
                    title.Text = GetCurrentContactInContacts().ID;
                    title.Enabled = false;
                    clMenu.MenuItems.Add(title);
                }
                clMenu.MenuItems.Add(SendMessageMI);
                clMenu.MenuItems.Add(RequestInfoMI);
                clMenu.MenuItems.Add(RenameMI);
                clMenu.MenuItems.Add(DeleteMI);
                clMenu.MenuItems.Add(menuItem1);
                clMenu.MenuItems.Add(SaveToSrvMI);
                clMenu.MenuItems.Add(DelFromServerMI);
                clMenu.MenuItems.Add(menuItem2);
                clMenu.MenuItems.Add(AddContactMI);
                clMenu.MenuItems.Add(CreateGroupMI);
                clMenu.MenuItems.Add(MoveToGroupMI);
            }
            else
            {
                clMenu.MenuItems.Add(RenameMI);
                clMenu.MenuItems.Add(menuItem1);
                clMenu.MenuItems.Add(AddContactMI);
                clMenu.MenuItems.Add(CreateGroupMI);
            }
            CreateMoveToGroupMenu(MoveToGroupMI);
        }

        /// <summary>
        /// The filter applies only when Return is released in the box.
        /// </summary>
        private void FilterTB_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            treeView.NodeFilter = (sender as TextBox).Text;
        }

        /// <summary>
        /// Group nodes are not opened as dialogs.
        /// </summary>
        void treeView_OnDoubleClick(object sender, fenlerenViewClickData eventdata)
        {
            if (treeView.SelectedNode != null && !treeView.SelectedNode.IsGroup)
                OpenTab(treeView.SelectedNode);
        }

        /// <summary>
        /// Adds the built-in buttons with order values from 144 (close) to 150 (contact list). The
        /// section names group them, and SetButtons leaves "custom" buttons alone. The toolbar is
        /// also published as Global.MainToolBar.
        /// </summary>
        private void CreateToolBar()
        {
            System.Windows.Forms.ImageList itemImages = cl.LoadImages();

            toolBar = new fenlerenToolbar(fenlerenToolbarType.Standart, this, itemImages, this.Images);
            Global.MainToolBar = toolBar;
            toolBar.ButtonClick += new fenlerenToolbarClick(toolBar_ButtonClick);
           
            int order = 127 + 17;
            fenlerenToolbarButton button = new fenlerenToolbarButton();
            button.ButtonType = dalreNorToolBarButtonType.NoIcon;
            button.SectionName = "gsForm_main";
            button.FunctionName = "INTF_CONTACTLIST";
            toolBar.Add(button, order + 6);

            button = new fenlerenToolbarButton();
            button.ButtonType = dalreNorToolBarButtonType.Settings;
            button.SectionName = "gsForm_main";
            button.FunctionName = "INTF_SETTINGS";
            button.DropDownMenu = CreateSettingsMenu();
            toolBar.Add(button, order + 5);

            button = new fenlerenToolbarButton();
            button.ButtonType = dalreNorToolBarButtonType.NoIcon;
            button.SectionName = "gsForm_dialog";
            button.FunctionName = "INTF_INFO";
            button.DropDownMenu = CreateContactServicesMenu();
            toolBar.Add(button, order + 4);

            button = new fenlerenToolbarButton();
            button.ButtonType = dalreNorToolBarButtonType.NoIcon;
            button.SectionName = "gsForm_dialog";
            button.FunctionName = "INTF_COPY";
            toolBar.Add(button, order + 2);

            button = new fenlerenToolbarButton();
            button.ButtonType = dalreNorToolBarButtonType.NoIcon;
            button.SectionName = "gsForm_dialog";
            button.FunctionName = "INTF_PASTE";
            toolBar.Add(button, order + 3);

            button = new fenlerenToolbarButton();
            button.ButtonType = dalreNorToolBarButtonType.OK;
            button.SectionName = "gsForm_control";
            button.FunctionName = "INTF_OK";
            toolBar.Add(button, order + 1);

            button = new fenlerenToolbarButton();
            button.ButtonType = dalreNorToolBarButtonType.Close;
            button.SectionName = "gsForm_control";
            button.FunctionName = "INTF_CLOSEWIN";
            toolBar.Add(button, order);

        }

        /// <summary>
        /// Each item's Tag is its index as ulong; SettingsMenuClick maps 0 to settings, 1 to the
        /// hide-offline toggle and 2 to about.
        /// </summary>
        private ContextMenu CreateSettingsMenu()
        {
            ContextMenu menu = new ContextMenu();
            GSMenuItem item = null;

            string[] menu_items = {  Global.Config.GetLangValue("[sm]settings"),
                                     Global.Config.GetLangValue("[sm]togglehideoffline"),
                                     Global.Config.GetLangValue("[sm]About")};

            MenuItem[] mis = new MenuItem[menu_items.Length];
            for (int i = 0; i < menu_items.Length; i++)
            {
                item = new GSMenuItem();
                mis[i] = item;
                item.Text = menu_items[i];
                item.Tag = (ulong)i;
                item.Click += new EventHandler(SettingsMenuClick);
                menu.MenuItems.Add(item);
            }
            mis[1].Checked = Global.Config.ReadBoolValue("interface_hideoffline", false);

            menu_hideoffline = mis[1];
            return menu;
        }

        /// <summary>
        /// Tags 0 to 5 match the cases of ContactServicesMenuClick in the same order.
        /// </summary>
        private ContextMenu CreateContactServicesMenu()
        {
            ContextMenu menu = new ContextMenu();
            GSMenuItem item = null;

            string[] menu_items = {  Global.Config.GetLangValue("[cm]reqinfo"),
                                     Global.Config.GetLangValue("[cm]reqauth"),
                                     Global.Config.GetLangValue("[cm]authreplygrant"),
                                     Global.Config.GetLangValue("[cm]authreplydeny"),
                                     Global.Config.GetLangValue("[cm]addpermanent"),
                                     Global.Config.GetLangValue("[cm]addurl")};

            for (int i = 0; i < menu_items.Length; i++)
            {
                item = new GSMenuItem();
                item.Text = menu_items[i];
                item.Tag = (ulong)i;
                item.Click += new EventHandler(ContactServicesMenuClick);
                menu.MenuItems.Add(item);
            }
            return menu;
        }

        /// <summary>
        /// Adds a tab named after the contact and puts a multiline input box along its bottom, with
        /// an optional send button to its right. Example: sheet 200 high, box height 32, QVGA: the
        /// box starts at 200 - 32 - 1 = 167; with the keyboard off and the box not always shown it
        /// sits below the sheet and is hidden. The caller's ContactIFace gets the box as stb.
        /// </summary>
        private fenlerenTabItem CreateLogPage(ref ContactItem ci)
        {
            int device_mod = 1;
            if (Global.Config.settings_vgamode & !this.interface_force_qvgamode) device_mod = 2;

            fenlerenTabItem page = tabControl.AddItem(ci.DisplayName, Color.Silver);
            // The tab image is the contact's base image index plus its status value.
            if (dalreNor.Core.Global.Config.settings_useimagesintabcaption) page.ImageIndex = (int)ci.status + ci.ImageIndex;

            Panel sheet = page.tabsheet;
            ContactIFace iface = (ContactIFace)ci["interface"];
            if (iface == null)
            {
                iface = new ContactIFace();
                ci["interface"] = iface;
            }

            GSTextBox stb = null;

            int height = sheet.ClientRectangle.Height - Global.Config.ReadIntValue("interface_textboxheight", 32) * device_mod;
            if (!this.settings_ipanel_status & !Global.Config.ReadBoolValue("interface_always_show_inputbox", true)) height += (Global.Config.ReadIntValue("interface_textboxheight", 32) * device_mod);

            stb = new GSTextBox();
            stb.Multiline = true;
            stb.Location = new Point(1, height - 1);
            stb.Width = sheet.ClientRectangle.Width - 3;
            stb.Height = Global.Config.ReadIntValue("interface_textboxheight", 32) * device_mod;
            stb.Font = Global.Config.SkinData.getFont("interface_sendboxfont");
            stb.Tag = 2;
            stb.KeyDown += new KeyEventHandler(sendTextBox_KeyDown);
            stb.KeyUp += new KeyEventHandler(sendTextBox_KeyUp);
            stb.KeyPress += new KeyPressEventHandler(sendTextBox_KeyPress);
            stb.ScrollBars = ScrollBars.Vertical;

            if (Global.Config.ReadBoolValue("interface_show_sendbutton", true))
            {
                // Narrowed by 55 * device_mod to leave room for the 52 * device_mod wide send
                // button and a gap.
                stb.Width = sheet.ClientRectangle.Width - 55 * device_mod;
            }
            sheet.Controls.Add(stb);
            iface.stb = stb;

            // Скрыть поле ввода при его неоходимости
            bool vsb = (this.settings_ipanel_status | Global.Config.ReadBoolValue("interface_always_show_inputbox", true));
            stb.Visible = vsb;

            if (Global.Config.ReadBoolValue("interface_show_sendbutton", true))
            {
                Button sendmsg = new Button();
                sendmsg.Top = stb.Top;
                sendmsg.Left = stb.Left + stb.Width + 1;
                sendmsg.Click += new EventHandler(sendMsgTabButton_Click);
                sendmsg.Text = Global.Config.GetLangValue("[tab]send");
                sendmsg.Width = 52 * device_mod;
                sendmsg.Height = stb.Height;
                sendmsg.Visible = Global.Config.ReadBoolValue("interface_show_sendbutton", true)&vsb;
                sheet.Controls.Add(sendmsg);
            }
            // Tab-to-contact link; the handlers here accept a tab as a dialog only when its Tag is
            // exactly ContactItem.
            page.Tag = ci;
            return page;
        }

        /// <summary>
        /// Only from Normal or SplashScreen. The new labels and boxes are kept in controls under
        /// keys "1" to "7", which CloseAboutMainStatus disposes; the table is cleared first so the
        /// keys can be added again.
        /// </summary>
        private void SetAboutMainStatus()
        {
            if (FormStatus != fenlerenInterfaceStatus.Normal & FormStatus != fenlerenInterfaceStatus.SplashScreen) return;

            tabControl.Visible = false;
            FormStatus = fenlerenInterfaceStatus.About;
            Invalidate();

            int device_mod = 1;
            if (Global.Config.settings_vgamode) device_mod = 2;

            Label l1 = new Label();
            Label l2 = new Label();
            TextBox l3 = new TextBox();
            TextBox l4 = new TextBox();
            Label l5 = new Label();
            Label l6 = new Label();

            controls.Clear();
            controls.Add("1", l1);
            controls.Add("2", l2);
            controls.Add("3", l5);
            controls.Add("4", l6);
            controls.Add("5", l3);
            controls.Add("6", l4);


            // Text starts just below the toolbar.
            int y = toolBar.Height;
            
            
            l1.Font = new Font("Microsoft Sans Serif", 9.75f, FontStyle.Bold);
            l1.ForeColor = SystemColors.Desktop;
            l1.Location = new System.Drawing.Point(16, y);
            l1.Size = new System.Drawing.Size(200 * device_mod, 20 * device_mod);
            l1.Text = "Агент@TeldeRia "+vers+".02WM";
            this.Controls.Add(l1);

            y += l1.Height;

            l2.Left = 16;
            l2.Top = y;
            l2.Size = new System.Drawing.Size(200 * device_mod, 20 * device_mod);
            l2.Text = "(c) telderia 2009";
            this.Controls.Add(l2);

            y += l2.Height;

            l2 = new Label();
            controls.Add("7", l2);
            this.Controls.Add(l2);

            l2.Left = 16;
            l2.Top = y;
            l2.Size = new System.Drawing.Size(200 * device_mod,20 * device_mod*2);
            l2.Text = "Dev Team(dev@studio.example)";

            y += l2.Height;

            SetButtons((int)dalreNorToolBarSituation.Request);
        }

        /// <summary>
        /// Disposes the about controls, then returns to Normal or SplashScreen from
        /// show_contactlist, with toolbar buttons for the selected tab.
        /// </summary>
        private void CloseAboutMainStatus()
        {
            foreach (Control c in controls.Values) { c.Dispose(); }
            tabControl.Visible = show_contactlist;
            if (tabControl.SelectedIndex > 0)
                SetButtons((int)dalreNorToolBarSituation.OneDialog);
            else
                SetButtons((int)dalreNorToolBarSituation.Normal);
            if (show_contactlist)FormStatus = fenlerenInterfaceStatus.Normal;
            if (!show_contactlist) FormStatus = fenlerenInterfaceStatus.SplashScreen;
            Invalidate();
        }

        /// <summary>
        /// Covers the client area with a panel holding a text box and a protocol combo, shows the
        /// keyboard and switches to the OK/close toolbar. Each protocol sets the combo text in
        /// turn, so the last one listed is preselected. RenameMI_Click and CreateGroupMI_Click
        /// reuse this panel and then change FormStatus.
        /// </summary>
        private void SetAddContactMainStatus()
        {
            tabControl.Visible = false;
            FormStatus = fenlerenInterfaceStatus.AddContact;

            int device_mod = 1;
            if (Global.Config.settings_vgamode) device_mod = 2;

            Panel cp = new Panel();
            cp.Location = new Point(0, 0);
            cp.Width = this.ClientRectangle.Width;
            cp.Height = this.ClientRectangle.Height;

            this.Controls.Add(cp);
            
            TextBox textbox = new TextBox();
            cTextBox = textbox;

            textbox.Text = ""; // Кому шлем
            textbox.Location = new Point(0, 0);
            textbox.Width = cp.ClientRectangle.Width;
            textbox.Height = textbox.Height * device_mod;
            cp.Controls.Add(textbox);

            proto = new ComboBox();
            foreach (dalreNorProtocolPlugin plug in Global.InstalledProtocols.Values)
            {
                proto.Items.Add(plug.GetProtocolID());
                proto.Text = plug.GetProtocolID();
            }
            proto.Location = new Point(0, textbox.Height + 2);
            proto.Width = cp.ClientRectangle.Width;
            proto.Height = proto.Height * device_mod;
            cp.Controls.Add(proto);

            cPanel = cp;
            iPanel.Enabled = true;
            textbox.Focus();

            SetButtons((int)dalreNorToolBarSituation.Settings);

        }

        /// <summary>
        /// Image picker for the base class: a text box with pretext, a combo with the given values
        /// and a view of image blocks. The image grid has one row per 16 pixels of strip height (32
        /// in VGA), e.g. a 128-pixel strip in QVGA gives 8 rows.
        /// </summary>
        public override void SetSelectByImagesMainStatus(string[] txtvalues, string pretext, string imgtext)
        {
            tabControl.Visible = false;
            FormStatus = fenlerenInterfaceStatus.SelectByImages;

            int device_mod = 1;
            if (Global.Config.settings_vgamode) device_mod = 2;

            Panel cp = new Panel();
            cp.Location = new Point(0, 0);
            cp.Width = this.ClientRectangle.Width;
            cp.Height = this.ClientRectangle.Height;
            this.Controls.Add(cp);

            int height = 0;

            TextBox textbox = new TextBox();
            cTextBox = textbox;
            textbox.Text = pretext;
            textbox.Location = new Point(0, 0);
            textbox.Width = cp.ClientRectangle.Width;
            textbox.Height = textbox.Height * device_mod;
            height += textbox.Height + 2;
            cp.Controls.Add(textbox);

            proto = new ComboBox();

            foreach (string c in txtvalues)
            {
                proto.Items.Add(c);
            }

            proto.Location = new Point(0, height);
            proto.Width = cp.ClientRectangle.Width;
            proto.Height = proto.Height * device_mod;
            height += proto.Height + 2;
            cp.Controls.Add(proto);

            Rectangle rect = new Rectangle(0, height, this.ClientRectangle.Width, this.ClientRectangle.Height - height - 2);
            fenlerenView view = new fenlerenView(rect, true);
            view.Images = treeView.Images;
            view.BlockClick += new fenlerenViewOnClick(this.view_BlockClick);
            (view.templates[1] as dalreNor.Controls.fenlerenView.fenlerenViewTemplateStringSmileys).images_rows = view.Images.Height / (device_mod * 16);
            view.AddItem(imgtext,1,Color.White,Color.White);
            cp.Controls.Add(view);

            cPanel = cp;
            iPanel.Enabled = true;
            textbox.Focus();

            SetButtons((int)dalreNorToolBarSituation.Settings);

        }

        /// <summary>
        /// Block text "*IMGx,y" gives code x + y * 16, e.g. "*IMG3,2" gives 35, which goes to
        /// onSelectImage; parse failures are logged.
        /// </summary>
        void view_BlockClick(object sender, fenlerenViewClickData eventdata)
        {
            try
            {
                string smiley = eventdata.block.Text.Replace("*IMG", "");
                string[] coord = smiley.Split(',');
                int code = int.Parse(coord[0]) + int.Parse(coord[1]) * 16;
                base.onSelectImage(code);
            }
            catch (Exception ex) { dalreNor.Core.Global.Config.LogException("gsForm.view_BlockClick", ex); }
        }

        /// <summary>
        /// Disposes the current panel and shows the tabs again with buttons for the selected tab.
        /// </summary>
        public override void SetNormalStatus()
        {
            cPanel.Dispose();
            tabControl.Visible = true;
            if (tabControl.SelectedIndex > 0)
                SetButtons((int)dalreNorToolBarSituation.OneDialog);
            else
                SetButtons((int)dalreNorToolBarSituation.Normal);
            FormStatus = fenlerenInterfaceStatus.Normal;
        }

        public override ComboBox GetSelectComboBox()
        {
            return proto;
        }

        public override TextBox GetSelectTextBox()
        {
            return cTextBox;
        }

        public void CloseAddContactStatus()
        {
            cPanel.Dispose();
            tabControl.Visible = true;
            if (tabControl.SelectedIndex > 0)
                SetButtons((int)dalreNorToolBarSituation.OneDialog);
            else
                SetButtons((int)dalreNorToolBarSituation.Normal);
            FormStatus = fenlerenInterfaceStatus.Normal;
        }


        /// <summary>
        /// Opens and activates a dialog only for a node whose tag is exactly ContactItem.
        /// </summary>
        private void OpenTab(fenlerenViewTreeNode tn)
        {
            if (tn == null) return;
            if (tn.Tag == null) return;
            if (tn.Tag.GetType() != typeof(ContactItem)) return;
            ContactItem ci = (ContactItem)tn.Tag;
            if (ci != null)
                OpenMsgTab(ci,true);
        }

        #region dialog tabs open/close
        /// <summary>
        /// A contact without a ContactIFace gets one and a new top-level tree node, hidden under
        /// hide-offline when its status value is 0. The tab is created once, with a new dialog
        /// object and the create events; activation happens only when asked and while the form is
        /// active. A new tab is the last one, so its index is the count minus 1.
        /// </summary>
        public void OpenMsgTab(ContactItem ci, bool activate)
        {
            ContactIFace iface = (ContactIFace)ci["interface"];

            if (iface == null)
            {
                iface = new ContactIFace();
                ci["interface"] = iface;
                iface.node = new fenlerenViewTreeNode();
                iface.node.ImageIndex = ci.ImageIndex + (int)ci.status;
                iface.node.Tag = ci;
                iface.node.Text = ci.DisplayName;
                if (interface_hideoffline)
                {
                    if ((int)ci.status > 0) iface.node.Visible = true;
                    else iface.node.Visible = false;
                }
                else
                {
                    iface.node.Visible = true;
                }
                treeView.Nodes.Add(iface.node);
            }
            if (iface.tb == null)
            {
                iface.tb = CreateLogPage(ref ci);
                dalreNorDialog dialog = new dalreNorDialog();
                dialog.contact = ci;
                iface.dialog = dialog;
                // The tab is assigned before these events, since the dialog handler sizes the log
                // from iface.tb.tabsheet.
                Global.NotifyQueue.onCreateContactDialog(ci);
                Global.NotifyQueue.onAfterCreateContactDialog(ci);
                

                if (activate & fVisible)
                {
                    
                    tabControl.SelectedIndex = tabControl.ItemsCount() - 1;
                }
                
            }
            else
            {
                if (!activate) return;
                if (!fVisible) return;

                for (int i = 0; i < tabControl.ItemsCount(); i++)
                {
                    if (tabControl.GetItem(i) == iface.tb)
                    {
                        tabControl.SelectedIndex = i;
                        break;
                    }
                }
            }
            return;
        }
        #endregion

        /// <summary>
        /// Settings limited to one plugin; it always builds a fresh ConfigView whatever the cache
        /// option.
        /// </summary>
        public override void Short_Settings(dalreNorConfigControlPlugin plugin)
        {
            tabControl.Visible = false;
            FormStatus = fenlerenInterfaceStatus.Settings;
            this.cfview = new ConfigView();
            this.cfview.CreateShortConfig(this, plugin);
            SetButtons((int)dalreNorToolBarSituation.Settings);
            ResizeTabControl();
        }

        /// <summary>
        /// Captures the current options for HideSettings to compare, hides the tabs and shows a
        /// cached view or builds a new one. Errors are logged with their stack trace.
        /// </summary>
        private void ShowSettings()
        {
            try
            {
                _last_columns_count = Global.Config.ReadIntValue("interface_columnscount", 2);
                _last_hideoffline = Global.Config.ReadBoolValue("interface_hideoffline", false);
                _last_show_groups = Global.Config.ReadBoolValue("interface_disablegroups", true); 
                _last_hideemptygroups = (Global.Config.ReadConfigValue("interface_hide_empty_groups","True") == "True") ? true : false;
                _last_filter = (Global.Config.ReadConfigValue("interface_cl_filter", "True") == "True") ? true : false;
                _last_show_tray_icon = (Global.Config.ReadConfigValue("interface_show_tray_icon","False") == "True") ? true : false;
                _enable_config_cache = Global.Config.ReadBoolValue("interface_config_cache", false);
                tabControl.Visible = false;
                FormStatus = fenlerenInterfaceStatus.Settings;
                if (_enable_config_cache)
                {
                    if (cfview == null)
                    {
                        cfview = new ConfigView();
                        cfview.CreateConfig(this);
                    }
                    else
                    {
                        cfview.ShowConfig();
                    }
                }
                else
                {
                    cfview = new ConfigView();
                    cfview.CreateConfig(this);
                }
                SetButtons((int)dalreNorToolBarSituation.Settings);
                ResizeTabControl();
            }
            catch (Exception e) { Global.Config.ALog(e.StackTrace); }
        }

        /// <summary>
        /// Writes the view's values into the config and applies what changed: columns, hide-offline
        /// (full reload), groups, filter box and empty groups. lastfull keeps a second full reload
        /// from running once one has happened. It ends by closing the screen, re-reading the fields
        /// and saving the config.
        /// </summary>
        private void HideSettings()
        {
            cfview.ReadConfig();
            bool lastfull = false;

            bool update = (this._last_columns_count != Global.Config.ReadIntValue("interface_columnscount", 2)) ? true : false;

            if (update)
            {
                treeView.ColumnsCount = Global.Config.ReadIntValue("interface_columnscount", 2);
            }


            interface_hideoffline = Global.Config.ReadBoolValue("interface_hideoffline", false);
            if (_last_hideoffline != interface_hideoffline)
            {
                Global.Contacts.Load(treeView, interface_hideoffline, true);
                CreateMoveToGroupMenu(MoveToGroupMI);
                CreateGroupMI.Enabled = MoveToGroupMI.Enabled;
                menu_hideoffline.Checked = interface_hideoffline;
                lastfull = true;
            }

            if ((_last_show_groups != Global.Config.ReadBoolValue("interface_disablegroups", true)) & !lastfull)
            {
                treeView.Visible = false;
                Global.Contacts.Load(treeView, interface_hideoffline, true);
                treeView.Visible = true;
                CreateMoveToGroupMenu(MoveToGroupMI);
                CreateGroupMI.Enabled = MoveToGroupMI.Enabled;
                lastfull = true;
            }


            bool show_filter = Global.Config.ReadBoolValue("interface_cl_filter", true);
            if (_last_filter != show_filter)
            {
                if (_last_filter)
                    treeView.Controls.Remove(FilterTextBox);
                else
                    treeView.Controls.Add(FilterTextBox);
            }

            bool hideempty_grps = Global.Config.ReadBoolValue("interface_hide_empty_groups", true);
            if ((hideempty_grps != _last_hideemptygroups) & !lastfull)
            {
                treeView.HideEmptyGroup = hideempty_grps;
                lastfull = true;
            }


            if (tabControl.SelectedIndex > 0)
                SetButtons((int)dalreNorToolBarSituation.OneDialog);
            else
                SetButtons((int)dalreNorToolBarSituation.Normal);

            if (!Global.Config.ReadBoolValue("interface_view_pck_stat", false))
                tabControl.GetItem(0).Text = Global.Config.GetLangValue("[tab]Contacts");


            bool show_tray_icon = (Global.Config.ReadConfigValue("interface_show_tray_icon", "False") == "True") ? true : false;
            Convert.ToInt32(Global.Config.ReadConfigValue("interface_taskbar_icon_position", "100"));

            // ReadSettings runs after the screen closes so the interface_* fields pick up the
            // saved values.
            CloseSettings();
            ReadSettings();
            if(update) treeView.ForceRefreshItems();
            Global.Config.Save();

        }

        /// <summary>
        /// Hides a cached view or destroys it, returns to Normal or SplashScreen, and clears
        /// isFirstRun so a later tap on the prompt connects instead of opening settings.
        /// </summary>
        private void CloseSettings()
        {
            if (_enable_config_cache)
                cfview.HideConfig();
            else
                cfview.DestroyConfig();
            tabControl.Visible = show_contactlist;
            if (show_contactlist)
                FormStatus = fenlerenInterfaceStatus.Normal;
            else
                FormStatus = fenlerenInterfaceStatus.SplashScreen;
            SetButtons((int)dalreNorToolBarSituation.Normal);
            Global.Config.isFirstRun = false;
        }

        /// <summary>
        /// A contact rename sets its display name and node text. A group rename sets the bold
        /// caption and re-keys the group. Example: "Work" to "Job" moves every member whose
        /// GroupName is "Work" to "Job" and moves the Groups entry to the key "Job".
        /// </summary>
        private void RenameContact()
        {
            if (FormStatus == fenlerenInterfaceStatus.RenameContact)
            {
                cItem.DisplayName = cTextBox.Text;
                ContactIFace iface = (ContactIFace)cItem["interface"];
                iface.node.Text = cItem.DisplayName;
            }
            if (FormStatus == fenlerenInterfaceStatus.RenameGroup)
            {
                cNode.Text = "<b>" + cTextBox.Text + "</b>";
                // The group's name lives in each member's GroupName and keys Contacts.Groups, so
                // both follow the new name, which then survives the counters and a reload.
                foreach (GroupNode gn in new ArrayList(Global.Contacts.Groups.Values))
                {
                    if (gn.tn != cNode) continue;
                    foreach (ContactItem gci in Global.Contacts.Items.Values)
                        if (gci.options["GroupName"] == gn.Text) gci.options["GroupName"] = cTextBox.Text;
                    Global.Contacts.Groups.Remove(gn.Key);
                    gn.Text = cTextBox.Text;
                    gn.Key = cTextBox.Text;
                    Global.Contacts.Groups[gn.Key] = gn;
                }
                CreateMoveToGroupMenu(MoveToGroupMI);
            }

            CloseAddContactStatus();
            treeView.ForceRefreshItems();
        }

        /// <summary>
        /// Shows each non-custom button, then hides it by mode: Close always stays; in Settings
        /// mode copy and paste stay; the Settings button shows only in Normal; NoIcon buttons only
        /// in OneDialog; OK only in Request and Settings. Example in Settings mode: INTF_COPY skips
        /// the later checks and stays visible, while INTF_CONTACTLIST is a NoIcon button and is
        /// hidden.
        /// </summary>
        private void SetButtons(int mode)
        {
            foreach (fenlerenToolbarButton btn in this.toolBar.Items)
            {
                if (btn.SectionName == "custom") continue;
                btn.Visible = true;

                if (btn.ButtonType == dalreNorToolBarButtonType.Close) continue;
                if ((mode == (int)dalreNorToolBarSituation.Settings) && (btn.FunctionName == "INTF_COPY" || btn.FunctionName == "INTF_PASTE")) continue;
                if ((btn.ButtonType == dalreNorToolBarButtonType.Settings) & (mode != (int)dalreNorToolBarSituation.Normal)) btn.Visible = false;
                if ((btn.ButtonType == dalreNorToolBarButtonType.NoIcon) & (mode != (int)dalreNorToolBarSituation.OneDialog)) btn.Visible = false;
                
                if (btn.ButtonType == dalreNorToolBarButtonType.Protocol & mode == (int)dalreNorToolBarSituation.OneDialog)
                    btn.Visible = !Global.Config.ReadBoolValue("interface_hide_protocols_in_dialog_mode", true);
                
                if ((btn.ButtonType == dalreNorToolBarButtonType.OK) & ((mode != (int)dalreNorToolBarSituation.Request) & (mode != (int)dalreNorToolBarSituation.Settings)))
                    btn.Visible = false;
            }
        }
        #region gsForm event handlers
        /// <summary>
        /// Disposes the old background before loading the skin image again.
        /// </summary>
        private void ResetTreeBackground()
        {
            if (this.treeView == null) return;
            if (this.treeView.Background != null) this.treeView.Background.Dispose();
            this.treeView.Background = dalreNor.Core.Global.Config.SkinData.getImage("contactlist_back");
        }

        /// <summary>
        /// Dialog pages are resized only in Normal state.
        /// </summary>
        private void ResizeControls()
        {
            ResizeTabControl();
            ResizeContactsPage();
            if (FormStatus == fenlerenInterfaceStatus.Normal)
            {
                ResizeLogPages();
            }
        }

        /// <summary>
        /// Full client width; height is the client height minus the toolbar and, while the keyboard
        /// is up, minus its height. Example: client 268, toolbar 26, keyboard 80: 268 - 80 - 26 =
        /// 162. Errors are swallowed.
        /// </summary>
        public void ResizeTabControl(fenlerenTab tb)
        {
            if (tb == null) return;
            try
            {
                int w, h, top;
                w = this.ClientRectangle.Width;
                h = 0;

                top = 0;
                // A system toolbar (Standart) sits in the form's client area on this host.
                if (this.toolBar.ToolbarType == fenlerenToolbarType.Top | this.toolBar.ToolbarType == fenlerenToolbarType.Standart)
                    top = toolBar.Height;

                if (settings_ipanel_status)
                    h = this.ClientRectangle.Height - this.ipHeight - top;
                else
                    h = this.ClientRectangle.Height - top;
                tb.Size = new Size(w, h);
                tb.Invalidate();
            }
            catch { }
        }

        private void ResizeTabControl()
        {
            ResizeTabControl(this.tabControl);
            // While settings are open their own tab control is resized the same way.
            if (FormStatus == gsForm.fenlerenInterfaceStatus.Settings)
            {
                this.ResizeTabControl(this.cfview.tabControl);
                this.cfview.Resize();
            }
        }

        /// <summary>
        /// The tree fills the Contacts page, and the filter box is placed again in its bottom right
        /// half.
        /// </summary>
        private void ResizeContactsPage()
        {
            if (treeView != null)
            {
                Panel cpage = tabControl[0];
                treeView.LockRefresh = true;
                treeView.Top = cpage.ClientRectangle.Top;
                treeView.Left = cpage.ClientRectangle.Left;
                treeView.Width = cpage.ClientRectangle.Width;
                treeView.LockRefresh = false;

                treeView.Height = cpage.ClientRectangle.Height;

                int tbheight = Global.Config.settings_vgamode ? 32 : 16;

                // In VGA mode twice the box's own single-line height, so repeated passes keep it.
                FilterTextBox.Height = FilterTextBox.PreferredHeight * (tbheight / 16);
                FilterTextBox.Top = treeView.Height - 2 - FilterTextBox.Height;
                FilterTextBox.Width = this.treeView.Width / 2 - 2 - this.treeView.ScrollBarWidth;
                FilterTextBox.Left = FilterTextBox.Width + 1;
            }
        }

        /// <summary>
        /// Dialog tabs start at index 1; a failing page is logged and the others are still resized.
        /// </summary>
        private void ResizeLogPages()
        {
            if (tabControl == null) return;
            for (int i = 1; i < tabControl.ItemsCount(); i++)
            {
                try
                {
                    ResizeLogPage(tabControl.GetItem(i));
                }
                catch (Exception ex) { Global.Config.Log(ex.Message + "\r\n StackTrace:\r\n" + ex.StackTrace); }
            }
        }

        /// <summary>
        /// Skips the page with the "[stb]caption" title and tabs not bound to a contact. The log
        /// fills the sheet above the input row, and the input box and send button are moved to the
        /// bottom. Example: sheet 200, height 32, QVGA: log 166 high, box at 166 with height 33.
        /// </summary>
        private void ResizeLogPage(fenlerenTabItem page)
        {
            bool vsb = false;

            try
            {
                if (page.Text == Global.Config.GetLangValue("[stb]caption")) return;
            }
            catch { return; }

            if (page.Tag.GetType() != typeof(ContactItem)) return;
            ContactItem contactItem = (ContactItem)page.Tag;
            ContactIFace iface = (ContactIFace)contactItem["interface"];

            int device_mod = Global.Config.settings_vgamode ? 2 : 1;

            
            Panel sheet = page.tabsheet;

            int i = 0;
            int h = 0;
            int w = 0; 

            try
            {
                if (settings_ipanel_status | Global.Config.ReadBoolValue("interface_always_show_inputbox", true))
                {
                    h = sheet.ClientRectangle.Height - Global.Config.ReadIntValue("interface_textboxheight", 32) * device_mod - 2;
                }
                else
                {
                    h = sheet.ClientRectangle.Height;
                }

                w = sheet.ClientRectangle.Width;
                iface.dialog.messagelog.InitControl(new Rectangle(0, 0, w, h));
                iface.dialog.messagelog.ScrollToMessage(0);
            }
            catch  { }

            for (i = 0; i < sheet.Controls.Count; i++)
            {
                // Textboxes in sheets
                if (sheet.Controls[i] is TextBox)
                {
                    TextBox stb = (TextBox)sheet.Controls[i];

                    vsb = (this.settings_ipanel_status | Global.Config.ReadBoolValue("interface_always_show_inputbox", true));
                    stb.Visible = vsb;
                    // Размещение в низу
                    stb.Top = sheet.ClientRectangle.Height - Global.Config.ReadIntValue("interface_textboxheight", 32) * device_mod - 2;
                    stb.Height = Global.Config.ReadIntValue("interface_textboxheight", 32) * device_mod + 1;
                    if (Global.Config.ReadBoolValue("interface_show_sendbutton", true))
                    {
                        stb.Width = sheet.ClientRectangle.Width - 55 * device_mod;
                    }
                    else
                    {
                        stb.Width = sheet.ClientRectangle.Width -2;
                    }
                    
                    if (stb.Visible) stb.Focus();
                }
                else
                if (sheet.Controls[i] is Button)
                {
                    Button sendbtn = (Button)sheet.Controls[i];
                    sendbtn.Top = iface.stb.Top;
                    sendbtn.Height = iface.stb.Height;
                    bool tvisible = Global.Config.ReadBoolValue("interface_show_sendbutton", true);
                    if (!this.settings_ipanel_status & !Global.Config.ReadBoolValue("interface_always_show_inputbox", true)) tvisible = false;
                    sendbtn.Visible = tvisible;
                    sendbtn.Left = sheet.ClientRectangle.Width - 55 * device_mod + 2;
                }
            }
        }

        /// <summary>
        /// Keyboard shown: records its height and focuses the input box of the selected dialog tab.
        /// Keyboard hidden: height 0. Both then relayout.
        /// </summary>
        private void inputPanel_EnabledChanged(object sender, EventArgs e)
        {
            settings_ipanel_status = iPanel.Enabled;
            if (settings_ipanel_status)
            {
                ipHeight = iPanel.Bounds.Height;
                if (tabControl.SelectedIndex > 0)
                {
                    try
                    {
                        fenlerenTabItem page = tabControl.GetItem(tabControl.SelectedIndex);
                        if (page.Tag.GetType() == typeof (ContactItem))
                        {
                            ContactItem con = (ContactItem)page.Tag;
                            ContactIFace iface = (ContactIFace)con["interface"];
                            iface.stb.Focus();
                        }
                    }
                    catch(Exception ex) { Global.Config.Log(ex.Message+"\r\n"+ex.StackTrace);}
                }
            }
            else
            {
                ipHeight = 0;
            }
            ResizeControls();
        }

        /// <summary>
        /// Disabled when groups are off; otherwise rebuilt from Contacts.Groups, each item tagged
        /// with its group key.
        /// </summary>
        public void CreateMoveToGroupMenu(MenuItem parent)
        {
            if (Global.Config.ReadBoolValue("interface_disablegroups", true))
            {
                parent.Enabled = false;
                return;
            }

            parent.Enabled = true;
            parent.MenuItems.Clear();
            
            GSMenuItem menuitem;

            foreach (GroupNode gn in Global.Contacts.Groups.Values)
            {
                menuitem = new GSMenuItem();
                menuitem.Click += new EventHandler(MoveToGroupMenuClick);
                menuitem.Text = gn.Key;
                menuitem.Tag = gn.Key;
                parent.MenuItems.Add(menuitem);
            }
            return;
        }

        /// <summary>
        /// Moves the selected contact's node into the chosen group: sets its server group ID and
        /// group name, updates the ContactIFace links and raises an "INTERNAL" list update, which
        /// only redraws the tree.
        /// </summary>
        public void MoveToGroupMenuClick(object sender, EventArgs args)
        {
            // get current node - datacontact
            fenlerenViewTreeNode tn = treeView.SelectedNode;
            if (tn == null) return;
            if (tn.Tag.GetType() != typeof(ContactItem)) return;
            ContactItem ci = (ContactItem)tn.Tag;

            string key = (string)(sender as GSMenuItem).Tag;
            GroupNode grp = (GroupNode)Global.Contacts.Groups[key];

            fenlerenViewTreeNode tng = null;

            if (grp != null)
            {
                tng = grp.tn;
                ci.options["ServerGrpID"] = grp.gtag.ToString();
            }
            else
                return;
            
            ContactIFace iface = (ContactIFace)ci["interface"];
            if (iface != null)
            {
                iface.group = tng;
                iface.group_node = grp;
            }
            treeView.Nodes.Remove(tn);
            tng.Add(tn);

            ci.options["GroupName"] = grp.Text;
            treeView.ForceRefreshItems();
            dalreNorProtocolStatusMessage pmsg = new dalreNorProtocolStatusMessage();
            pmsg.status = dalreNorProtocolState.ContactListUpdatedEvent;
            pmsg.protocol = "INTERNAL";
            Global.NotifyQueue.onProtocolNotify(pmsg);
        }


        // icon tray
        private void notifyIcon_Click(object sender, EventArgs e)
        {
            // Brings the window to the foreground.
            Win32Window agentWindow = Win32Window.FromControl(this);
            Win32Window.SetForegroundWindow((IntPtr)agentWindow);
        }

        private void notify_BalloonChanged(object sender, BalloonChangedEventArgs e)
        {
        }

        /// <summary>
        /// Responses are the link targets that CreateNotification put in the balloon: "close",
        /// "OpenInbox" (passed to the MMP plugin), or a contact FullID. '/' is replaced by '\'
        /// first, e.g. "a/b" becomes "a\b". A found contact with an open tab gets its tab selected
        /// and its input focused.
        /// </summary>
        private void notify_ResponseSubmitted(object sender, ResponseSubmittedEventArgs respevent)
        {
            Notification notify = (Notification)sender;
            notify.Visible = false;
            this.shell_notify = null;
            string response = respevent.Response.Replace("/", "\\");
            switch (response)
            {
                case "close":
                    break;
                case "OpenInbox":
                    object mmp = Global.InstalledProtocols["MMP"];
                    if (mmp != null)
                    {
                        ((dalreNorProtocolPlugin)mmp).ProcessCommand(response);
                    }
                    break;
                default:
                    ContactItem ci = Global.Contacts.Find(response);
                    if (ci != null)
                    {
                        ContactIFace iface = (ContactIFace)ci["interface"];
                        if (iface.tb != null)
                        {
                            this.BringToFront();
                            tabControl.Selected = iface.tb;
                            iface.stb.Focus();
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Acts only after CreateInterface and only when the working area size changed. It then
        /// puts the form over the whole working area at (0,0) and relays the tabs, contact page,
        /// dialog pages and background. Paint and Activated also call it.
        /// </summary>
        public void gsForm_Resize(object sender, EventArgs e)
        {
            if (interface_not_ready) return;
            if (iPanel != null) settings_ipanel_status = iPanel.Enabled;

            if (last_height == Screen.PrimaryScreen.WorkingArea.Height & last_width == Screen.PrimaryScreen.WorkingArea.Width) return;
            this.Width = Screen.PrimaryScreen.WorkingArea.Width;
            this.Height = Screen.PrimaryScreen.WorkingArea.Height;

            last_width = Screen.PrimaryScreen.WorkingArea.Width;
            last_height = Screen.PrimaryScreen.WorkingArea.Height;

            Top = 0;
            Left = 0;

            ResizeTabControl();
            this.ResizeContactsPage();
            this.ResizeLogPages();
            ResetTreeBackground();
        }
      
        /// <summary>
        /// Only in Normal state and only for the contact of the selected dialog tab. Tags map to: 0
        /// request info, 1 request authorization with the input text (then clearing the input), 2
        /// and 3 grant or deny authorization with the input text, 4 mark the contact permanent, 5
        /// store the input text as a URL.
        /// </summary>
        private void ContactServicesMenuClick(object sender, EventArgs args)
        {
            if (FormStatus != fenlerenInterfaceStatus.Normal) return;
            GSMenuItem item = (GSMenuItem)sender;
            ushort evnt = Convert.ToUInt16(item.Tag);
            ContactItem ci = CurrentContact;
            if (ci == null) return;
            
            switch (evnt)
            {
                case 0x00:
                    {
                        if (ci.owner != null)
                        {
                            ci.owner.RequestInfo(ci);
                            req_info = ci;
                        }
                        break;
                    }
                case 0x01:
                    {
                        ContactIFace iface = (ContactIFace)ci["interface"];
                        if (ci.owner != null)
                        {
                            ci.owner.RequestAuth(ci, iface.stb.Text);
                            req_info = ci;
                        }
                        iface.stb.Text = "";
                        break;
                    }
                case 0x02:
                    {
                        if (ci.owner != null)
                        {
                            ContactIFace iface = (ContactIFace)ci["interface"];
                            ci.owner.SendAuthReply(ci, iface.stb.Text, true);
                            req_info = ci;
                        }
                        break;
                    }
                case 0x03:
                    {
                        if (ci.owner != null)
                        {
                            ContactIFace iface = (ContactIFace)ci["interface"];
                            ci.owner.SendAuthReply(ci, iface.stb.Text, false);
                            req_info = ci;
                        }
                        break;
                    }
                case 0x04: // make persist
                    {
                        // With AutoAdded cleared the contact counts as permanent when the list is
                        // saved.
                        ci.options["AutoAdded"] = null;
                        break;
                    }
                case 0x05:
                    {
                        ContactIFace iface = (ContactIFace)ci["interface"];
                        SaveToEvteto(iface.stb.Text);
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Needs both evteto credentials. Empty text is ignored, and the URL is stored against the
        /// contact of the selected tab.
        /// </summary>
        private void SaveToEvteto(String text)
        {
            
            // A missing login or password shows a prompt instead of sending anything.
            if(interface_evteto_login == string.Empty | interface_evteto_pass == string.Empty){
                MessageBox.Show(Global.Config.GetLangValue("[msg]evteto_fill"));
                return;
            }

            if (text == string.Empty) return;

            if (tabControl.Selected.Tag.GetType() == typeof(ContactItem))
            {
                ContactItem ci = (ContactItem)tabControl.Selected.Tag;
                // A new connector per call; the result comes back through connector_OnEvteto.
                fenlerenEvtetoConnector connector = new fenlerenEvtetoConnector(interface_evteto_login, interface_evteto_pass);
                connector.OnEvteto += new dalreNorEvent(connector_OnEvteto);
                connector.StoreURL(text, ci);
            }
        }

        void connector_OnEvteto(object eventdata)
        {
            // True shows the success text, false the failure text.
            bool retval = (bool)eventdata;
            string msg = retval ? Global.Config.GetLangValue("[evteto]ok") : Global.Config.GetLangValue("[evteto]fail"); 
            MessageBox.Show(msg);
        }

        /// <summary>
        /// Only from Normal or SplashScreen. Settings open when the tabs are visible or on the
        /// welcome prompt. The hide-offline toggle writes the config and sets every contact node's
        /// visibility directly, then redraws the tree.
        /// </summary>
        private void SettingsMenuClick(object sender, EventArgs args)
        {
            if (FormStatus != fenlerenInterfaceStatus.Normal & FormStatus != fenlerenInterfaceStatus.SplashScreen) return;
            GSMenuItem item = (GSMenuItem)sender;
            ushort evnt = Convert.ToUInt16(item.Tag);
            if (evnt == 0x00 && (tabControl.Visible|!this.show_contactlist)) ShowSettings();
            if (evnt == 0x01)
            {
                bool toggle_hideoffline = !Global.Config.ReadBoolValue("interface_hideoffline", false);
                (sender as MenuItem).Checked = toggle_hideoffline;
                Global.Config["interface_hideoffline"] = toggle_hideoffline.ToString();

                // Each contact's own node, inside groups too: a group node's Tag is one of its members.
                foreach (ContactItem ci in Global.Contacts.Items.Values)
                {
                    ContactIFace iface = (ContactIFace)ci["interface"];
                    if (iface != null)
                    {
                        if (toggle_hideoffline)
                        {
                            iface.node.RVisible = (ci.status != dalreNorProtocolStatus.Offline);
                            iface.Visible = (ci.status != dalreNorProtocolStatus.Offline);
                        }
                        else
                        {
                            iface.node.RVisible = true;
                            iface.Visible = true;
                        }
                    }
                }
                treeView.RefreshItems();
            }
            else if (evnt == 0x02)
            {
                SetAboutMainStatus();
            }
        }

        private void sendMsgTabButton_Click(object sender, EventArgs e)
        {
            // The selected tab is treated as a dialog tab.
            fenlerenTabItem page = tabControl.GetItem(tabControl.SelectedIndex);
            ContactItem con = (ContactItem)page.Tag;
            SendMessage(con);
        }

        /// <summary>
        /// Strips one trailing CRLF, e.g. "hi\r\n" becomes "hi"; text that is empty afterwards is
        /// not sent. The outgoing message is addressed to the contact from a new contact named by
        /// interface_logname, and the input box is cleared before it is queued.
        /// </summary>
        private void SendMessage(ContactItem ci)
        {
            ContactIFace iface = (ContactIFace)ci["interface"];
            if (iface == null || iface.stb == null) return;
            string data = iface.stb.Text;
            int len = data.Length;
            if (len >= 2)
            {
                int bpos = data.IndexOf("\r\n", len - 2);
                if (bpos != -1) data = data.Substring(0, bpos);
            }

            if (data.Length > 0)
            {
                iface.stb.Text = null;
                dalreNorMessage msg = new dalreNorMessage();
                
                msg.tomsg = ci;
                
                msg.frommsg = new ContactItem();
                msg.frommsg.DisplayName = Global.Config.ReadConfigValue("interface_logname", "You");
                msg.msgtext = data;
                string time = "";
                if (Global.Config.ReadBoolValue("interface_showtime", true))
                {
                    time = DateTime.Now.ToShortTimeString();
                }
                msg.msgtime = time;
                msg.direction = dalreNorMessageDirection.Outgoing;
                Global.NotifyQueue.onSendingMessage(msg);
                iface.stb.Focus();
            }
        }

        /// <summary>
        /// Records whether Shift alone was held, for sendTextBox_KeyPress.
        /// </summary>
        private void sendTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Modifiers == Keys.Shift)
            {
                bShift = true;
            }
            else
            {
                bShift = false;
            }
        }

        /// <summary>
        /// Ctrl+digit moves among dialog tabs 1 to Count - 1 with wrap-around: 6 goes to contacts,
        /// 2 and 3 one back or forward, 1 and 4 five back or forward. Example with 8 tabs: Ctrl+1
        /// on tab 3 gives -2, which is above -4, so tab 1; on tab 1 it gives -4, so the last tab,
        /// 7. Ctrl+4 on tab 5 gives 10, below 12, so tab 7; on tab 7 it gives 12, so tab 1.
        /// </summary>
        private void sendTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            TextBox memo = (TextBox)sender;
            if (e.Modifiers == Keys.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.D6:
                        tabControl.SelectedIndex = 0;
                        e.Handled = true;
                        break;
                    case Keys.D2:
                        int sp = tabControl.SelectedIndex - 1;
                        if (sp < 1) 
                            tabControl.SelectedIndex = tabControl.Count - 1;
                        else
                            tabControl.SelectedIndex = sp;
                        e.Handled = true;
                        break;
                    case Keys.D3:
                        int np = tabControl.SelectedIndex + 1;
                        if (np >= tabControl.Count)
                            tabControl.SelectedIndex = 1;
                        else
                            tabControl.SelectedIndex = np;

                        e.Handled = true;
                        break;
                    case Keys.D1:
                        int sdp = tabControl.SelectedIndex - 5;
                        if (sdp < 1)
                        {
                            if (sdp > -4)
                            {
                                tabControl.SelectedIndex = 1;
                            }
                            else
                            {
                                tabControl.SelectedIndex = tabControl.Count - 1;
                            }
                        }
                        else
                        {
                            tabControl.SelectedIndex = sdp;
                        }
                                                
                        e.Handled = true;
                        break;
                    case Keys.D4:
                        int ndp = tabControl.SelectedIndex + 5;
                        if (ndp >= tabControl.Count)
                        {
                            if (ndp < tabControl.Count + 4)
                            {
                                tabControl.SelectedIndex = tabControl.Count - 1;
                            }
                            else
                            {
                                tabControl.SelectedIndex = 1;
                            }
                        }
                        else
                        {
                            tabControl.SelectedIndex = ndp;
                        }
                        
                        e.Handled = true;
                        break;
                    case Keys.A:
                        memo.SelectAll();
                        e.Handled = true;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Enter decides between a new line and sending. With send-by-Enter, Enter sends unless
        /// Shift is held with the shift option on. Otherwise Shift+Enter with the option sends, or
        /// a second Enter in a row sends when double-Enter is on. Example: the first Enter inserts
        /// "\r\n" and sets the flag, the second is handled and sends, and SendMessage strips the
        /// first one's CRLF. A bare line-feed character is always suppressed.
        /// </summary>
        private void sendTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            bool b_last_key_enter = false;

            if (e.KeyChar == 0x0D)
            {
                b_last_key_enter = true;
                TextBox tb = (TextBox)sender;
                bool b_send_by_denter = Global.Config.ReadBoolValue("interface_send_by_denter", true);
                bool b_use_shift_combo = Global.Config.ReadBoolValue("interface_use_shift_combo",false);
                bool b_send_msg = false;
                if (Global.Config.ReadBoolValue("interface_send_by_enter", true))
                {
                    // send by enter
                    if (bShift & b_use_shift_combo)
                    {
                        _last_key_enter = false;
                        return;
                    }
                    else
                    {
                        b_send_msg = true;
                    }
                }
                else
                {
                    if (bShift & b_use_shift_combo)
                    {
                        b_send_msg = true;
                    }
                    else 
                        if (b_send_by_denter & _last_key_enter)
                        {
                            b_send_msg = true;
                        }
                }

                if (b_send_msg)
                {
                    // Assumes the selected tab is a dialog tab.
                    ContactItem ci = (ContactItem)tabControl.GetItem(tabControl.SelectedIndex).Tag;
                    SendMessage(ci);
                    b_last_key_enter = false;
                    e.Handled = true;
                }
            }
            else if (e.KeyChar == '\n')
            {
                e.Handled = true;
                return;
            }

            _last_key_enter = b_last_key_enter;
        }

        private void rclButton_Click(object sender, EventArgs e)
        {
            tabControl.SelectedIndex = 0;
        }

        /// <summary>
        /// A non-empty input asks for confirmation, defaulting to No. A dialog tab raises the close
        /// event, is unlinked from its ContactIFace and has its log control disposed; any tab is
        /// then removed.
        /// </summary>
        private void closeTabButton_Click(object sender, EventArgs e)
        {
            fenlerenTabItem page = tabControl.GetItem(tabControl.SelectedIndex);
            if (page.Tag != null && page.Tag.GetType() == typeof(ContactItem))
            {
                ContactItem ci = (ContactItem)page.Tag;
                if (ci != null)
                {
                    ContactIFace iface = (ContactIFace)ci["interface"];
                    if (iface != null)
                    {
                        if (iface.stb != null && iface.stb.Text.Length > 0)
                        {
                            string capt = Global.Config.GetLangValue("[dlg]confirm");
                            string text = Global.Config.GetLangValue("[dlg]txtnoempty");
                            if (MessageBox.Show(text, capt, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                                return;
                        }
                        Global.NotifyQueue.onCloseContactDialog(page);
                        iface.tb = null;
                        if (iface.dialog.messagelog != null)
                            iface.dialog.messagelog.getControl().Dispose();
                    }
                }
            }
            tabControl.RemoveItem(tabControl.SelectedIndex);
        }

        /// <summary>
        /// Replaces the input box's selection with the clipboard text and shows the keyboard when
        /// the input box is not always visible; errors are swallowed.
        /// </summary>
        private void PasteTextToSendTB()
        {
            fenlerenTabItem page = tabControl.GetItem(tabControl.SelectedIndex);
            if (page.Tag == null) return;
            if (page.Tag.GetType() != typeof(ContactItem)) return;
                ContactItem ci = (ContactItem)page.Tag;
            if (ci != null)
            {
                ContactIFace iface = (ContactIFace)ci["interface"];
                if (iface == null) return;
                if (iface.stb != null)
                {
                    try
                    {
                        iface.stb.SelectedText = fenlerenClipboard.Text;
                        if (!Global.Config.ReadBoolValue("interface_always_show_inputbox", true))
                            this.iPanel.Enabled = true;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Requests details for the selected tab's contact; the tab is assumed to be a dialog tab.
        /// </summary>
        private void infoTabButton_Click(object sender, EventArgs e)
        {
            fenlerenTabItem page = tabControl.GetItem(tabControl.SelectedIndex);
            ContactItem ci =  (ContactItem)page.Tag;
            if (ci.owner != null)
            {
                ci.owner.RequestInfo(ci);
                req_info = ci;
            }
        }

        /// <summary>
        /// Returns only when the state is not Normal and a dialog tab is selected. Enter opens the
        /// selected contact; Ctrl+2 and Ctrl+1 jump to the last tab, Ctrl+3 and Ctrl+4 to the first
        /// dialog tab when one exists.
        /// </summary>
        private void treeView_KeyUp(object sender, KeyEventArgs e)
        {
            if ((FormStatus != fenlerenInterfaceStatus.Normal) & (tabControl.SelectedIndex != 0)) return;
            if (e.KeyCode == Keys.Return)
            {
                if (treeView.SelectedNode != null) OpenTab(treeView.SelectedNode);
            }

            if (e.Modifiers == Keys.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.D2:
                        tabControl.SelectedIndex = tabControl.Count - 1;
                        e.Handled = true;
                        break;
                    case Keys.D3:
                        if (tabControl.Count > 1) tabControl.SelectedIndex = 1;
                        e.Handled = true;
                        break;
                    case Keys.D1:
                        tabControl.SelectedIndex = tabControl.Count - 1;
                        e.Handled = true;
                        break;
                    case Keys.D4:
                        if (tabControl.Count > 1) tabControl.SelectedIndex = 1;
                        e.Handled = true;
                        break;

                    default:
                        break;
                }
            }
        }

        #region context menu
        /// <summary>
        /// Only for a selected non-group node whose tag is exactly ContactItem, and only when the
        /// contact has an owning protocol.
        /// </summary>
        private void RequestInfoMI_Click(object sender, EventArgs e)
        {
            // get current node - datacontact
            fenlerenViewTreeNode tn = treeView.SelectedNode;
            if (tn == null) return;
            if (tn.IsGroup) return;
            if (tn.Tag.GetType() != typeof(ContactItem)) return;
            ContactItem ci = (ContactItem)tn.Tag;
            if (ci == null) return;
            if (ci.owner != null)
            {
                ci.owner.RequestInfo(ci);
                req_info = ci;
            }
        }

        private void SendMessageMI_Click(object sender, EventArgs e)
        {
            try
            {
                fenlerenViewTreeNode tn = treeView.SelectedNode;
                OpenTab(tn);
            }
            catch (Exception ex) { Global.Config.Log("#SendMessageMI_Click exception [" + ex.Message + "]"); }
        }

        /// <summary>
        /// Asks the owning protocol to store the contact on the server, then redraws the tree.
        /// </summary>
        private void SaveToSrvMI_Click(object sender, EventArgs e)
        {
            if (treeView.SelectedNode == null) return;
            fenlerenViewTreeNode tn = treeView.SelectedNode;
            if (tn.Tag.GetType() != typeof(ContactItem)) return;
            ContactItem ci = (ContactItem)tn.Tag;
            ContactIFace iface = (ContactIFace)ci["interface"];
            if (ci.owner == null) return;
            ci.owner.SaveContact(ci);
            this.treeView.ForceRefreshItems();
        }


        /// <summary>
        /// Asks the owning protocol to remove the contact from the server; a failure shows a
        /// message, and the local list entry stays.
        /// </summary>
        private void DelFromServerMI_Click(object sender, EventArgs e)
        {
            fenlerenViewTreeNode tn = treeView.SelectedNode;
            if (tn == null) return;
            if (tn.IsGroup) return;
            if (tn.Tag.GetType() != typeof(ContactItem)) return;
            ContactItem ci = (ContactItem)tn.Tag;
            if (ci.owner == null) return;
            try
            {
                ci.owner.RemoveContact(ci);
            }
            catch { MessageBox.Show("fail"); }
        }

        /// <summary>
        /// Confirms with Yes as default, then removes the contact's tab, tree node and store entry.
        /// </summary>
        void DeleteMI_Click(object sender, EventArgs e)
        {
            fenlerenViewTreeNode tn = treeView.SelectedNode;
            if (tn.Tag.GetType() != typeof(ContactItem)) return;
            if (MessageBox.Show(Global.Config.GetLangValue("[dlg]deletecontact"), Global.Config.GetLangValue("[dlg]confirm"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                ContactItem ci = (ContactItem)tn.Tag;
                DeleteContact(ci);
            }
        }

        void AddContactMI_Click(object sender, EventArgs e)
        {
            if (FormStatus == fenlerenInterfaceStatus.Normal) SetAddContactMainStatus();
        }

        /// <summary>
        /// Opens the shared panel and then switches to group or contact rename; a group name is
        /// shown without its bold tags.
        /// </summary>
        void RenameMI_Click(object sender, EventArgs args)
        {
            fenlerenViewTreeNode tn = treeView.SelectedNode;
            if (tn == null) return;

            SetAddContactMainStatus();

            if (tn.IsGroup)
            {
                FormStatus = fenlerenInterfaceStatus.RenameGroup;
                cTextBox.Text = tn.Text.Replace("<b>", "").Replace("</b>", "");
                cNode = tn;
            }
            else
            {
                cItem = (ContactItem)tn.Tag;
                FormStatus = fenlerenInterfaceStatus.RenameContact;
                cTextBox.Text = cItem.DisplayName;
            }
        }

        private void CreateGroupMI_Click(object sender, EventArgs e)
        {
            SetAddContactMainStatus();
            FormStatus = fenlerenInterfaceStatus.AddGroup;
        }

        /// <summary>
        /// Toggles the check and stores it as "True" or "False" under the contact's InvList;
        /// clMenu_Popup sets the check from that value each time the menu opens.
        /// </summary>
        void ViewInInvisMI_Click(object sender, EventArgs e)
        {
            fenlerenViewTreeNode tn = treeView.SelectedNode;
            if (tn == null) return;
            if (tn.Tag.GetType() != typeof(ContactItem)) return;
            
            ViewInInvisMI.Checked = !ViewInInvisMI.Checked;

            cItem = (ContactItem)tn.Tag;
            
            cItem.nsave["InvList"] = ViewInInvisMI.Checked.ToString();

        }

        private void clMenu_Popup(object sender, EventArgs e)
        {
            fenlerenViewTreeNode tn = treeView.SelectedNode;
            if (tn == null) return;
            if (tn.Tag.GetType() != typeof(ContactItem)) return;
            
            ViewInInvisMI.Checked = ((ContactItem)tn.Tag).nsave["InvList"] == bool.TrueString;
        }
        #endregion

        /// <summary>
        /// Stops the new tab flashing and hides the keyboard on the Contacts tab. In Normal state
        /// it sets the buttons for the tab, clears the contact's unread flags, focuses its input
        /// box and sets its status icon.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {

            tabControl.Selected.FlashEnable = false;
            if (this.settings_ipanel_status)
            {
                if (tabControl.SelectedIndex == 0)
                {
                    this.iPanel.Enabled = false;
                }
            }
            if (FormStatus == fenlerenInterfaceStatus.Normal)
            {
                // hide contact list. show contacts
                if (tabControl.SelectedIndex == 0)
                {
                    treeView.Focus();
                    SetButtons((int)dalreNorToolBarSituation.Normal);
                }
                else
                {
                    SetButtons((int)dalreNorToolBarSituation.OneDialog);
                }

                // get dialog data
                object currenttab = tabControl.Selected.Tag;
                if ((currenttab != null) && (currenttab.GetType() == typeof(ContactItem)))
                {
                    ContactItem data = (ContactItem)currenttab;
                    ContactIFace iface = (ContactIFace)data["interface"];
                    data.nsave["Unread"] = false.ToString();
                    data.nsave["ShowUnread"] = false.ToString();
                    if (iface == null) return;
                    if (iface.stb!= null) iface.stb.Focus();
                    if (dalreNor.Core.Global.Config.settings_useimagesintabcaption)
                    {
                        tabControl.Selected.ImageIndex = (int)data.status + data.ImageIndex;
                    }
                }

            }
        }
        /// <summary>
        /// With images in captions off, the dialog tab being left loses its icon and gets the
        /// colour from status_colors at the contact's status value.
        /// </summary>
        private void tabControl_BeforeSelectedIndexChanged(object sender, EventArgs e)
        {
            if (!Global.Config.settings_useimagesintabcaption)
            {
                if (tabControl.SelectedIndex == 0) return;
                tabControl.Selected.ImageIndex = -1;
                if (tabControl.Selected.Tag != null &&
                    tabControl.Selected.Tag.GetType() == typeof(ContactItem))
                {
                    ContactItem data = (ContactItem)tabControl.Selected.Tag;
                    tabControl.Selected.BackColor = Global.Config.status_colors[(int)data.status];
                }
            }
        }

        /// <summary>
        /// Picks up a keyboard change made while the form was not focused and relays the controls.
        /// </summary>
        private void gsForm_GotFocus(object sender, EventArgs e)
        {
            try
            {
                if (iPanel.Enabled != settings_ipanel_status)
                {
                    settings_ipanel_status = iPanel.Enabled;
                    ResizeControls();
                }
            }
            catch { }
        }

        /// <summary>
        /// Marks the form visible, focuses the tree on the Contacts tab, checks the size and
        /// dismisses any pending balloon.
        /// </summary>
        private void gsForm_Activated(object sender, EventArgs e)
        {
            fVisible = true;
            if (FormStatus == fenlerenInterfaceStatus.Normal & tabControl.SelectedIndex == 0) this.treeView.Focus();
            gsForm_Resize(this, new EventArgs());
            if (shell_notify != null)
            {
                shell_notify.Visible = false;
                shell_notify.Dispose();
                shell_notify = null;
            }
        }

        private void gsForm_Deactivate(object sender, EventArgs e)
        {
            fVisible = false;
        }

        /// <summary>
        /// Every close is cancelled until CloseForm allows it; an allowed close saves the contacts
        /// file.
        /// </summary>
        private void gsForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_cancel_form_close)
            {
                e.Cancel = true;
                return;
            }
            if (Global.Config.settings_contactsdb == string.Empty)
                Global.Contacts.Save(Global.Config.settings_apppath + "contacts.cdb", interface_save_autoadded);
            else
                Global.Contacts.Save(Global.Config.settings_contactsdb, interface_save_autoadded);
        }

        /// <summary>
        /// A button with its own OnClick, e.g. from a plugin, is handled only by it. Others act by
        /// FunctionName and FormStatus. Copy takes the input selection or the log selection in a
        /// dialog, the selection or all text in an edit panel, and the settings text in settings.
        /// OK finishes the current screen's action. Close quits from the welcome screen or the
        /// Contacts tab, closes the selected dialog tab, or cancels the current screen.
        /// </summary>
        private void toolBar_ButtonClick(object sender, fenlerenToolbarButton btn)
        {
            if (btn.OnClick != null)
            {
                btn.OnClick(this, new EventArgs());
                return;
            }
            

           

            if (btn.FunctionName == "INTF_CONTACTLIST")
                if(FormStatus == fenlerenInterfaceStatus.Normal)
                    tabControl.SelectedIndex = 0;
            
            if (btn.FunctionName == "INTF_INFO")
                infoTabButton_Click(sender, new EventArgs());

            if (btn.FunctionName == "INTF_COPY")
            {
                if (FormStatus == fenlerenInterfaceStatus.Normal & tabControl.SelectedIndex > 0)
                {
                    try
                    {
                        if (tabControl.Selected.Tag.GetType() != typeof(ContactItem)) return;
                        
                        ContactItem ci = (ContactItem)tabControl.GetItem(tabControl.SelectedIndex).Tag;
                        ContactIFace iface = (ContactIFace)ci["interface"];
                        if (iface == null) return;

                        if (iface.stb.SelectionLength != 0)
                        {
                            fenlerenClipboard.Text = iface.stb.SelectedText;
                        }
                        else
                        {
                            string text = iface.dialog.messagelog.SelectedText;
                            if (text != null) fenlerenClipboard.Text = text;
                            iface.dialog.messagelog.SelectedText = string.Empty;
                        }
                    }
                    catch { }
                }
                
                if ((FormStatus == fenlerenInterfaceStatus.AddContact) | (FormStatus == fenlerenInterfaceStatus.AddGroup) |
                    (FormStatus == fenlerenInterfaceStatus.RenameContact) | (FormStatus == fenlerenInterfaceStatus.RenameGroup))
                {
                    if (cTextBox.SelectionLength != 0)
                    {
                        fenlerenClipboard.Text = cTextBox.SelectedText;
                    }
                    else
                    {
                        fenlerenClipboard.Text = cTextBox.Text;
                    }
                }

                if (FormStatus == fenlerenInterfaceStatus.Settings)
                {
                    fenlerenClipboard.Text = this.cfview.treeSettings.Text;
                }
            }

            if (btn.FunctionName == "INTF_PASTE")
            {
                switch (FormStatus)
                {
                    case fenlerenInterfaceStatus.Normal:
                        PasteTextToSendTB();
                        break;
                    case fenlerenInterfaceStatus.Settings:
                        this.cfview.treeSettings.Text += fenlerenClipboard.Text;
                        break;
                }
                if ((FormStatus == fenlerenInterfaceStatus.AddContact) | (FormStatus == fenlerenInterfaceStatus.AddGroup) |
                    (FormStatus == fenlerenInterfaceStatus.RenameContact) | (FormStatus == fenlerenInterfaceStatus.RenameGroup))
                {
                    cTextBox.Text += fenlerenClipboard.Text;
                }
                
            }

            if (btn.FunctionName == "INTF_OK")
            {
                if (FormStatus == fenlerenInterfaceStatus.Settings) HideSettings();
                else if (FormStatus == fenlerenInterfaceStatus.AddContact) addcontact_button_Click(null, null);
                else if ((FormStatus == fenlerenInterfaceStatus.RenameContact) | (FormStatus == fenlerenInterfaceStatus.RenameGroup)) RenameContact();
                else if (FormStatus == fenlerenInterfaceStatus.AddGroup) CreateGroup();
                else if (FormStatus == fenlerenInterfaceStatus.About) CloseAboutMainStatus();
                else if (FormStatus == fenlerenInterfaceStatus.SelectByImages)
                {
                    onCloseSelectDialog(true);
                    SetNormalStatus();
                }
            }


            if (btn.FunctionName == "INTF_CLOSEWIN")
            {
                if (FormStatus == fenlerenInterfaceStatus.SplashScreen) CloseForm();
                if (FormStatus == fenlerenInterfaceStatus.Normal)
                {
                    // Если вкладка 0 - собственно контакт-панель - выходим
                    if (tabControl.SelectedIndex == 0) { CloseForm(); return; }
                    // Закрыть текущую вкладку.
                    closeTabButton_Click(sender, new EventArgs());
                }
                if (FormStatus == fenlerenInterfaceStatus.Settings) CloseSettings();
                if (FormStatus == fenlerenInterfaceStatus.AddContact) CloseAddContactStatus();
                if (FormStatus == fenlerenInterfaceStatus.AddGroup) CloseAddContactStatus();
                if (FormStatus == fenlerenInterfaceStatus.RenameContact) CloseAddContactStatus();
                if (FormStatus == fenlerenInterfaceStatus.RenameGroup) CloseAddContactStatus();
                if (FormStatus == fenlerenInterfaceStatus.About) CloseAboutMainStatus();
                if (FormStatus == fenlerenInterfaceStatus.SelectByImages) 
                {
                    onCloseSelectDialog(false);
                    SetNormalStatus();
                }
            }
        }


        /// <summary>
        /// Disposes the balloons, each open dialog's log control and the tree.
        /// </summary>
        private void gsForm_Closed(object sender, EventArgs e)
        {
            foreach (Notification notify in baloons.Values)
            {
                notify.Dispose();
            }

            for (int i = 0; i < tabControl.ItemsCount(); i++)
            {
                fenlerenTabItem owner = tabControl.GetItem(i);
                if (owner.Tag != null && owner.Tag.GetType() == typeof(ContactItem))
                {
                    ContactItem ci = (ContactItem)owner.Tag;
                    ContactIFace iface = (ContactIFace)ci["interface"];
                    if (iface != null)
                    {
                        if (iface.dialog != null)
                        {
                            iface.dialog.messagelog.getControl().Dispose();
                        }
                    }
                }
            }

            treeView.Dispose();
        }

        /// <summary>
        /// Close form and quit the application
        /// </summary>
        private void CloseForm()
        {
            DialogResult dr = MessageBox.Show(Global.Config.GetLangValue("shutdown"), Global.Config.GetLangValue("exit"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (dr == DialogResult.Yes)
            {
                this._dalrenor_stopping = true;

                Global.Plugins.StopPlugins();
                this._cancel_form_close = false;
                Global.ApplicationRun = false;
                Close();
            }
        }
        #endregion

        /// <summary>
        /// The ID is lower-cased, e.g. "ABC@x" becomes "abc@x", and an empty ID does nothing. ICQ
        /// IDs must parse as 64-bit integers. A second contact with the same key makes Contacts.Add
        /// throw, which is shown as a message. A new top-level node is added, the add event raised,
        /// the panel closed and the contacts file saved.
        /// </summary>
        private void addcontact_button_Click(object sender, EventArgs e)
        {
            ContactItem cid = new ContactItem();
            cid.ID = cTextBox.Text.ToLower();
            cid.options["Proto"] = proto.Text;
            cid.owner = (dalreNorProtocolPlugin)Global.InstalledProtocols[proto.Text];   
            
            if (cid.ID != string.Empty)
            {
                if (proto.Text == "ICQ")
                {
                    try
                    {
                        Convert.ToInt64(cid.ID);
                    }
                    catch
                    {
                        MessageBox.Show(Global.Config.GetLangValue("[sys]baduin"));
                        return;
                    }
                }
                try
                {
                    Global.Contacts.Add(cid);
                }
                catch
                {
                    MessageBox.Show("Такой контакт уже есть в списке!");
                    return;
                }
                ContactIFace iface = new ContactIFace();
                cid["interface"] = iface;
                iface.Visible = true;

                cid.DisplayName = cid.ID;

                fenlerenViewTreeNode tn = new fenlerenViewTreeNode();
                treeView.Nodes.Add(tn);

                tn.ImageIndex = (int)cid.status + cid.ImageIndex;
                tn.Tag = cid;
                tn.Text = cid.DisplayName;
                iface.node = tn;
                Global.NotifyQueue.onAddContact(cid);
                CloseAddContactStatus();
                
                if (Global.Config.settings_contactsdb == string.Empty)
                    Global.Contacts.Save(Global.Config.settings_apppath + "contacts.cdb", this.interface_save_autoadded);
                else
                    Global.Contacts.Save(Global.Config.settings_contactsdb, this.interface_save_autoadded);
                
                treeView.RefreshItems();
            }
        }

        /// <summary>
        /// A tap inside text_rect opens settings on first run; otherwise it asks every installed
        /// protocol to connect.
        /// </summary>
        private void gsForm_MouseDown(object sender, MouseEventArgs e)
        {
            int text_bottom = text_rect.Top + text_rect.Height;
            int text_right = text_rect.Left + text_rect.Width;
            if (e.X >= text_rect.Left & e.X <= text_right & e.Y >= text_rect.Top & e.Y <= text_bottom)
            {
                if (Global.Config.isFirstRun)
                {
                    FormStatus = fenlerenInterfaceStatus.Settings;
                    ShowSettings();
                    return;
                }
                foreach (dalreNorProtocolPlugin plug in Global.InstalledProtocols.Values)
                {
                    plug.Connect();
                }
            }
        }

        /// <summary>
        /// Notifications are held off while the protocol's contacts go offline and the list
        /// reloads, then restored to their earlier value; dialog tab icons are then copied from
        /// their tree nodes.
        /// </summary>
        private void SetOfflineStatusInList(string protocol)
        {
            bool l_dn = disable_notify;
            disable_notify = true;
            Global.Contacts.SetStatus(protocol,dalreNorProtocolStatus.Offline);
            protocolNotify_refreshlist(protocol);
            for (int i = 1; i < tabControl.ItemsCount(); i++)
            {
                fenlerenTabItem owner = tabControl.GetItem(i);
                if (owner.Tag != null && owner.Tag.GetType() == typeof(ContactItem))
                {
                    ContactItem ci = (ContactItem)owner.Tag;
                    ContactIFace iface = (ContactIFace)ci["interface"];
                    if (iface != null)
                    {
                        if (iface.node != null)
                            owner.ImageIndex = iface.node.ImageIndex;
                    }
                }
            }
            disable_notify = l_dn;
            
        }

        #region Right menu item trigers
        /// <summary>
        /// A name already in Contacts.Groups is refused. The new group gets tag Int32.MaxValue, is
        /// added to the store and to the tree root collapsed, and the Move-to-group submenu is
        /// rebuilt.
        /// </summary>
        void CreateGroup()
        {
            string gname = cTextBox.Text;
            object existing = Global.Contacts.Groups[gname];
            if (existing != null)
            {
                MessageBox.Show("exist");
                return;
            }
            Global.Config.settings_max_contact_id++;
            ulong gtag = Int32.MaxValue;
            GroupNode g = cl.AddNewGroup(cTextBox.Text, gtag);
            Global.Contacts.Groups.Add(gname, g);
            treeView.Nodes.Add(g.tn);
            g.tn.Collapsed = true;
            
            MoveToGroupMI.MenuItems.Clear();
            CreateMoveToGroupMenu(MoveToGroupMI);
            CloseAddContactStatus();
            treeView.ForceRefreshItems();
        }

        /// <summary>
        /// Removes the contact's tab when one is open, then its tree node and its store entry; a
        /// contact without a ContactIFace or node keeps its store entry.
        /// </summary>
        void DeleteContact(ContactItem ci)
        {
            ContactIFace iface = (ContactIFace) ci["interface"];

            if (iface == null) return;

            if (iface.tb != null) 
                tabControl.RemoveItem(iface.tb);
            fenlerenViewTreeNode tn = iface.node;
            if (tn == null) return;
            treeView.Nodes.Remove(tn);
            treeView.RefreshItems();
            Global.Contacts.Remove(ci);
        }

        #endregion

        #region Notification
        /// <summary>
        /// Reuses one shell balloon, with its icon cloned from the message image. The HTML shows a
        /// bold underlined title, the first 100 characters of the text encoded, a reply or view
        /// link and a close link. The link target is the sender's FullID, or "OpenInbox" for
        /// service messages, and comes back through notify_ResponseSubmitted.
        /// </summary>
        public override void CreateNotification(dalreNorMessage msg, bool param)
        {
            if(this.disable_notify) return;
            
            if(this.shell_notify == null) 
            {
                this.shell_notify = new Notification();
                Icon ico = null;
                this.baloon_icon = dalreNor.Core.Global.Images.getIconByName("INTF_MESSAGE");
                if (this.baloon_icon != null) ico = (Icon)baloon_icon.Clone();
                this.shell_notify.Icon = ico;
                this.shell_notify.ResponseSubmitted += new ResponseSubmittedEventHandler(this.notify_ResponseSubmitted);
                this.shell_notify.BalloonChanged += new BalloonChangedEventHandler(notify_BalloonChanged);
            }

            String response_format = "<b><u>{0}</u></b><br>{1}<hr><a href=\"{2}\">{3}</a>&nbsp&nbsp&nbsp<a href=close>{4}</a>";
            String data = msg.msgtext;
            if (data.Length > 100) data = data.Substring(0, 100);
            data = HtmlEncodeText(data);
            if (!param)
            {
                response_format = String.Format(response_format, HtmlEncodeText(msg.frommsg.DisplayName), data, HtmlEncodeText(msg.frommsg.FullID), Global.Config.GetLangValue("[nt]reply"), Global.Config.GetLangValue("[nt]close"));
            }
            else
            {
                response_format = String.Format(response_format, Global.Config.GetLangValue("[nt]notify"), data, "OpenInbox", Global.Config.GetLangValue("[nt]view"), Global.Config.GetLangValue("[nt]close"));
            }


            this.shell_notify.InitialDuration = 10;
            this.shell_notify.Text = response_format;
            this.shell_notify.Visible = true;
        }

        /// <summary>
        /// '&amp;' is replaced first so the entities added later are not encoded again, e.g.
        /// "a&lt;b" becomes "a&amp;lt;b"; null gives an empty string.
        /// </summary>
        private static string HtmlEncodeText(string text)
        {
            if (text == null) return string.Empty;
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
        }
        #endregion

        #region Others
        /// <summary>
        /// Looks up the language value for "[ST]" plus the status name at the status's index in
        /// Global.StatusString.
        /// </summary>
        private string GetStatusString(dalreNorProtocolStatus status)
        {
            return Global.Config.GetLangValue("[ST]"+Global.StatusString[(int)status]);
        }
        #endregion
        /// <summary>
        /// Only in Normal state with a dialog tab selected whose tag is exactly ContactItem;
        /// otherwise null.
        /// </summary>
        public override ContactItem CurrentContact{
            get
            {
                if(FormStatus == fenlerenInterfaceStatus.Normal){
                    if (tabControl.SelectedIndex > 0)
                    {
                        fenlerenTabItem page = tabControl.GetItem(tabControl.SelectedIndex);
                        if (page.Tag == null) return null;
                        if (page.Tag.GetType() != typeof(ContactItem)) return null;
                        return (ContactItem)page.Tag;
                    }
                    else return null;
                }
                else return null;
            }
        }

        /// <summary>
        /// Adds a plain tab for a plugin's area; its Tag is not a ContactItem, so the dialog
        /// handlers skip it.
        /// </summary>
        public override Control CreateUserArea(string areaname)
        {
            fenlerenTabItem page = tabControl.AddItem(areaname, Color.Silver);
            return page;
        }

        public override void CloseUserArea(Control area)
        {
            base.CloseUserArea(area);
        }

        /// <summary>
        /// SplashScreen comes first, so it is the value FormStatus holds before gsForm_Load sets
        /// it.
        /// </summary>
        public enum fenlerenInterfaceStatus
        {
            SplashScreen,
            Normal,
            AddContact,
            RenameContact,
            AddGroup,
            RenameGroup,
            About,
            Settings,
            SelectByImages
        }
    }
}
