// Stand-in servers: the account store of the ICQ and MMP stand-ins, read from a plain text file
// with one account a line: "<icq|mmp> <id> <password>".
using System;
using System.Collections.Generic;
using System.IO;

namespace StandInServers
{
    public class Accounts
    {
        private readonly string path;
        private readonly Dictionary<string, string> passwords = new Dictionary<string, string>();

        public Accounts(string path)
        {
            this.path = path;
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length >= 3) passwords[Key(f[0], f[1])] = f[2];
            }
        }

        private static string Key(string proto, string id) { return proto.ToLower() + " " + id.ToLower(); }

        /// <summary>The account's password, or null when there is no such account.</summary>
        public string GetPassword(string proto, string id)
        {
            lock (passwords)
            {
                string p;
                return passwords.TryGetValue(Key(proto, id), out p) ? p : null;
            }
        }

        /// <summary>Adds the account or changes its password, and writes the file back.</summary>
        public void SetPassword(string proto, string id, string password)
        {
            lock (passwords)
            {
                passwords[Key(proto, id)] = password;
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in passwords) lines.Add(kv.Key + " " + kv.Value);
                File.WriteAllLines(path, lines.ToArray());
            }
        }

        /// <summary>The ids of all accounts of one protocol.</summary>
        public List<string> Ids(string proto)
        {
            List<string> ids = new List<string>();
            lock (passwords)
                foreach (string k in passwords.Keys)
                    if (k.StartsWith(proto.ToLower() + " ")) ids.Add(k.Substring(proto.Length + 1));
            return ids;
        }
    }
}
