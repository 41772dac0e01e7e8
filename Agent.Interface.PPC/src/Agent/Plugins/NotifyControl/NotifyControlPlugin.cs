/*
 * Adds a notification submenu under the toolbar settings button, with three checkable items tied
 * to config keys for all notifications, all sound and vibration. The first Start builds the menu
 * and subscribes to config reloads, and later Starts only resync the check marks. Clicking an item
 * flips its mark and writes the matching key, chosen by the item's Tag. A config reload reads the
 * keys back into the marks.
 */
using System;
using dalreNor.Core;
using dalreNor.Controls;

namespace Agent.Plugins.NotifyControl
{
    public class NotifyControlPlugin : dalreNorPlugin
    {
        GSMenuItem notify, sounds, vibrate;
        /// <summary>
        /// Ensures the menu is built and the reload handler attached only once, however often Start
        /// is called.
        /// </summary>
        bool _firstrun = true;

        public NotifyControlPlugin()
        {
        }

        public void Start()
        {
            if (_firstrun)
            {
                // Each button whose function is INTF_SETTINGS gets its own submenu, so with two
                // such buttons the three fields point at the items of the last one; with none they
                // stay null.
                foreach (fenlerenToolbarButton item in Global.MainToolBar.Items)
                {
                    if (item.FunctionName == "INTF_SETTINGS")
                    {
                                GSMenuItem menuItem = new GSMenuItem();
                                menuItem.Text = Global.Config.GetLangValue("[plug.ntfcontrol]menutext");

                                // Tag 0 marks the parent, which has no click handler, so
                                // item_Click never sees it.
                                menuItem.Tag = 0;
                                item.DropDownMenu.MenuItems.Add(menuItem);
                                CreateAndInitInterface(menuItem);
                        
                    }
                }
                Global.NotifyQueue.OnReloadConfig += new dalreNor.Core.dalreNorEvent(ReloadConfig);
                _firstrun = false;
            }
            else
            { ReloadConfig(null); }
        }

        public object ProcessCommand(object command)
        {
            return null;
        }

        private void CreateAndInitInterface(GSMenuItem parent)
        {
            notify = new GSMenuItem();
            notify.Text = Global.Config.GetLangValue("[plug.ntfcontrol]notifications");
            notify.Tag = 1;
            notify.Click += new EventHandler(item_Click);
            // The stored keys of notifications and sound mean "disabled", so the check mark shows
            // their negation.
            notify.Checked = !Global.Config.ReadBoolValue("interface_disableallnotify",false);
            parent.MenuItems.Add(notify);

            sounds = new GSMenuItem();
            sounds.Text = Global.Config.GetLangValue("[plug.ntfcontrol]sound");
            sounds.Tag = 2;
            sounds.Click += new EventHandler(item_Click);
            sounds.Checked = !Global.Config.ReadBoolValue("interface_disable_all_sound", false);
            parent.MenuItems.Add(sounds);

            vibrate = new GSMenuItem();
            vibrate.Text = Global.Config.GetLangValue("[plug.ntfcontrol]vibration");
            vibrate.Tag = 3;
            vibrate.Click += new EventHandler(item_Click);
            // Checked only when the stored value is exactly "True"; a missing key counts as
            // "True".
            vibrate.Checked = Global.Config.ReadConfigValue("vibration_enabled", "True") == "True";
            parent.MenuItems.Add(vibrate);
        }

        public string Name()
        {
            return "Notification control";
        }

        /// <summary>
        /// Nothing is undone here: the menu and the reload subscription stay, and a later Start
        /// only resyncs the marks.
        /// </summary>
        public void Stop()
        {
        }

        private void ReloadConfig(object eventdata)
        {
            // The items exist only where a settings button took the submenu.
            if (notify == null) return;
            notify.Checked = !Global.Config.ReadBoolValue("interface_disableallnotify", false);
            sounds.Checked = !Global.Config.ReadBoolValue("interface_disable_all_sound", false);
            vibrate.Checked = Global.Config.ReadBoolValue("vibration_enabled", true);
        }

        private void item_Click(object sender, EventArgs e)
        {
            GSMenuItem item = (GSMenuItem)sender;
            // The item is toggled first and its new state is then persisted; tags 1 and 2 store the
            // inverse because their keys mean disabled.
            item.Checked = !item.Checked;
            // Values are written as "True" or "False"; turning notifications off, for example,
            // stores "True" under the disable key.
            if ((int)item.Tag == 1) { Global.Config["interface_disableallnotify"] = (!item.Checked).ToString(); }
            if ((int)item.Tag == 2) { Global.Config["interface_disable_all_sound"] = (!item.Checked).ToString(); }
            if ((int)item.Tag == 3) { Global.Config["vibration_enabled"] = item.Checked.ToString(); }
        }
    }
}
