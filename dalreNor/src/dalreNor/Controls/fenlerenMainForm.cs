using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls
{
    /// <summary>
    /// Base of the interface library's main form (Agent.Interface.gsForm), through which the
    /// plugins reach the interface. The interface overrides the members; the base does nothing.
    /// </summary>
    public class fenlerenMainForm : Form
    {
        /// <summary>
        /// Raised with the chosen image when the select-by-images dialog picks one.
        /// </summary>
        public event dalreNorEvent OnSelectImage;
        /// <summary>
        /// Raised with true (accepted) or false when the select-by-images dialog closes.
        /// </summary>
        public event dalreNorEvent OnCloseSelectDialog;

        public virtual ContactItem CurrentContact
        {
            get { return null; }
        }

        public virtual Control CreateUserArea(string areaName)
        {
            return null;
        }

        public virtual void CloseUserArea(Control area)
        {
            if (area != null) area.Dispose();
        }

        public virtual ComboBox GetSelectComboBox()
        {
            return null;
        }

        public virtual TextBox GetSelectTextBox()
        {
            return null;
        }

        public virtual void SetSelectByImagesMainStatus(string[] values, string pretext, string imgtext)
        {
        }

        public virtual void SetNormalStatus()
        {
        }

        public virtual void Short_Settings(dalreNorConfigControlPlugin plugin)
        {
        }

        public virtual void CreateNotification(dalreNorMessage msg, bool param)
        {
        }

        protected void onSelectImage(object image)
        {
            if (OnSelectImage != null) OnSelectImage(image);
        }

        protected void onCloseSelectDialog(bool accepted)
        {
            if (OnCloseSelectDialog != null) OnCloseSelectDialog(accepted);
        }
    }
}
