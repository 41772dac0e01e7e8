using System;

namespace dalreNor.Core
{
    /// <summary>
    /// The chat dialog of a contact: the contact and the message view created for it by the
    /// registered dialog style.
    /// </summary>
    public class dalreNorDialog
    {
        public ContactItem contact;
        public ImgsChatDialogControl messagelog;

        public dalreNorDialog()
        {
        }
    }
}
