/*
 * Adds a password change for the ICQ account. Start subscribes once to the notice that all plugins
 * are loaded, and that handler takes the ICQ client from the installed ICQ protocol and adds a
 * menu entry under its toolbar button. The entry opens a tab with three password boxes; its button
 * copies their text into fields and calls StartChng, which checks the input, subscribes to
 * incoming packets and sends the change request. cl_OnIncomingPacket waits for the matching reply,
 * reports the outcome, saves the new password and restarts the ICQ protocol.
 */
namespace Agent.Plugins.PassChng
{
	using System;
	using System.IO;
	using System.Text;
	using System.Drawing;
	using System.Windows.Forms;
	using dalreNor;
	using dalreNor.Core;
	using dalreNor.common;
	using dalreNor.Controls;
	using Agent.Plugins.Icq;

	public class PassChngPlugin : dalreNor.Core.dalreNorPlugin
	{
		/// <summary>
		/// Keeps Start from subscribing a second time when it is called again.
		/// </summary>
		private bool bFirstStart=true;
		/// <summary>
		/// Maps the keys oldpass, newpass and renewpass to the text boxes of the tab; cleared each
		/// time the tab is built.
		/// </summary>
		System.Collections.Hashtable controls=new System.Collections.Hashtable();
		/// <summary>
		/// True from sending a change request until its reply is matched; the incoming-packet
		/// handler ignores packets while it is false.
		/// </summary>
		private bool bInChng;
		/// <summary>
		/// ICQ client of the installed protocol; stays null when no ICQ protocol is installed, and
		/// StartChng then does nothing.
		/// </summary>
		private Agent.Plugins.Icq.icqClient cl;
		private string soldpass;
		private string snewpass1;
		private string snewpass2;

		public PassChngPlugin() { }
		
		public void Start()
		{
			if (bFirstStart)
			{
				dalreNor.Core.Global.NotifyQueue.OnAfterInitPlugins += new dalreNor.Core.dalreNorEvent(this.NotifyQueue_OnAfterInitPlugins);
				bFirstStart=false;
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

		private void CreatePassChngMenu()
		{
			Menu.MenuItemCollection coll=null;
			GSMenuItem m,bs,bd;

			// A separator is added only when the drop-down holds exactly 10 items; otherwise the
			// submenu is appended directly.
			foreach (fenlerenToolbarButton b in dalreNor.Core.Global.MainToolBar.Items)
				if (b.ButtonType==dalreNorToolBarButtonType.Protocol && b.FunctionName=="ICQ")
				{
					coll=b.DropDownMenu.MenuItems;
					if (coll.Count==10)
					{
						m=new GSMenuItem();				
						m.Text="-";
						b.DropDownMenu.MenuItems.Add(m);
					}

					bs=new GSMenuItem();
					bs.Text=dalreNor.Core.Global.Config.GetLangValue("[plug.PassChng]menu1");
					b.DropDownMenu.MenuItems.Add(bs);

					bd=new GSMenuItem();
					bd.Text=dalreNor.Core.Global.Config.GetLangValue("[plug.PassChng]item3");
					bd.Click+=new EventHandler(this.PassChngUp_Click);
					bs.MenuItems.Add(bd);
				}
			return;
		}

		private void SNACAppend(MemoryStream pck, ushort Family, ushort Subtype)
		{
			bindata.WriteWord(pck, (Family));
			bindata.WriteWord(pck, (Subtype));
			bindata.WriteWord(pck, 0x0000);

			// The request id is a random number from 0 to 254; with the subtype word after it, it
			// fills the four-byte request id that ends the 10-byte header of family, subtype,
			// flags and id.
			Random r=new Random();
			ushort srequid=(ushort)(r.Next(255));
			bindata.WriteWord(pck, srequid);
			bindata.WriteWord(pck, (Subtype));
		}
		public static void WriteString(MemoryStream pck, string Value)
		{
			// Converts the text to bytes of the code page set in the configuration, so the bytes
			// written follow that code page.
			byte[] bd = Encoding.Convert(Encoding.Unicode,Encoding.GetEncoding(Global.Config.settings_codepage),Encoding.Unicode.GetBytes(Value));
			pck.Write(bd, 0, bd.Length);
		}

		private void PassChngUp_Click(object sender, EventArgs e)
		{
			this.CreateSetParamsTab();
		}

		private void StartChng()
		{
			if (cl==null)
				return;

			// A request still waiting is dropped by removing its handler first, so the handler is
			// never subscribed twice.
			if (bInChng)
			{
				cl.OnIncomingPacket -= new dalreNor.Core.dalreNorEvent(this.cl_OnIncomingPacket);
				bInChng=false;
			}

			if (soldpass != Global.Config.ReadConfigValue("icq_password",""))
			{ 
				MessageBox.Show(Global.Config.GetLangValue("[plug.PassChng]wrongoldpass"));
				return;
			}

			// The new password must be 4 to 8 characters; checks run in order and the first
			// failing one shows its message and stops.
			if (snewpass1.Length<4 || snewpass1.Length>8)
			{
				MessageBox.Show(Global.Config.GetLangValue("[plug.PassChng]wrongpass"));
				return;
			}

			if (snewpass1!=snewpass2)
			{
				MessageBox.Show(Global.Config.GetLangValue("[plug.PassChng]diffpass"));
				return;
			}
		
			// Byte count of the TLV data: 2 inner length + 4 UIN + 4 + 2 + 2 string length + the
			// password + 1 terminating zero = 15 plus its length; for a 4-character password
			// spackl is 19 and the inner length written next is 17, the bytes after it.
			ushort spackl=(ushort)(15+snewpass1.Length);
			MemoryStream pck=cl.CreateFLAP(2);
			SNACAppend (pck,0x15,0x02);
			bindata.WriteWord(pck, 0x01);
			bindata.WriteWord(pck, spackl);
			bindata.WriteRWord(pck, (ushort)(spackl-2));
			// The UIN text is parsed as a signed 32-bit number and then reinterpreted as unsigned;
			// text that is not a number throws here and ends in the caller's catch.
			uint uin=(uint)System.Convert.ToInt32(cl.loginUIN);
			bindata.WriteRDWord(pck, uin);
			bindata.WriteDWord(pck, 0xD0070200);
			bindata.WriteWord(pck, 0x2E04);
			bindata.WriteRWord(pck, (ushort)(snewpass1.Length+1));
			PassChngPlugin.WriteString(pck, snewpass1);
			pck.WriteByte(0x00);

			// The flag and the subscription are set before sending so that a reply arriving
			// during PacketSend is already matched.
			bInChng=true;
			cl.OnIncomingPacket += new dalreNor.Core.dalreNorEvent(this.cl_OnIncomingPacket);
			cl.PacketSend(pck);

		}

		private void NotifyQueue_OnAfterInitPlugins(object eventdata)
		{
			// Unsubscribes itself so the lookup and menu creation run only once; removal with a
			// new delegate works because delegates of the same target and method compare equal.
			dalreNor.Core.Global.NotifyQueue.OnAfterInitPlugins -= new dalreNor.Core.dalreNorEvent(this.NotifyQueue_OnAfterInitPlugins);

			object o=dalreNor.Core.Global.InstalledProtocols["ICQ"];
			if (o==null)
				return;
			
			// If the ICQ entry is not an IcqPlugin, the as-cast yields null and reading ic throws.
			cl=((o as Agent.Plugins.Icq.IcqPlugin).ic);
			this.CreatePassChngMenu();
		}
		
		private void cl_OnIncomingPacket(object eventdata)																													 
		{
			MemoryStream pck=(System.IO.MemoryStream)eventdata;
			pck.Seek(0,SeekOrigin.Begin);
			// The reply is recognised by fixed bytes at offsets 1 to 3, 10 to 11 and 20 to 25 of
			// the packet buffer; any other packet leaves the waiting state unchanged.
			if (bInChng && 
				pck.GetBuffer()[1]==0x15 && pck.GetBuffer()[2]==0 && pck.GetBuffer()[3]==0x3 && pck.GetBuffer()[10]==0 && pck.GetBuffer()[11]==0x1 && pck.GetBuffer()[20]==0xDA && pck.GetBuffer()[21]==0x07 && pck.GetBuffer()[22]==0x02 && pck.GetBuffer()[23]==0 && pck.GetBuffer()[24]==0xAA && pck.GetBuffer()[25]==0)

			{
				bInChng=false;
				if (cl==null)
					return;
				cl.OnIncomingPacket -= new dalreNor.Core.dalreNorEvent(this.cl_OnIncomingPacket);
				// Byte 26 equal to 0x0A counts as success; any other value shows the error message
				// and keeps the stored password.
				if (pck.GetBuffer()[26]!=0x0A)
				{
					IcqPlugin.UIInvoke(delegate { MessageBox.Show(Global.Config.GetLangValue("[plug.PassChng]Chngerror")); });
					return;
				}

				IcqPlugin.UIInvoke(delegate { MessageBox.Show(Global.Config.GetLangValue("[plug.PassChng]Chngcomplete")); });
				// Only after success is the new password written to the configuration, and the
				// protocol is then started again.
				Global.Config["icq_password"]=snewpass1;
				dalreNorProtocolPlugin plg=(dalreNorProtocolPlugin)Global.InstalledProtocols["ICQ"];
				if (plg!=null) plg.Start();
			}
		}


		private void CreateSetParamsTab()
		{
			// The tab is found again by its string Tag, so a second click reselects it instead of
			// adding another.
			Agent.Interface.gsForm form=(Agent.Interface.gsForm)Global.MainForm;

			for(int i=0;i<form.tabControl.Count;i++)
			{
				object o=form.tabControl.GetItem(i).Tag;
				if (o!=null && o.GetType()==typeof(string))
				{
					string s=(string)o;
					if (s=="Password-change tab")
					{
						if (form.tabControl.SelectedIndex!=i)
							form.tabControl.SelectedIndex=i;
						return;
					}
				}
			}

			dalreNor.Controls.fenlerenTabItem tab=form.tabControl.AddItem(Global.Config.GetLangValue("[plug.PassChng]params_tab"), Color.LightSkyBlue);
			tab.Tag="Password-change tab";

			controls.Clear();

			Label lbl;
			TextBox edit;
			// In VGA mode each control's default height is doubled; spos is the running top
			// position, advanced below each control.
			int vscale=1;	
			if (Global.Config.settings_vgamode) vscale=2;

			int spos=2;

			lbl=new Label();
			tab.tabsheet.Controls.Add(lbl);
			lbl.Text=Global.Config.GetLangValue("[plug.PassChng]oldpass");
			lbl.Top=spos;
			lbl.Left=2;
			lbl.Width=tab.tabsheet.ClientRectangle.Width-6;
			lbl.Height=lbl.Height*vscale;
			spos+=lbl.Height;

			edit=new TextBox();
			tab.tabsheet.Controls.Add(edit);
			this.controls.Add("oldpass",edit);
			edit.PasswordChar='*';
			edit.Top=spos;
			edit.Left=102;
			edit.Width=tab.tabsheet.ClientRectangle.Width-106;
			edit.Height=edit.Height*vscale;
			spos+=edit.Height+2;

			lbl=new Label();
			tab.tabsheet.Controls.Add(lbl);
			lbl.Text=Global.Config.GetLangValue("[plug.PassChng]newpass");
			lbl.Top=spos;
			lbl.Left=2;
			lbl.Width=tab.tabsheet.ClientRectangle.Width-6;
			lbl.Height=lbl.Height*vscale;
			spos+=lbl.Height;

			edit=new TextBox();
			tab.tabsheet.Controls.Add(edit);
			this.controls.Add("newpass",edit);
			edit.PasswordChar='*';
			edit.Top=spos;
			edit.Left=102;
			edit.Width=tab.tabsheet.ClientRectangle.Width-106;
			edit.Height=edit.Height*vscale;
			spos+=edit.Height+2;

			lbl=new Label();
			tab.tabsheet.Controls.Add(lbl);
			lbl.Text=Global.Config.GetLangValue("[plug.PassChng]renewpass");
			lbl.Top=spos;
			lbl.Left=2;
			lbl.Width=tab.tabsheet.ClientRectangle.Width-6;
			lbl.Height=lbl.Height*vscale;
			spos+=lbl.Height;

			edit=new TextBox();
			tab.tabsheet.Controls.Add(edit);
			this.controls.Add("renewpass",edit);
			edit.PasswordChar='*';
			edit.Top=spos;
			edit.Left=102;
			edit.Width=tab.tabsheet.ClientRectangle.Width-106;
			edit.Height=edit.Height*vscale;
			spos+=edit.Height*2;

			Button btn;
			int tabw;
			tabw=tab.tabsheet.ClientRectangle.Width;
			btn=new Button();
			tab.tabsheet.Controls.Add(btn);
			btn.Text=Global.Config.GetLangValue("[plug.PassChng]item1");
			btn.Top=spos;
			btn.Left=2;
			btn.Width=tabw-4;
			btn.Height=btn.Height*vscale;
			btn.Click+=new EventHandler(this.button_StartChng);

			// Selects the new tab, which AddItem placed last.
			form.tabControl.SelectedIndex=form.tabControl.Count-1;
		}

		private void button_StartChng(object sender, EventArgs args)
		{
			try
			{
				TextBox edit;
				// Each box is emptied right after its text is read, and StartChng runs only after
				// all three are copied; an exception from any step is logged through ALog.
				edit=(TextBox)this.controls["oldpass"];
				if (edit!=null)
					soldpass=edit.Text;
				edit.Text="";
				edit=(TextBox)this.controls["newpass"];
				if (edit!=null)
					snewpass1=edit.Text;
				edit.Text="";
				edit=(TextBox)this.controls["renewpass"];
				if (edit!=null)
					snewpass2=edit.Text;
				edit.Text="";

				this.StartChng();
			}catch 
			 (Exception e){ Global.Config.ALog(e.Message);}
		}

	}
}
