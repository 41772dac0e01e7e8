// Stand-in servers: starts the ICQ, MMP and HTTP stand-ins on 127.0.0.1 with the accounts of one
// file and runs until Enter is pressed (or the process is ended).
//   mono build/stubs/StandInServers.exe <accounts file> [icqAuthPort icqMainPort mmpAddrPort mmpMainPort httpPort]
using System;
using System.Threading;

namespace StandInServers
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: StandInServers.exe <accounts file> [icqAuthPort icqMainPort mmpAddrPort mmpMainPort httpPort]");
                return;
            }
            int[] ports = new int[] { 5190, 5191, 2042, 2041, 8080 };
            for (int i = 0; i < ports.Length && i + 1 < args.Length; i++)
                ports[i] = int.Parse(args[i + 1]);

            Accounts accounts = new Accounts(args[0]);
            IcqServer icq = new IcqServer(accounts, ports[0], ports[1]);
            MmpServer mmp = new MmpServer(accounts, ports[2], ports[3]);
            HttpServer http = new HttpServer(accounts, ports[4]);
            mmp.Mail = http;
            http.Mmp = mmp;
            icq.Start();
            mmp.Start();
            http.Start();
            Console.WriteLine("ICQ 127.0.0.1:" + ports[0] + "/" + ports[1] + ", MMP 127.0.0.1:" + ports[2] + "/" + ports[3] +
                ", HTTP proxy 127.0.0.1:" + ports[4] + " (Enter stops)");

            // Without a console (started in the background) ReadLine returns at once: then wait forever.
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            http.Stop();
            mmp.Stop();
            icq.Stop();
        }
    }
}
