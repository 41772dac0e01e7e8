using System;
using System.Collections.Generic;
using dalreNor.Core;
using System.Collections;
using Controls = dalreNor.Controls;

namespace Agent.Plugins.AntiSpam
{
    public class AntiSpamPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        private bool _enable_antispam;
        private string _authrequest = "Please, type 'antispam' to pass through my anti-spam filter";
        private string _authreply = "antispam";
        private string _authpassed = "Thanks, your messages will be delivered.";
        private string _authfail = "Spamers - must die! :)";

        private System.Collections.Hashtable _waitmessages = new System.Collections.Hashtable();

        public AntiSpamPlugin()
        {
        }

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
            System.Collections.Hashtable reqdel = new System.Collections.Hashtable();
            // Contacts are collected first and removed in a second loop, because removing from
            // Items.Values while enumerating it would invalidate the enumerator.
            foreach (ContactItem item in Global.Contacts.Items.Values)
            {
                if (item.nsave.AsBool("AntiSpamBlock"))
                    reqdel.Add(item, item);
            }

            foreach (ContactItem item in reqdel.Values)
            {
                Global.Contacts.Remove(item);
            }
        }

        public Controls.fenlerenViewTreeSettings_Section StartConfig(Controls.fenlerenTab tabControl)
        {
            Controls.fenlerenViewTreeSettings_Section S = new Controls.fenlerenViewTreeSettings_Section();
            S.name = ConfigParser.Instance.GetLangValue("[plug.antispam]antispamtab");
            Controls.fenlerenViewTreeSettings_Section SUBS = S;
            // The number pairs order the settings items, with the checkbox first as "01" and each
            // label placed just before its text box.
            SUBS.value = new string[] {
                         ConfigParser.Instance.ConstructCItem("01","09",S.name,"plug_antispam_authfail","", 99,Controls.fenlerenView.fenlerenViewControlTypes.TextBox,_authfail),
                         ConfigParser.Instance.ConstructCItem("01","08",S.name,"","[plug.antispam]authfail",1,Controls.fenlerenView.fenlerenViewControlTypes.Label,""),

                         ConfigParser.Instance.ConstructCItem("01","07",S.name,"plug_antispam_authpassed","", 99,Controls.fenlerenView.fenlerenViewControlTypes.TextBox,_authpassed),
                         ConfigParser.Instance.ConstructCItem("01","06",S.name,"","[plug.antispam]authpassed",1,Controls.fenlerenView.fenlerenViewControlTypes.Label,""),

                         ConfigParser.Instance.ConstructCItem("01","05",S.name,"plug_antispam_authreply","", 99,Controls.fenlerenView.fenlerenViewControlTypes.TextBox,_authreply),
                         ConfigParser.Instance.ConstructCItem("01","04",S.name,"","[plug.antispam]reply",1,Controls.fenlerenView.fenlerenViewControlTypes.Label,""),

                         ConfigParser.Instance.ConstructCItem("01","03",S.name,"plug_antispam_authrequest","", 99,Controls.fenlerenView.fenlerenViewControlTypes.TextBox,_authrequest),
                         ConfigParser.Instance.ConstructCItem("01","02",S.name,"","[plug.antispam]request",1,Controls.fenlerenView.fenlerenViewControlTypes.Label,""),
                         
                         ConfigParser.Instance.ConstructCItem("01","01",S.name,"plug_antispam_enable","[plug.antispam]enable",10,Controls.fenlerenView.fenlerenViewControlTypes.CheckBox,_enable_antispam.ToString())
                       };

            return S;
        }

        public Controls.fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new Controls.fenlerenViewTreeSettings_Section();
        }

        public void ReadConfig()
        {
            _authrequest = ConfigParser.Instance.ReadConfigValue("plug_antispam_authrequest", this._authrequest);
            _authreply = ConfigParser.Instance.ReadConfigValue("plug_antispam_authreply", this._authreply);
            _authpassed = ConfigParser.Instance.ReadConfigValue("plug_antispam_authpassed", this._authpassed);
            _authfail = ConfigParser.Instance.ReadConfigValue("plug_antispam_authfail", _authfail);
            // Unlike the texts, the switch falls back to false rather than the current field
            // value.
            _enable_antispam = ConfigParser.Instance.ReadBoolValue("plug_antispam_enable", false);
        }

        public void CloseConfig()
        {
        }

        private void SendMessage(ContactItem to, string text)
        {
            dalreNorMessage omsg = new dalreNorMessage();
            // Challenge and reply texts are marked as status messages kept out of history and the
            // UI, so they reach only the contact.
            omsg.DenyWriteToHistory = true;
            omsg.DenyInterfaceShow = true;
            omsg.direction = dalreNorMessageDirection.StatusMessage;
            omsg.tomsg = to;
            omsg.msgtext = text;
            Global.NotifyQueue.onOutgoingMessage(omsg);
        }
        private void NotifyQueue_OnIncomingMessage(object eventdata)
        {
            // Checked on every incoming message, so turning the switch off in settings stops both
            // new challenges and the handling of pending answers.
            if (!_enable_antispam)
                return;
            dalreNorMessage msg = (dalreNorMessage)eventdata;
            if (msg.type == dalreNorMessageType.Status)
                return;
            bool AutoAdded = msg.frommsg.options.AsBool("AutoAdded");
            bool AntiSpamBlock = msg.frommsg.options.AsBool("AntiSpamBlock");
            bool AntiSpamPassed = msg.frommsg.options.AsBool("AntiSpamPassed");
            if (AntiSpamPassed)
                return;
            if (AutoAdded && !AntiSpamBlock)
            {
                // The flag is set before the challenge is sent, so the next message from this
                // contact is treated as the answer and does not trigger a new challenge.
                msg.frommsg.options["AntiSpamBlock"] = bool.TrueString;
                // Hashtable.Add throws on a duplicate ID, so only the first message from a contact
                // is held. Later messages go to the else branch, where the held one is already
                // keyed.
                _waitmessages.Add(msg.frommsg.ID, msg);
                msg.DropMessage = true;
                SendMessage(msg.frommsg, _authrequest);
            }
            else
            {
                dalreNorMessage waiting = (dalreNorMessage)_waitmessages[msg.frommsg.ID];
                // Returns when nothing is held, for example for contacts that were not added
                // automatically, or when blocked contacts carry over without an entry in the
                // in-memory table.
                if (waiting == null)
                    return;
                // The entry is removed before the answer is checked, so each challenge gets
                // exactly one answer, whether it passes or fails.
                _waitmessages.Remove(msg.frommsg.ID);
                // The check is a case-sensitive substring match, so any reply that contains the
                // agreed word passes, for example "ok antispam".
                if (msg.msgtext.IndexOf(_authreply) != -1)
                {
                    SendMessage(msg.frommsg, _authpassed);
                    msg.frommsg.options["AntiSpamBlock"] = bool.FalseString;
                    msg.frommsg.options["AntiSpamPassed"] = bool.TrueString;
                    msg.DropMessage = true;
                    // The held first message is re-raised as if just received. AntiSpamPassed is
                    // already true at that point, so this handler returns early instead of holding
                    // it again.
                    Global.NotifyQueue.onReceiveMessage(waiting);
                }
                else
                {
                    SendMessage(msg.frommsg, _authfail);
                    msg.DropMessage = true;
                    Global.Contacts.Remove(msg.frommsg);
                }
            }
        }


    }
}
