// Stand-in ICQ server: one client connection (login or main), with its FLAP framing and, on the
// main port, the state of the signed-on account.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace StandInServers
{
    public class IcqServerSession
    {
        private readonly Socket sock;
        private readonly object sendLock = new object();
        private int seq = new Random().Next(0x7FFF);

        public string Uin;
        public bool Ready;
        public byte[] Status = new byte[4];
        public byte[] Caps = new byte[0];
        public byte[] Mood;
        public HashSet<string> ClientBuddies = new HashSet<string>();
        public string Key;
        public string Captcha;

        public IcqServerSession(Socket sock) { this.sock = sock; }

        public bool Invisible { get { return (Status[2] & 0x01) != 0; } }

        /// <summary>The next frame's payload, or null when the client has gone.</summary>
        public byte[] ReadFlap(out int channel)
        {
            channel = 0;
            byte[] head = new byte[6];
            if (!Fill(head) || head[0] != 0x2A) return null;
            channel = head[1];
            byte[] data = new byte[(head[4] << 8) | head[5]];
            return Fill(data) ? data : null;
        }

        private bool Fill(byte[] buf)
        {
            int got = 0;
            try
            {
                while (got < buf.Length)
                {
                    int r = sock.Receive(buf, got, buf.Length - got, SocketFlags.None);
                    if (r == 0) return false;
                    got += r;
                }
            }
            catch (Exception) { return false; }
            return true;
        }

        public void SendFlap(int channel, byte[] data)
        {
            lock (sendLock)
            {
                byte[] f = new IcqBuffer().Byte(0x2A).Byte(channel).Word(seq++).Word(data.Length).Bytes(data).ToArray();
                try { sock.Send(f); } catch (Exception) { }
            }
        }

        public void SendSnac(int family, int subtype, int flags, uint reqid, byte[] data)
        {
            SendFlap(2, new IcqBuffer().Word(family).Word(subtype).Word(flags).DWord(reqid).Bytes(data).ToArray());
        }

        public void Close()
        {
            try { sock.Shutdown(SocketShutdown.Both); } catch (Exception) { }
            sock.Close();
        }
    }
}
