using System;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
    /// <summary>
    /// Menu item that carries a numeric code (x-status, privacy mode) or the protocol status it
    /// selects.
    /// </summary>
    public class GSMenuItem : MenuItem
    {
        public int Code = 0;
        public dalreNorProtocolStatus SCode = dalreNorProtocolStatus.Offline;

        public GSMenuItem()
        {
        }
    }
}
