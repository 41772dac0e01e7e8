// Stand-in for OpenNETCF.Win32.DateTimeEx (handheld library, not available here): the time
// zone comes from the host.
using System;

namespace OpenNETCF.Win32
{
    public class DateTimeEx
    {
        public static void GetTimeZoneInformation(ref TimeZoneInformation tzi)
        {
            tzi.Bias = -(int)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes;
        }
    }
}
