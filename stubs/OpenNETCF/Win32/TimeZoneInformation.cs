// Stand-in for OpenNETCF.Win32.TimeZoneInformation (handheld library, not available here).
namespace OpenNETCF.Win32
{
    public class TimeZoneInformation
    {
        /// <summary>
        /// Minutes to add to local time to get UTC, e.g. -120 for UTC+2.
        /// </summary>
        public int Bias;
    }
}
