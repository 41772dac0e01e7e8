// Stand-in for OpenNETCF.Net.ConnectionManager (the handheld's GPRS/Wi-Fi dialer). On this host
// the destinations are the machine's network interfaces; "connecting" one succeeds when that
// interface is up (any interface for the parameterless Connect), and raises OnConnect, or else
// OnConnectionFailed. Status follows the chosen interface.
using System;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace OpenNETCF.Net
{
    public class ConnectionManager
    {
        public event EventHandler OnConnect;
        public event EventHandler OnDisconnect;
        public event EventHandler OnConnectionFailed;

        private Guid connected_dest = Guid.Empty;
        private bool connected = false;

        public ConnectionManager()
        {
        }

        public DestinationInfoCollection EnumDestinations()
        {
            DestinationInfoCollection res = new DestinationInfoCollection();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                res.Add(new DestinationInfo(InterfaceGuid(ni), ni.Name));
            return res;
        }

        public ConnectionStatus Status
        {
            get
            {
                if (!connected) return ConnectionStatus.Disconnected;
                if (DestinationUp()) return ConnectionStatus.Connected;
                connected = false;
                if (OnDisconnect != null) OnDisconnect(this, EventArgs.Empty);
                return ConnectionStatus.Disconnected;
            }
        }

        public void Connect()
        {
            Connect(Guid.Empty, false, ConnectionMode.Synchronous);
        }

        /// <summary>
        /// Here exclusive and mode are ignored and the attempt is made at once, unlike OpenNETCF,
        /// which passes them on to the Windows CE connection manager.
        /// </summary>
        public void Connect(Guid destGuid, bool exclusive, ConnectionMode mode)
        {
            connected_dest = destGuid;
            connected = DestinationUp();
            if (connected)
            {
                if (OnConnect != null) OnConnect(this, EventArgs.Empty);
            }
            else
            {
                if (OnConnectionFailed != null) OnConnectionFailed(this, EventArgs.Empty);
            }
        }

        private bool DestinationUp()
        {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (connected_dest != Guid.Empty && InterfaceGuid(ni) != connected_dest) continue;
                if (ni.OperationalStatus == OperationalStatus.Up) return true;
            }
            return false;
        }

        private static Guid InterfaceGuid(NetworkInterface ni)
        {
            Guid g;
            try
            {
                g = new Guid(ni.Id);
            }
            catch
            {
                byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(ni.Id));
                g = new Guid(hash);
            }
            return g;
        }
    }
}
