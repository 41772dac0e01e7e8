using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agent.Interface;
using dalreNor.Controls;
using dalreNor.Core;

namespace Agent.Tests
{
    /// <summary>
    /// The program's main window as Global.InitCore starts it (fresh core state, splash, the
    /// interface library's gsForm shown, which runs gsForm_Load: plugins from build/Plugins, the
    /// built-ins, the contact list), on one UI thread for the whole test run. Steps run on that
    /// thread through Run/Call; message boxes the handlers show are answered by Answer.
    /// Only one window exists at a time (the built-ins register under fixed keys).
    /// </summary>
    public class MainWindow : IDisposable
    {
        private static Control pump;
        private static DialogResult answer = DialogResult.None;
        private static int answers = 0;
        private static string answered = null;
        private static bool answeredOnUi = false;
        private static bool open = false;

        public gsForm Form;

        /// <summary>
        /// contactsdb: the contact store the window loads (Global.Config.settings_contactsdb).
        /// </summary>
        public MainWindow(string contactsdb)
        {
            AppFolder.Init();
            StartUiThread();
            Global.Config.settings_contactsdb = contactsdb;
            Global.NotifyQueue = new dalreNorNotifyQueue();
            Global.Plugins = new dalreNorPluginLoader();
            Global.InstalledProtocols = new Hashtable();
            Global.ConnectMenu = new Hashtable();
            Global.RegisteredDialogs = new dalreNorRegisteredDialogCollection();
            Global.Contacts = new ContactList2();
            Global.MainToolBar = null;
            Global.ApplicationRun = true;
            Run(delegate
            {
                typeof(Global).GetField("splash", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new fenlerenSplash());
                Form = (gsForm)Assembly.LoadFrom(Global.Config.settings_apppath + "Agent.Interface.PPC.dll").CreateInstance("Agent.Interface.gsForm");
                Global.MainForm = Form;
                Form.Show();
            });
            open = true;
        }

        private static void StartUiThread()
        {
            if (pump != null) return;
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread ui = new Thread(delegate()
            {
                pump = new Control();
                IntPtr h = pump.Handle;
                System.Windows.Forms.Timer boxes = new System.Windows.Forms.Timer();
                boxes.Interval = 100;
                boxes.Tick += new EventHandler(AnswerOpenBoxes);
                boxes.Enabled = true;
                ready.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            ready.WaitOne();
        }

        /// <summary>
        /// Runs a step on the UI thread; an exception in it is rethrown here.
        /// </summary>
        public void Run(MethodInvoker step)
        {
            OnUiThread(step);
        }

        /// <summary>
        /// Runs a step on the UI thread, with or without a main window: code that pumps messages
        /// while it waits (Global.ApplicationWait) runs there, as in the program. Pumping them on
        /// another thread can spin there for ever.
        /// </summary>
        public static void OnUiThread(MethodInvoker step)
        {
            StartUiThread();
            Exception error = null;
            pump.Invoke(new MethodInvoker(delegate
            {
                try { step(); }
                catch (Exception e) { error = e; }
            }));
            if (error != null) throw new Exception(error.Message, error);
        }

        /// <summary>
        /// Calls one of gsForm's own (private) handlers on the UI thread.
        /// </summary>
        public object Call(string method, params object[] args)
        {
            object res = null;
            Run(delegate { res = Method(method).Invoke(Form, args); });
            return res;
        }

        public object Field(string name)
        {
            return typeof(gsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Form);
        }

        public void SetField(string name, object value)
        {
            typeof(gsForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(Form, value);
        }

        public string Status
        {
            get { return Field("FormStatus").ToString(); }
        }

        private static MethodInfo Method(string name)
        {
            return typeof(gsForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>
        /// The next count message boxes are answered with this result; Answered gives the text of
        /// the last one.
        /// </summary>
        public void Answer(DialogResult result, int count = 1)
        {
            answered = null;
            answer = result;
            answers = count;
        }

        public string Answered
        {
            get { return answered; }
        }

        /// <summary>Whether the last box answered was shown on the window's own (UI) thread.</summary>
        public bool AnsweredOnUiThread
        {
            get { return answeredOnUi; }
        }

        /// <summary>
        /// Clicks the toolbar button of that function, as the toolbar's ButtonClick does.
        /// </summary>
        public void Button(string function)
        {
            Run(delegate
            {
                foreach (fenlerenToolbarButton b in Form.toolBar.Items)
                    if (b.FunctionName == function)
                    {
                        Method("toolBar_ButtonClick").Invoke(Form, new object[] { Form.toolBar, b });
                        return;
                    }
                throw new Exception("no button " + function);
            });
        }

        /// <summary>
        /// Pumps the UI thread's pending messages (Invoke posted by other threads).
        /// </summary>
        public void Pump()
        {
            Run(delegate { Application.DoEvents(); });
        }

        private static void AnswerOpenBoxes(object sender, EventArgs e)
        {
            // A box nobody expects is dismissed (OK/No), so a test fails instead of hanging; tests
            // without a main window answer their own boxes.
            if (!open) return;
            foreach (Form f in Application.OpenForms)
            {
                if (f.GetType().Name != "MessageBoxForm") continue;
                answered = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                answeredOnUi = !f.InvokeRequired;
                foreach (Control c in f.Controls)
                {
                    // Mono's message box buttons carry their result as their text.
                    Button b = c as Button;
                    if (b != null && (b.Text == answer.ToString() || answer == DialogResult.None && (b.Text == "OK" || b.Text == "No")))
                    {
                        if (--answers <= 0) answer = DialogResult.None;
                        b.PerformClick();
                        return;
                    }
                }
            }
        }

        public void Dispose()
        {
            open = false;
            Run(delegate
            {
                if (!Form.IsDisposed)
                {
                    Global.Plugins.StopPlugins();
                    typeof(gsForm).GetField("_cancel_form_close", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, false);
                    Form.Close();
                }
                Form.Dispose();
            });
        }
    }
}
