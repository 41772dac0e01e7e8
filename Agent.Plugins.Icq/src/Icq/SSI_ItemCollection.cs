namespace Agent.Plugins.Icq
{
    using System.Collections;

    /// <summary>
    /// The server contact list as the client last saw it.
    /// </summary>
    public class SSI_ItemCollection
    {
        public ArrayList Items = new ArrayList();

        public SSI_Item Find(string name, icqSSIType type)
        {
            lock (Items)
            {
                foreach (SSI_Item si in Items)
                {
                    if (si.Type == type && si.Name == name) return si;
                }
            }
            return null;
        }

        public SSI_Item FindType(icqSSIType type)
        {
            lock (Items)
            {
                foreach (SSI_Item si in Items)
                {
                    if (si.Type == type) return si;
                }
            }
            return null;
        }

        public SSI_Item FindGroup(ushort gid)
        {
            lock (Items)
            {
                foreach (SSI_Item si in Items)
                {
                    if (si.Type == icqSSIType.Group && si.GroupID == gid) return si;
                }
            }
            return null;
        }

        /// <summary>
        /// An item id no item uses yet (groups use their group id).
        /// </summary>
        public ushort NewID(bool group)
        {
            ushort id = 1;
            lock (Items)
            {
                bool used = true;
                while (used)
                {
                    used = false;
                    foreach (SSI_Item si in Items)
                    {
                        if ((group ? si.GroupID : si.ItemID) == id) { used = true; id++; break; }
                    }
                }
            }
            return id;
        }

        public void Add(SSI_Item item)
        {
            lock (Items) Items.Add(item);
        }

        public void Remove(SSI_Item item)
        {
            lock (Items) Items.Remove(item);
        }

        public void Clear()
        {
            lock (Items) Items.Clear();
        }
    }
}
