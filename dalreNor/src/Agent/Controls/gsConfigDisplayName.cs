using System;

namespace Agent.Controls
{
    /// <summary>
    /// The language key of a ConfigParser field's caption, e.g. "[s]logpath".
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class gsConfigDisplayName : Attribute
    {
        public string CaptionKey;

        public gsConfigDisplayName(string captionKey)
        {
            CaptionKey = captionKey;
        }
    }
}
