// Stand-in for OpenNETCF.Net.DestinationInfo: one network the connection manager can dial.
using System;

namespace OpenNETCF.Net
{
    public class DestinationInfo
    {
        public Guid guid = Guid.Empty;
        public string description = string.Empty;

        public DestinationInfo()
        {
        }

        public DestinationInfo(Guid guid, string description)
        {
            this.guid = guid;
            this.description = description;
        }
    }
}
