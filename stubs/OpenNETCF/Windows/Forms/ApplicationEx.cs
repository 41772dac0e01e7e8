// Stand-in for OpenNETCF.Windows.Forms.ApplicationEx (handheld library, not available here):
// runs the desktop message loop of System.Windows.Forms.
using System.Windows.Forms;

namespace OpenNETCF.Windows.Forms
{
    public class ApplicationEx
    {
        public static void Run(Form mainForm)
        {
            Application.Run(mainForm);
        }
    }
}
