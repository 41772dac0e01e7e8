using System;
using System.Text;
using dalreNor.Core;
using Agent.Plugins.Icq;
using Agent.Interface;
using System.Windows.Forms;
using System.IO;
using System.Collections;
using dalreNor.common;
using dalreNor.Controls;
using System.Drawing;

namespace Agent.Plugins.PassChng
{
    //the heart of every plugin, it implements the mChatplugin interface
    public class PassChngPlugin : dalreNorPlugin
    {
        private bool bNExist = true;
        private bool bInChng;
        icqClient cl;
        string soldpass, snewpass1, snewpass2;

        private Hashtable controls = new Hashtable();

        public PassChngPlugin()
        {
        }

        #region mChatplugin Members

        public void Start()
        {

            //we can not instantiate another protocol at the startup time because the protocols are loaded in random order, instead we
            //register a loaded event to the global queue
            if (bNExist)
            {
                
                // Subscribing once is enough; the handler removes itself after the first
                // notification, so the flag only guards against a second Start.
                Global.NotifyQueue.OnAfterInitPlugins += new dalreNorEvent(this.Aht_onProtocolNotify);
                bNExist = false;

            }
        }

        public string Name() 
        {
            return "PassChng © :D";
        }

        public void Stop()
        {

        }

        public object ProcessCommand(object data)
        {
            return null;
        }

        #endregion

        private void CreatePassChngMenu()
        {
            /* if installed, only use the already available ICQ Advanced Menu, not make a new one
             */

            Menu.MenuItemCollection mic = null;
            
            foreach (fenlerenToolbarButton item in Global.MainToolBar.Items)
            {
                if (item.ButtonType == dalreNorToolBarButtonType.menu && item.FunctionName == "ICQ")
                {
                    mic = ((System.Windows.Forms.Menu)item.DropDownMenu).MenuItems;

                    // A separator is added only when the ICQ menu holds exactly ten items.
                    if (mic.Count == 10)
                    {
                        GSMenuItem mi001 = new GSMenuItem();
                        mi001.Text = "-";
                        ((System.Windows.Forms.Menu)item.DropDownMenu).MenuItems.Add(mi001);
                    }
                    
                    GSMenuItem b = new GSMenuItem();
                    b.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]menu1");
                    ((System.Windows.Forms.Menu)item.DropDownMenu).MenuItems.Add(b);

                    GSMenuItem n = new GSMenuItem();
                    n.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]item3");
                    n.Click += new EventHandler(this.PassChngUp_Click);
                    ((System.Windows.Forms.Menu)b).MenuItems.Add(n);
                }
            }           
        }

        private void SNACAppend(MemoryStream pck, ushort Family, ushort Subtype)
        {
            bindata.WriteWord(pck, Family);     //Family
            bindata.WriteWord(pck, Subtype);   //Subtype
            bindata.WriteWord(pck, 0x0000);    //Flags
            Random rnd = new Random();
            // Next(0xFF) gives 0 to 254, so the first request id word never reaches 0x00FF.
            ushort reqid = (ushort)rnd.Next(0xFF);
            bindata.WriteWord(pck, reqid);  //ReqId part 1
            bindata.WriteWord(pck, Subtype);   //ReqId part 2
        }

        #region Copy from Icq\Other\bindata.cs

        public static void WriteString(MemoryStream pck, string Value)
        {
            // The password goes out in the configured code page, so characters it cannot represent
            // are replaced by the encoder before sending.
            byte[] a = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(ConfigParser.Instance.settings_codepage), Encoding.Unicode.GetBytes(Value));
            pck.Write(a, 0, a.Length);
        }

        #endregion

        // MENU CLASS FUNCTION -------------------------------------------
               
        #region Menu stuff

        private void PassChngUp_Click(object sender, EventArgs e)
        {
            CreateSetParamsTab();
        }

        #endregion
        
        // PLUGIN FUNCTIONS -------------------------------------------------

        private void StartChng()
        {
            if (cl == null) return;
            // A previous request that never got its reply is abandoned here so the incoming packet
            // handler is never attached twice.
            if (bInChng)
            {
                cl.OnIncomingPacket -= new dalreNorEvent(this.Aht_OnIncomingPacket);
                bInChng = false;
            }

            // The old password must match the one in the configuration exactly; an empty stored
            // password only matches an empty entry.
            if (soldpass != ConfigParser.Instance.ReadConfigValue("icq_password", ""))
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]wrongoldpass"));
                return;
            }            
            // New passwords of 4 to 8 characters only; the length check comes before the equality
            // check so both messages can't appear at once.
            if (snewpass1.Length < 4 || snewpass1.Length > 8)
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]wrongpass"));
                return;
            }
            if (snewpass1 != snewpass2)
            {
                MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]diffpass"));
                return;
            }

            // Length counts everything after the TLV length word: 2 (inner length) + 4 (UIN) + 4 +
            // 2 + 2 (password length) + the password + 1 terminating zero = 15 + password length.
            // For a 6 character password that is 21, and the inner length is 19.
            ushort Length = (ushort)(15 + snewpass1.Length);
            
            MemoryStream pck = new MemoryStream();
            pck = (MemoryStream)cl.CreateFLAP(0x02);
            
            SNACAppend(pck, 0x15, 0x02);
            bindata.WriteWord(pck, 0x0001);     //TLV type
            bindata.WriteWord(pck, Length);     //TLV length
            // The inner length is written little endian, unlike the big endian TLV header, and
            // excludes its own two bytes.
            bindata.WriteRWord(pck, (ushort)(Length - 2)); //TLV length - 2     (?)
            uint Uin = (uint)Convert.ToInt32(cl.loginUIN);
            bindata.WriteRDWord(pck, Uin); //own UIN
            bindata.WriteDWord(pck, 0xD0070200);//lSoft
            bindata.WriteWord(pck, 0x2E04); //2E04     (?)
            // Password length includes the terminating zero written after it, so "abcd" is sent as
            // length 5.
            bindata.WriteRWord(pck, (ushort)(snewpass1.Length + 1));   //Password length
            PassChngPlugin.WriteString(pck, snewpass1); //Password
            pck.WriteByte(0x00);    //Password terminating character

            // The flag is set before sending so a reply arriving as soon as the packet goes out is
            // still accepted by the handler.
            bInChng = true;
            cl.PacketSend(pck);
            cl.OnIncomingPacket += new dalreNorEvent(this.Aht_OnIncomingPacket);
        }

        private void Aht_onProtocolNotify(object eventdata)
        {
            // Unsubscribes first so a later notification cannot create a second set of menu items.
            Global.NotifyQueue.OnAfterInitPlugins -= new dalreNorEvent(this.Aht_onProtocolNotify);
            object icqPlugin = Global.InstalledProtocols["ICQ"];
            // Without an installed ICQ protocol no client is kept and no menu is added, so
            // StartChng returns at its first check.
            if (icqPlugin == null)
                return;
            cl = ((IcqPlugin)icqPlugin).ic;
            CreatePassChngMenu();            
        }

        private void Aht_OnIncomingPacket(object eventdata)
        {
            MemoryStream pck = (MemoryStream)eventdata;
            pck.Seek(0x00, SeekOrigin.Begin);

            // Matches only a reply while a change is pending: byte 1 is the SNAC family high part
            // of 0x15 read at fixed offsets, subtype 0x0003 at bytes 2-3, TLV type 0x0001 at bytes
            // 10-11, then the 0x07DA, 0x0002 and 0x00AA words at bytes 20-25. Any other packet is
            // ignored and the handler stays attached.
            if (bInChng && pck.GetBuffer()[1] == 0x15 && pck.GetBuffer()[2] == 0x00 && pck.GetBuffer()[3] == 0x03 && pck.GetBuffer()[10] == 0x00 && pck.GetBuffer()[11] == 0x01 && pck.GetBuffer()[20] == 0xDA && pck.GetBuffer()[21] == 0x07 && pck.GetBuffer()[22] == 0x02 && pck.GetBuffer()[23] == 0x00 && pck.GetBuffer()[24] == 0xAA && pck.GetBuffer()[25] == 0x00)
            {
                bInChng = false;
                if (cl == null) return;
                cl.OnIncomingPacket -= new dalreNorEvent(this.Aht_OnIncomingPacket);
                // Byte 26 holds the result; only 0x0A counts as success, anything else shows the
                // error text and leaves the stored password unchanged.
                if (pck.GetBuffer()[26] != 0x0A)
                {
                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]Chngerror"));
                }               
                else
                {
                    MessageBox.Show(ConfigParser.Instance.GetLangValue("[plug.PassChng]Chngcomplete"));
                    // The new password is stored only after the server confirms, then the ICQ
                    // protocol is started again so it logs in with it.
                    ConfigParser.Instance["icq_password"] = snewpass1;
                    dalreNorProtocolPlugin icqpl = (dalreNorProtocolPlugin)Global.InstalledProtocols["ICQ"];
                    if (icqpl != null)
                    {
                        icqpl.Start();
                    }
                }
            }            
        }

        private void CreateSetParamsTab()
        {
            gsForm frm = (gsForm)Global.MainForm;            
            for (int i = 0; i < frm.tabControl.Count; i++)
            {
                object tag = frm.tabControl.GetItem(i).Tag;
                if (tag != null && tag.GetType() == typeof(string))
                {
                    string idStr = (string)tag;
                    // Reuses an existing tab found by its tag string instead of creating a second
                    // one; the tag set below must stay identical.
                    if (idStr == "Password-change tab")
                    {
                        if (frm.tabControl.SelectedIndex != i)
                            frm.tabControl.SelectedIndex = i;
                        return;
                    }
                }
            }

            //creation
            fenlerenTabItem PassChngtab = frm.tabControl.AddItem(ConfigParser.Instance.GetLangValue("[plug.PassChng]params_tab"), Color.LightSkyBlue);
            PassChngtab.Tag = "Password-change tab";

            int PositionY = 2;
            // The table is cleared so the lookup names point at the controls of the newly created
            // tab only.
            controls.Clear();

            // In VGA mode every control is made twice as tall.
            int dblheight = ConfigParser.Instance.settings_vgamode ? 2 : 1;

            Label label1 = new Label();
            PassChngtab.tabsheet.Controls.Add(label1);
            label1.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]oldpass");
            label1.Top = PositionY;
            label1.Left = 2;
            label1.Width = PassChngtab.tabsheet.ClientRectangle.Width - 2 * 3;
            label1.Height = label1.Height * dblheight;
            PositionY += label1.Height;

            TextBox textBox1 = new TextBox();
            PassChngtab.tabsheet.Controls.Add(textBox1);
            controls.Add("oldpass", textBox1);
            textBox1.PasswordChar = '*';
            textBox1.Top = PositionY;
            textBox1.Left = 102;
            textBox1.Width = PassChngtab.tabsheet.ClientRectangle.Width - 106;
            textBox1.Height = textBox1.Height * dblheight;
            PositionY += textBox1.Height + 2;

            label1 = new Label();
            PassChngtab.tabsheet.Controls.Add(label1);
            label1.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]newpass");
            label1.Top = PositionY;
            label1.Left = 2;
            label1.Width = PassChngtab.tabsheet.ClientRectangle.Width - 2 * 3;
            label1.Height = label1.Height * dblheight;
            PositionY += label1.Height;

            textBox1 = new TextBox();
            PassChngtab.tabsheet.Controls.Add(textBox1);
            controls.Add("newpass", textBox1);
            textBox1.PasswordChar = '*';
            textBox1.Top = PositionY;
            textBox1.Left = 102;
            textBox1.Width = PassChngtab.tabsheet.ClientRectangle.Width - 106;
            textBox1.Height = textBox1.Height * dblheight;
            PositionY += textBox1.Height + 2;

            label1 = new Label();
            PassChngtab.tabsheet.Controls.Add(label1);
            label1.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]renewpass");
            label1.Top = PositionY;
            label1.Left = 2;
            label1.Width = PassChngtab.tabsheet.ClientRectangle.Width - 2 * 3;
            label1.Height = label1.Height * dblheight;
            PositionY += label1.Height;

            textBox1 = new TextBox();
            PassChngtab.tabsheet.Controls.Add(textBox1);
            controls.Add("renewpass", textBox1);
            textBox1.PasswordChar = '*';
            textBox1.Top = PositionY;
            textBox1.Left = 102;
            textBox1.Width = PassChngtab.tabsheet.ClientRectangle.Width - 106;
            textBox1.Height = textBox1.Height * dblheight;
            // Twice the box height is left as a gap before the button.
            PositionY += textBox1.Height * 2;

            Button btnChng;

            int tabBtnFullWidth = PassChngtab.tabsheet.ClientRectangle.Width;

            btnChng = new Button();
            PassChngtab.tabsheet.Controls.Add(btnChng);
            btnChng.Text = ConfigParser.Instance.GetLangValue("[plug.PassChng]item1");
            btnChng.Top = PositionY;
            btnChng.Left = 2;
            btnChng.Width = tabBtnFullWidth - 2 * 2;
            btnChng.Height = btnChng.Height * dblheight;
            btnChng.Click += new EventHandler(button_StartChng);

            frm.tabControl.SelectedIndex = frm.tabControl.Count - 1;
        }

        private void button_StartChng(object sender, EventArgs args)
        {
            try
            {                
                TextBox cA = (TextBox)controls["oldpass"];
                if (cA != null) soldpass = cA.Text;
                // Each box is emptied right after reading so passwords don't stay on screen,
                // whether or not the change goes ahead.
                cA.Text = "";

                cA = (TextBox)controls["newpass"];
                if (cA != null) snewpass1 = cA.Text;
                cA.Text = "";

                cA = (TextBox)controls["renewpass"];
                if (cA != null) snewpass2 = cA.Text;
                cA.Text = "";

                StartChng();
            }
            catch (Exception ex)
            {
                // Exceptions are only logged; the user gets no message from here.
                ConfigParser.Instance.ALog(ex.Message);
            }

        }
    }
}
