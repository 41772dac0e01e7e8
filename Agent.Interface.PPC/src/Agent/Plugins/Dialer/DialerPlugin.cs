/*
 * Keeps a network link up through the OpenNETCF ConnectionManager. A dial starts on a protocol
 * network error, which also records the protocol name, or on the "CONNECT" command. It uses the
 * destination whose description matches the configured name, or lets the manager choose when no
 * name is set. Manager events maintain connected, and on connect the recorded protocol plugin is
 * asked to connect again. A one-second timer redials while connected is still true but the manager
 * reports the link down.
 */
using System;
using dalreNor.Core;

using OpenNETCF.Net;

using System.Windows.Forms;
using dalreNor.Controls;

namespace Agent.Plugins.Dialer
{
    public class DialerPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        /// <summary>
        /// Changed only by the manager's connect, disconnect and failure events.
        /// </summary>
        bool connected = false;

        /// <summary>
        /// prot stays empty until the first network error, so a connect before that looks up the
        /// protocol under an empty name.
        /// </summary>
        string _connection = string.Empty, prot = "";

        Timer tmr;

        /// <summary>
        /// One manager per plugin; its three events are hooked in the constructor.
        /// </summary>
        ConnectionManager man = new ConnectionManager();

        DestinationInfo selected_dest;
        bool _firstrun = true;

        public DialerPlugin()
        {

            if (_firstrun)
            {
                man.OnConnectionFailed += new EventHandler(man_OnConnectionFailed);
                man.OnDisconnect += new EventHandler(man_OnDisconnect);
                man.OnConnect += new EventHandler(man_OnConnect);

                tmr = new Timer();
                tmr.Interval = 1000;
                tmr.Tick += tmr_Tick;
                // The timer is enabled here at construction, before Start runs.
                tmr.Enabled = true;
                _firstrun = false;
            }
        }

        /// <summary>
        /// Once per second: if the link was up and the manager now reports it down, redial the
        /// remembered destination, or any link when none was chosen. connected stays true until
        /// OnDisconnect or OnConnectionFailed clears it.
        /// </summary>
        void tmr_Tick(object sender, EventArgs e)
        {
            if (connected && man.Status == ConnectionStatus.Disconnected)
            {
                if (selected_dest == null)
                    man.Connect();
                else
                    man.Connect(selected_dest.guid, false, ConnectionMode.Asynchronous);
            }
        }

        #region dalreNorPlugin Members

        public void Start()
        {
            Global.NotifyQueue.OnNetworkError += new dalreNorEvent(NotifyQueue_OnNetworkError);
            tmr.Enabled = true;
            ReadConfig();
        }

        public object ProcessCommand(object command)
        {
            // Non-string commands give null. "CONNECT" returns "OK" as soon as dialing is
            // requested, whatever the outcome, and any other string gets a fixed text reply.
            if (command.GetType() != typeof(string)) return null;
            string cmd = (string)command;
            if (cmd == "CONNECT")
            {
                Network_Connect();
                return "OK";
            }
            else
            return "доктор, что это?";
        }

        public string Name()
        {
            return "Dialer";
        }

        public void Stop()
        {
            Global.NotifyQueue.OnNetworkError -= new dalreNorEvent(NotifyQueue_OnNetworkError);
            // A stopped plugin redials nothing; Start runs the watchdog again.
            tmr.Enabled = false;
        }



        void NotifyQueue_OnNetworkError(object eventdata)
        {
            dalreNorNetworkErrorMessage emsg = (dalreNorNetworkErrorMessage)eventdata;
            // Only the Error status triggers a dial; the protocol name is kept for man_OnConnect.
            if (emsg.status == dalreNorNetworkStatus.Error)
            {
                prot = emsg.protocol;
                Network_Connect();
            }
        }

        void Network_Connect()
        {
            // While connected is true no new dial is made.
            if (!connected)
            {
                if (_connection == string.Empty)
                {
                    // With no configured name the manager picks the link, and selected_dest keeps
                    // whatever it held before.
                    man.Connect();
                    return;
                }
                else
                {
                    DestinationInfoCollection dests = man.EnumDestinations();
                    foreach (DestinationInfo dest in dests)
                    {
                        // The description must match exactly; if no destination matches, nothing
                        // is dialed and selected_dest is unchanged.
                        if (dest.description == _connection)
                        {
                            selected_dest = dest;
                            man.Connect(dest.guid, false, ConnectionMode.Asynchronous);
                        }
                    }
                }
            }
        }

        void man_OnDisconnect(object sender, EventArgs e)
        {
            connected = false;
        }

        void man_OnConnect(object sender, EventArgs e)
        {
            connected = true;
            // The plugin registered under the recorded protocol name is asked to connect when one
            // is found.
            dalreNorProtocolPlugin plg = (dalreNorProtocolPlugin)Global.InstalledProtocols[prot];
            if (plg != null)
                plg.Connect();
        }

        void man_OnConnectionFailed(object sender, EventArgs e)
        {
            connected = false;
        }


        #endregion

        #region dalreNorConfigControlPlugin Members

        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            // Builds a "|"-separated list of descriptions for the Select control, e.g.
            // "GPRS|WiFi". It is empty when there are no destinations. The current value goes
            // first, since the combo box takes its choices from the field after it.
            DestinationInfoCollection dests = man.EnumDestinations();
            string sitems = string.Empty;
            foreach (DestinationInfo dest in dests)
            {
                if (sitems != string.Empty) sitems += "|";
                sitems += dest.description;
            }
            fenlerenViewTreeSettings_Section _sect = new fenlerenViewTreeSettings_Section();
            _sect.name = Global.Config.GetLangValue("[plug.dialer]sectname");

            // With no configured connection and no destinations the value is just "|"; with "GPRS"
            // configured and destinations GPRS and WiFi it is "GPRS|GPRS|WiFi".
            string[] sv = new string[] { Global.Config.ConstructCItem(_sect.name,"dialer_connection", "[plug.dialer]connection", 30, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Combobox, _connection + "|" + sitems) };
            _sect.value = sv;

            return _sect;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }

        public void ReadConfig()
        {
            // The setting keeps its current value when the key is absent, and a new name is used
            // from the next dial on.
            _connection = Global.Config.ReadConfigValue("dialer_connection", _connection);
        }

        public void CloseConfig()
        {
        }

        #endregion
    }
}
