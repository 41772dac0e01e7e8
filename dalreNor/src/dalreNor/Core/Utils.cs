using System.Drawing;

namespace dalreNor.Core
{
    /// <summary>
    /// Colours as skin.config and the settings keep them: "#RRGGBB" (a colour name is read too).
    /// </summary>
    public class Utils
    {
        public static string ColorToString(Color color)
        {
            return string.Format("#{0:X2}{1:X2}{2:X2}", color.R, color.G, color.B);
        }

        public static Color ColorFromString(string value)
        {
            return ColorTranslator.FromHtml(value.Trim());
        }
    }
}
