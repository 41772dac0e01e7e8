using dalreNor.Controls;

namespace dalreNor.Core
{
    /// <summary>
    /// A plugin with a settings page. StartConfig builds the page in the given tab control,
    /// MinimalConfig gives the short settings, ReadConfig applies what was saved.
    /// </summary>
    public interface dalreNorConfigControlPlugin
    {
        fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tab_control);
        fenlerenViewTreeSettings_Section MinimalConfig();
        void ReadConfig();
        void CloseConfig();
    }
}
