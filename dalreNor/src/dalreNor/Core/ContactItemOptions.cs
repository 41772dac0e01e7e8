using System;
using System.Collections;
using System.Text;

namespace dalreNor.Core
{
    /// <summary>
    /// String options of a contact. A missing key reads as an empty string, and setting null
    /// removes the key. ToString gives one line "key=value;key=value;" where '\', ';' and '='
    /// and line breaks inside keys and values are escaped with '\'; LoadFromString reads it back.
    /// </summary>
    public class ContactItemOptions
    {
        private Hashtable values = new Hashtable();

        public string this[string key]
        {
            get
            {
                // Hashtable gives null for a missing key, and a null key throws
                // ArgumentNullException.
                string value = (string)values[key];
                if (value == null) return string.Empty;
                return value;
            }
            set
            {
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
            }
        }

        public bool AsBool(string key)
        {
            // Compares case-insensitively with "true", so a missing key or any other text gives
            // false.
            return this[key].ToLower() == bool.TrueString.ToLower();
        }

        public int AsInt(string key)
        {
            try
            {
                // An empty, non-numeric or out-of-int-range value gives 0.
                return Convert.ToInt32(this[key]);
            }
            catch
            {
                return 0;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Hashtable order is not defined, so the pairs come out in no fixed order.
            foreach (DictionaryEntry e in values)
            {
                sb.Append(Escape((string)e.Key));
                sb.Append('=');
                sb.Append(Escape((string)e.Value));
                sb.Append(';');
            }
            return sb.ToString();
        }

        public void LoadFromString(string line)
        {
            values.Clear();
            StringBuilder key = new StringBuilder();
            StringBuilder value = new StringBuilder();
            StringBuilder current = key;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // A backslash as the last character has nothing to escape and is kept as it is.
                if (c == '\\' && i + 1 < line.Length)
                {
                    i++;
                    c = line[i];
                    if (c == 'r') c = '\r';
                    else if (c == 'n') c = '\n';
                    current.Append(c);
                }
                else if (c == '=' && current == key)
                {
                    current = value;
                }
                else if (c == ';')
                {
                    // Pairs with an empty key are dropped; a repeated key keeps its last value.
                    if (key.Length > 0) values[key.ToString()] = value.ToString();
                    key.Length = 0;
                    value.Length = 0;
                    current = key;
                }
                else
                {
                    current.Append(c);
                }
            }
            // The last pair is kept even without a closing ';'.
            if (key.Length > 0) values[key.ToString()] = value.ToString();
        }

        private static string Escape(string s)
        {
            // Backslashes must be escaped first, or those added for ';' would be doubled: "a;b"
            // becomes "a\;b".
            return s.Replace("\\", "\\\\").Replace(";", "\\;").Replace("=", "\\=").Replace("\r", "\\r").Replace("\n", "\\n");
        }
    }
}
