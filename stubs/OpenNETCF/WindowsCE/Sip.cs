// Stand-in for OpenNETCF.WindowsCE.Sip, the handheld's soft keyboard (not present on this host):
// it keeps the shown/hidden state only.
namespace OpenNETCF.WindowsCE
{
    public class Sip
    {
        private bool visible = false;

        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }
    }
}
