using System.Collections;
using System.Drawing;
using System.Windows.Forms;

namespace dalreNor.Core
{
    /// <summary>
    /// Named icons, e.g. "ST_ICQ_ONLINE" or "INTF_MESSAGE". The index of a name is its index in
    /// ImageList; an unknown name gives -1. A name added again replaces its icon.
    /// </summary>
    public class ImageStore
    {
        private Hashtable names = new Hashtable();
        private ArrayList icons = new ArrayList();
        private ImageList list = new ImageList();

        public ImageList ImageList
        {
            get { return list; }
        }

        public int this[string name]
        {
            get
            {
                object index = names[name];
                if (index == null) return -1;
                return (int)index;
            }
        }

        public void AddIcon(Icon icon, string name)
        {
            object index = names[name];
            if (index != null)
            {
                icons[(int)index] = icon;
                list.Images[(int)index] = icon.ToBitmap();
                return;
            }
            names.Add(name, icons.Count);
            icons.Add(icon);
            list.Images.Add(icon);
        }

        public Icon getIconByName(string name)
        {
            int index = this[name];
            if (index == -1) return null;
            return (Icon)icons[index];
        }
    }
}
