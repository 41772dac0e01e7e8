/*
 * Carries FLAP frames over one IPv4 TCP socket. Open must run first, because it creates the socket
 * and the starting sequence that Send, Receive, SendTimeout and Close use. Send fills in the
 * length and the next sequence under a lock. Receive reads the 6-byte header and then exactly the
 * payload length it announces.
 */
namespace Agent.Plugins.Icq
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// One TCP connection that carries FLAP frames: 2A, channel, sequence word, length word,
    /// payload.
    /// </summary>
    public class icqConnection
    {
        Socket sock;
        /// <summary>
        /// Sequence of the next frame sent; as a ushort it wraps from 0xFFFF to 0.
        /// </summary>
        ushort seq;
        /// <summary>
        /// Held while the sequence is stamped and the bytes are written, so concurrent senders get
        /// consecutive numbers and their frames do not mix.
        /// </summary>
        object send_lock = new object();

        /// <summary>
        /// Connects, giving up after timeout seconds when timeout is above zero.
        /// </summary>
        public void Open(string host, int port, int timeout)
        {
            IPAddress addr;
            // A host name is resolved and its first IPv4 address is used; if it has none,
            // HostNotFound is thrown.
            if (!IPAddress.TryParse(host, out addr))
            {
                addr = null;
                foreach (IPAddress a in Dns.GetHostEntry(host).AddressList)
                {
                    if (a.AddressFamily == AddressFamily.InterNetwork) { addr = a; break; }
                }
                if (addr == null) throw new SocketException((int)SocketError.HostNotFound);
            }
            sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            IAsyncResult ar = sock.BeginConnect(new IPEndPoint(addr, port), null, null);
            // A timeout of 30 waits 30000 ms; zero or below waits without limit. On expiry the
            // socket is closed and TimedOut is thrown.
            if (!ar.AsyncWaitHandle.WaitOne(timeout > 0 ? timeout * 1000 : -1, false))
            {
                sock.Close();
                throw new SocketException((int)SocketError.TimedOut);
            }
            sock.EndConnect(ar);
            // The first sequence is random in 0..0x7FFE.
            seq = (ushort)new Random().Next(0x7FFF);
        }

        /// <summary>
        /// Sends a frame made by icqClient.CreateFLAP, filling in its sequence and length.
        /// </summary>
        public void Send(MemoryStream flap)
        {
            byte[] b = flap.ToArray();
            // The length excludes the 6-byte header and is written big-endian, e.g. a 106-byte
            // buffer gives 100, stored as 0x00, 0x64.
            int len = b.Length - 6;
            b[4] = (byte)(len >> 8);
            b[5] = (byte)len;
            lock (send_lock)
            {
                b[2] = (byte)(seq >> 8);
                b[3] = (byte)seq;
                seq++;
                sock.Send(b);
            }
        }

        /// <summary>
        /// The next frame's payload, or null when the other side has closed.
        /// </summary>
        public byte[] Receive(out byte channel)
        {
            channel = 0;
            byte[] head = new byte[6];
            if (!Fill(head)) return null;
            if (head[0] != 0x2A) throw new IOException("bad FLAP start");
            channel = head[1];
            byte[] data = new byte[(head[4] << 8) | head[5]];
            // A zero-length payload makes Fill return true at once, so an empty array is returned,
            // not null.
            if (!Fill(data)) return null;
            return data;
        }

        /// <summary>
        /// Loops because Receive may return fewer bytes than asked; it returns false if the peer
        /// closes partway, dropping the bytes read so far.
        /// </summary>
        bool Fill(byte[] buf)
        {
            int got = 0;
            while (got < buf.Length)
            {
                int r = sock.Receive(buf, got, buf.Length - got, SocketFlags.None);
                if (r == 0) return false;
                got += r;
            }
            return true;
        }

        public int SendTimeout
        {
            set { sock.SendTimeout = value; }
        }

        public void Close()
        {
            // Shutdown errors are ignored so that the socket is still closed.
            try
            {
                sock.Shutdown(SocketShutdown.Both);
            }
            catch { }
            sock.Close();
        }
    }
}
