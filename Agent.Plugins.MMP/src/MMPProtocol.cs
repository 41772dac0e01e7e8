/*
 * Declares two event delegate types, one carrying a plain object argument and one carrying an
 * MMPPacket, and numbers the field codes of a white-pages request from 0 upward.
 */
using System.Drawing.Imaging;
using System.Windows.Forms;

using dalreNor.Net;
using dalreNor.Core;

namespace Agent.Plugins.MMP
{
    public delegate void MMPEvent(object Sender, object args);
    public delegate void MMPEventPacket(object Sender, MMPPacket packet);

    public enum MMPWhitePagesRequest
    {
        MRIM_CS_WP_REQUEST_PARAM_USER = 0,
        MRIM_CS_WP_REQUEST_PARAM_DOMAIN = 1,
        MRIM_CS_WP_REQUEST_PARAM_NICKNAME = 2,
        MRIM_CS_WP_REQUEST_PARAM_FIRSTNAME = 3,
        MRIM_CS_WP_REQUEST_PARAM_LASTNAME = 4,
        MRIM_CS_WP_REQUEST_PARAM_SEX = 5,
        MRIM_CS_WP_REQUEST_PARAM_BIRTHDAY = 6,
        MRIM_CS_WP_REQUEST_PARAM_DATE1 = 7,
        MRIM_CS_WP_REQUEST_PARAM_DATE2 = 8,
        MRIM_CS_WP_REQUEST_PARAM_ONLINE = 9,
        MRIM_CS_WP_REQUEST_PARAM_STATUS = 10,
        MRIM_CS_WP_REQUEST_PARAM_CITY_ID = 11,
        MRIM_CS_WP_REQUEST_PARAM_ZODIAC = 12,
        MRIM_CS_WP_REQUEST_PARAM_BIRTHDAY_MONTH = 13,
        MRIM_CS_WP_REQUEST_PARAM_BIRTHDAY_DAY = 14,
        MRIM_CS_WP_REQUEST_PARAM_COUNTRY_ID = 15,
        /// <summary>
        /// Equals the number of codes before it (0 through 15).
        /// </summary>
        MRIM_CS_WP_REQUEST_PARAM_MAX = 16
    };
}
