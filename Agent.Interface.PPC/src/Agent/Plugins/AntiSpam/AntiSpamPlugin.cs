/*
 * Runs a challenge-response filter on incoming messages from auto-added contacts. Start subscribes
 * to incoming messages and reads settings, but the handler does nothing unless the enable option
 * is on. Per-contact state lives in the contact's AntiSpamBlock and AntiSpamPassed options, and
 * the held first message lives in _waitmessages keyed by contact ID. A reply containing the
 * configured answer releases the held message and marks the contact as passed. Any other reply
 * removes the contact. Stop unsubscribes and removes every contact still flagged as blocked.
 */
using System;
using System.Collections.Generic;
using dalreNor.Core;
using System.Collections;
using dalreNor.Controls;

namespace Agent.Plugins.AntiSpam
{
    public class AntiSpamPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        #region private members

        /// <summary>
        /// Off until ReadConfig finds the enable option true; a missing key reads as false.
        /// </summary>
        bool _enable_antispam;
        string _authrequest = "Please, type 'antispam' to pass through my anti-spam filter";
        string _authreply = "antispam";
        string _authpassed = "Thanks, your messages will be delivered.";
        string _authfail = "Spamers - must die! :)";

        /// <summary>
        /// Maps a contact ID to that contact's first held message; the entry is removed as soon as
        /// the next message from that contact arrives.
        /// </summary>
        Hashtable _waitmessages = new Hashtable();

        #endregion

        #region dalreNorPlugin Members

        public AntiSpamPlugin()
        { }

        public void Start()
        {
            Global.NotifyQueue.OnIncomingMessage += new dalreNorEvent(NotifyQueue_OnIncomingMessage);
            ReadConfig();
        }

        public string Name()
        {
            return "AntiSpam 15.09.2007";
        }

        public object ProcessCommand(object command)
        {
            return null;
        }

        public void Stop()
        {
            Global.NotifyQueue.OnIncomingMessage -= new dalreNorEvent(NotifyQueue_OnIncomingMessage);

            // Blocked contacts are gathered first and removed afterwards, so Global.Contacts is
            // not changed while its Items are being enumerated.
            Hashtable blocked = new Hashtable();

            foreach (ContactItem item in Global.Contacts.Items.Values)
            {
                if (item.options.AsBool("AntiSpamBlock"))
                {
                    blocked.Add(item, item);
                }
            }

            foreach(ContactItem cont in blocked.Values)
            {
                Global.Contacts.Remove(cont);
            }

        }
        #endregion

        #region dalreNorConfigControlPlugin Members

        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            fenlerenViewTreeSettings_Section _sect = new fenlerenViewTreeSettings_Section();

            _sect.name = Global.Config.GetLangValue("[plug.antispam]antispamtab");

            // Each textbox entry is paired with a label entry of type NONE, and the entries are
            // listed from code "09" down to "01". The textbox keys are the ones ReadConfig reads,
            // and each shows the current value.
            string[] sv = new string[] { 
                Global.Config.ConstructCItem("01","09",_sect.name, "plug_antispam_authfail", "", 99, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _authfail),
                Global.Config.ConstructCItem("01","08",_sect.name, "","[plug.antispam]authfail", 1, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("01","07",_sect.name, "plug_antispam_authpassed", "", 99, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _authpassed),
                Global.Config.ConstructCItem("01","06",_sect.name, "","[plug.antispam]authpassed", 1, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("01","05",_sect.name, "plug_antispam_authreply", "", 99, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _authreply),
                Global.Config.ConstructCItem("01","04",_sect.name, "","[plug.antispam]reply", 1, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("01","03",_sect.name, "plug_antispam_authrequest", "", 99, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Textbox, _authrequest),
                Global.Config.ConstructCItem("01","02",_sect.name, "","[plug.antispam]request", 1, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.NONE, ""),
                Global.Config.ConstructCItem("01","01",_sect.name, "plug_antispam_enable", "[plug.antispam]enable", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, _enable_antispam.ToString())                
            };
            _sect.value = sv;

            return _sect;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }

        public void ReadConfig()
        {
            // Each text keeps its current value when its key is absent, while the enable flag
            // falls back to false rather than to its current value.
            _authrequest = Global.Config.ReadConfigValue("plug_antispam_authrequest", _authrequest);
            _authreply = Global.Config.ReadConfigValue("plug_antispam_authreply", _authreply);
            _authpassed = Global.Config.ReadConfigValue("plug_antispam_authpassed", _authpassed);
            _authfail = Global.Config.ReadConfigValue("plug_antispam_authfail", _authfail);

            _enable_antispam = Global.Config.ReadBoolValue("plug_antispam_enable", false);

        }

        public void CloseConfig()
        {
        }

        #endregion

        private void SendMessage(ContactItem to, string text)
        {
            dalreNorMessage msg = new dalreNorMessage();
            // The plugin's own question and replies are neither kept in history nor shown in the
            // dialog.
            msg.DenyWriteToHistory = true;
            msg.DenyInterfaceShow = true;

            msg.direction = dalreNorMessageDirection.Outgoing;
            msg.tomsg = to;
            msg.msgtext = text;

            Global.NotifyQueue.onOutgoingMessage(msg);
        }

        void NotifyQueue_OnIncomingMessage(object eventdata)
        {
            // Enabling takes effect only after ReadConfig, which Start calls once.
            if (!_enable_antispam) return;

            dalreNorMessage msg = (dalreNorMessage)eventdata;

            // Informational and status messages never go through the filter.
            if (msg.type == dalreNorMessageType.INFORMATIONAL || msg.type == dalreNorMessageType.Status) return;

            bool autoadd = msg.frommsg.options.AsBool("AutoAdded");
            bool wasblock = msg.frommsg.options.AsBool("AntiSpamBlock");
            bool wasauth = msg.frommsg.options.AsBool("AntiSpamPassed");

            // Contacts that have passed once are never checked again.
            if (wasauth) return;

            // First message from an auto-added, not yet blocked contact: mark it blocked, hold the
            // message, drop it from normal delivery and send the question. The flag is set before
            // the question goes out, so the next message from this contact is taken as the answer.
            if (autoadd && !wasblock)
            {
                msg.frommsg.options["AntiSpamBlock"] = bool.TrueString;
                // The held message is keyed by contact ID, so only one first message is held per
                // contact.
                _waitmessages.Add(msg.frommsg.ID, msg);
                msg.DropMessage = true;
                SendMessage(msg.frommsg, _authrequest);
                return;
            }

            // Contacts that are not auto-added, or are blocked but have nothing held, find no
            // entry and are delivered normally.
            dalreNorMessage old = (dalreNorMessage)_waitmessages[msg.frommsg.ID];

            if (old == null) return;

            _waitmessages.Remove(msg.frommsg.ID);

            // The answer only has to appear somewhere in the text, and the match is
            // case-sensitive: with "antispam", "ok antispam" passes but "AntiSpam" fails.
            if (msg.msgtext.IndexOf(_authreply) != -1)
            {
                SendMessage(msg.frommsg, _authpassed);
                msg.frommsg.options["AntiSpamBlock"] = bool.FalseString;
                // The passed flag is set before the held message is redelivered, so if that
                // message comes back through this handler it stops at the passed check.
                msg.frommsg.options["AntiSpamPassed"] = bool.TrueString;
                msg.DropMessage = true;
                Global.NotifyQueue.onReceiveMessage(old);
            }
            else
            {
                SendMessage(msg.frommsg, _authfail);
                msg.DropMessage = true;
                // The held message was already taken out of the table, so it is discarded together
                // with the contact.
                Global.Contacts.Remove(msg.frommsg);
            }
        }
    }
}
