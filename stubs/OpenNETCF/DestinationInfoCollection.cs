// Stand-in for OpenNETCF.Net.DestinationInfoCollection: the networks the connection manager knows.
using System;
using System.Collections;

namespace OpenNETCF.Net
{
    public class DestinationInfoCollection : IEnumerable
    {
        private ArrayList items = new ArrayList();

        public void Add(DestinationInfo info)
        {
            items.Add(info);
        }

        public int Count
        {
            get { return items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }
}
