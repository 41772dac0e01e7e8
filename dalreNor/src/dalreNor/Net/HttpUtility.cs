using System.Text;

namespace dalreNor.Net
{
    /// <summary>
    /// URL encoding of query values (UTF-8; letters, digits and -_.!*'() stay, a space becomes '+').
    /// </summary>
    public class HttpUtility
    {
        public static string UrlEncode(string value)
        {
            if (value == null) return null;
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                // Each UTF-8 byte is tested alone; bytes from 0x80 up match nothing, so "é"
                // becomes "%c3%a9".
                char c = (char)b;
                if ((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "-_.!*'()".IndexOf(c) != -1)
                    sb.Append(c);
                else if (c == ' ')
                    sb.Append('+');
                else
                    sb.Append('%').Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
