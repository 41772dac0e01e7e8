using System.Collections;

namespace dalreNor.Core
{
    /// <summary>
    /// Dialog creators by view style, e.g. "default". An unknown style gets the "default" one.
    /// </summary>
    public class dalreNorRegisteredDialogCollection
    {
        private Hashtable dialogs = new Hashtable();

        public Hashtable Values
        {
            get { return dialogs; }
        }

        public void Add(string viewStyle, dalreNorDialogInfo info)
        {
            dialogs[viewStyle] = info;
        }

        public ImgsChatDialogControl CreateDialog(string viewStyle, ContactItem owner)
        {
            dalreNorDialogInfo info = (dalreNorDialogInfo)dialogs[viewStyle];
            if (info == null) info = (dalreNorDialogInfo)dialogs["default"];
            return info.DialogCreator(owner);
        }
    }
}
