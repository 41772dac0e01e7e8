// Stand-in for OpenNETCF.Windows.Forms.SystemInformationEx (handheld library, not available
// here): the host's menu height.
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
    public class SystemInformationEx
    {
        public static int MenuHeight
        {
            get { return SystemInformation.MenuHeight; }
        }
    }
}
