/*
 * A plugin that vibrates the device when an incoming message carries an interface notification.
 * Start subscribes to the notify queue and loads the pattern string and the device type from the
 * config. StartConfig offers both in a settings section, and ReadConfig reloads them after
 * editing. The device type picks the mode number handed to Vibration.Vibrate.
 */
using System;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls;
using fenlerenView = dalreNor.Controls.fenlerenView;

namespace Agent.Plugins.Vibrate
{
    public class VibratePlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        TextBox tbox;
        Vibration vbr = new Vibration();
        /// <summary>
        /// Default pattern: v turns the LED on and p turns it off, each for the number of
        /// milliseconds that follows.
        /// </summary>
        string _vibratestring="v200 p200 v200 p200 v200";
        string _vibratetype="HTC";
        public VibratePlugin()
        {
        }
        public void Start()
        {
            Global.NotifyQueue.OnReceiveMessage += new dalreNorEvent(NotifyQueue_OnReceiveMessage);
            _vibratestring = Global.Config.ReadConfigValue("vibration_config", _vibratestring);
            _vibratetype = Global.Config["vibration_type"];
        }
        public object ProcessCommand(Object command)
        {
            return null;
        }
        public string Name()
        {
            return "Vibrate on inc. msg";
        }
        public void Stop()
        {
            // Removing a new delegate for the same method and instance unsubscribes the one added
            // in Start.
            Global.NotifyQueue.OnReceiveMessage -= new dalreNorEvent(NotifyQueue_OnReceiveMessage);
        }
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            // Config options
            fenlerenViewTreeSettings_Section sect = new fenlerenViewTreeSettings_Section();
            // Three rows share this name: a textbox for the pattern, a row showing the paramstring
            // text, and a combobox. The combobox's value string holds the current type first, then
            // the choices, separated by "|".
            sect.name = Global.Config.GetLangValue("[plug.vibrate]Vibrate");
            // Config options
            sect.value = new string[]{
                Global.Config.ConstructCItem(
                sect.name,
                "vibration_config",
                "",
                99,
                fenlerenView.fenlerenViewControlTypes.Textbox,
                _vibratestring),
                Global.Config.ConstructCItem(
                sect.name,
                "",
                "[plug.vibrate]paramstring",
                1,
                fenlerenView.fenlerenViewControlTypes.NONE,
                ""),
                Global.Config.ConstructCItem(
                sect.name,
                "vibration_type",
                "[plug.vibrate]vtype",
                40,
                fenlerenView.fenlerenViewControlTypes.Combobox,
                _vibratetype+"|HTC|Toshiba G900|Samsung|Samsung6")
            };
            return sect;
        }
        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }
        public void ReadConfig()
        {
            _vibratestring = Global.Config["vibration_config"];
            _vibratetype = Global.Config["vibration_type"];
        }
        public void CloseConfig()
        {
            if (tbox != null)
                tbox.Dispose();
        }

        private void NotifyQueue_OnReceiveMessage(object eventdata)
        {
            // Vibration is on unless vibration_enabled is set to false, and messages with no
            // interface notification are ignored.
            if (!Global.Config.ReadBoolValue("vibration_enabled", true))
                return;
            dalreNorMessage msg = (dalreNorMessage)eventdata;
            if (msg.InterfaceNotification == dalreNorMessageNotificationType.None)
                return;
            // Toshiba G900 maps to mode 0, Samsung to 2 (which plays the vibrate sound instead of
            // the pattern), Samsung6 to 6, and HTC or any other or missing type to 1. Vibration
            // ignores the call while an earlier pattern is still running.
            switch(_vibratetype)
            {
                case "Toshiba G900":
                    vbr.Vibrate(_vibratestring, 0);
                    break;
                case "Samsung":
                    vbr.Vibrate(_vibratestring, 2);
                    break;
                case "Samsung6":
                    vbr.Vibrate(_vibratestring, 6);
                    break;
                default:
                    vbr.Vibrate(_vibratestring, 1);
                    break;
            }
        }
    }
}
