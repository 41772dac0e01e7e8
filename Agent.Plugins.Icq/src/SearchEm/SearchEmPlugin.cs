/*
 * Adds an ICQ user search to the client: a sub-menu under the ICQ toolbar button opens a tab of
 * search fields, and its start button turns them into a request packet sent through the ICQ
 * plugin's client. Start only subscribes to the after-init notification, whose handler fetches the
 * client into cl and builds the menu, so nothing else works until that has run. StartSearch hooks
 * cl_OnIncomingPacket before sending; that handler turns each reply into an ICQ_Search_Result and
 * posts it as an incoming message. On the last reply or an error status it unhooks itself, with
 * bInSearch and bFirst tracking progress between packets.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls;
using Agent.Interface;
using Agent.Plugins.Icq;

namespace Agent.Plugins.SearchEm
{

	public class SearchEmPlugin : dalreNorPlugin
	{
		/// <summary>
		/// True exactly while cl_OnIncomingPacket is subscribed. Every path that unsubscribes
		/// clears it, so it also keeps cancel and a new search from unsubscribing twice.
		/// </summary>
		private bool bInSearch = false;

		/// <summary>
		/// Set only by NotifyQueue_OnAfterInitPlugins. It stays null when no ICQ protocol is
		/// installed, and then StartSearch and cancel return without doing anything.
		/// </summary>
		private icqClient cl = null;

		/// <summary>
		/// Lets Start subscribe to the after-init notification only once, however often it is
		/// called.
		/// </summary>
		private bool bFirstStart = true;
		/// <summary>
		/// Maps the keys "nick", "firstname", "lastname", "email", "city", "age", "gender" and
		/// "onlsearch" to the controls built by CreateSetParamsTab; button_StartSearch reads them
		/// back by these keys.
		/// </summary>
		private Hashtable controls = new Hashtable(); 
		/// <summary>
		/// True until the first non-final result arrives. The final-packet branch uses it to tell
		/// "nothing found" from an error status after some results.
		/// </summary>
		private bool bFirst = true;

		public SearchEmPlugin()
		{
		}

		public void Start()
		{
			if(bFirstStart)
			{
				// The ICQ client is looked up in the handler, after all plugins are initialised,
				// not here in Start.
				Global.NotifyQueue.OnAfterInitPlugins += new dalreNorEvent(NotifyQueue_OnAfterInitPlugins);
				bFirstStart = false;
			}
		}

		public string Name()
		{
			return "SearchEm © :D";
		}
		
		public void Stop()
		{
		}

		public object ProcessCommand(object param)
		{
			return null;
		}
		
		/// <summary>
		/// Adds the search menu to the ICQ toolbar drop-down menu.
		/// </summary>
		private void CreateSearchEmMenu()
		{
			Menu.MenuItemCollection items = null;
			
			// foreach casts every toolbar item to fenlerenToolbarButton, so each item must be of
			// that type.
			foreach(fenlerenToolbarButton tb in Global.MainToolBar.Items)
			{
				// Only the first protocol button named "ICQ" gets the sub-menu, because the loop
				// breaks after it.
				if((tb.ButtonType == dalreNorToolBarButtonType.Protocol) & (tb.FunctionName == "ICQ"))
				{
					items = tb.DropDownMenu.MenuItems;
					
					// A separator is appended only when the drop-down holds exactly 10 items; with
					// any other count the entry goes directly after the last item.
					if(items.Count == 10)
					{
						GSMenuItem mitem = new GSMenuItem();
						mitem.Text = "-";
						tb.DropDownMenu.MenuItems.Add(mitem);
					}

					// Parent entry with no Click handler of its own; its two children open the
					// parameters tab and cancel a running search.
					GSMenuItem msearchem = new GSMenuItem();
					msearchem.Text = Global.Config.GetLangValue("[plug.SearchEm]menu1");
					tb.DropDownMenu.MenuItems.Add(msearchem);

					GSMenuItem msearchemup = new GSMenuItem();
					msearchemup.Text = Global.Config.GetLangValue("[plug.SearchEm]item3");
					msearchemup.Click += new EventHandler(SearchEmUp_Click);
					msearchem.MenuItems.Add(msearchemup);

					GSMenuItem msearchemcancel = new GSMenuItem();
					msearchemcancel.Text = Global.Config.GetLangValue("[plug.SearchEm]item2");
					msearchemcancel.Click += new EventHandler(this.mSearchCancel_Click);
					msearchem.MenuItems.Add(msearchemcancel);
					
					break;
				}
			}
		}

		/// <summary>
		/// Appends a SNAC header to the packet.
		/// </summary>
		private void SNACAppend(System.IO.MemoryStream pck,ushort Family, ushort Subtype)
		{
			// Writes five words (10 bytes): family, subtype, a zero word, a request id, then the
			// subtype again. cl_OnIncomingPacket skips the same 10 bytes when reading a reply.
			dalreNor.common.bindata.WriteWord(pck,Family);
			dalreNor.common.bindata.WriteWord(pck,Subtype);
			dalreNor.common.bindata.WriteWord(pck,0);

			// Generate a requestid
			System.Random random = new System.Random();
			// Random.Next(255) gives 0 to 254. Replies are matched by family and subtype only,
			// never by this id.
			ushort RequestID = (ushort)random.Next(255);

			dalreNor.common.bindata.WriteWord(pck, RequestID);
			dalreNor.common.bindata.WriteWord(pck, Subtype);
		}
		
		public static void WriteString(System.IO.MemoryStream pck, string Value)
		{
			// Converts the UTF-16 text to the configured code page and writes the raw bytes with
			// no terminator; callers append the 0 byte themselves. StartSearch sizes fields by
			// character count, so its length words match these bytes only when the code page uses
			// one byte per character.
			byte[] b = Encoding.Convert(Encoding.Unicode, Encoding.GetEncoding(Global.Config.settings_codepage), Encoding.Unicode.GetBytes(Value));
	
			pck.Write(b,0,b.Length);
		}

		/// <summary>
		/// Reads a string from the stream.
		/// </summary>
		public static string ReadString( System.IO.MemoryStream pck, ushort uSize )
		{
			// Reads uSize bytes in the configured code page and returns them as a string. If fewer
			// bytes remain, the unread tail of buf stays zero and is converted too.
			byte[] buf = new byte[uSize];

			pck.Read(buf,0,uSize);

			byte[] cb = Encoding.Convert(Encoding.GetEncoding(Global.Config.settings_codepage), Encoding.Unicode, buf);

			return Encoding.Unicode.GetString( cb, 0, cb.Length );
		}

		/// <summary>
		/// Reads a double word (4 bytes) from the stream.
		/// </summary>
		public static uint ReadRDWord( System.IO.MemoryStream pck )
		{
			ushort Lo = dalreNor.common.bindata.ReadRWord(pck);
			ushort Hi = dalreNor.common.bindata.ReadRWord(pck);
			
			// The first word read is the low half. Example: Lo 0x5678 and Hi 0x1234 give
			// 0x12345678.
			return ((uint)Hi) * 65536 + Lo;
		}

		/// <summary>
		/// Handles the Click event of the mSearchEm control.
		/// </summary>
		/// <remarks>Opens the search parameters tab.</remarks>
		private void SearchEmUp_Click( object sender, EventArgs e )
		{
			CreateSetParamsTab();
		}
		
		private void StartSearch(ICQ_Search_Params srs)
		{
			// Without an ICQ client the request is silently dropped.
			if(cl == null)
			return;
			
			// A search already running is abandoned by unsubscribing first, so at most one
			// subscription exists. The -= works with a new delegate because delegates with the
			// same target and method compare equal.
			if(bInSearch)
			{
				cl.OnIncomingPacket -= new dalreNorEvent(cl_OnIncomingPacket);
				bInSearch = false;
			}

			string sCity = srs.scity;
			string sState = srs.sstate;
			string sCompany = srs.scompany;
			string sDepartment = srs.sdepartment;
			string sPosition = srs.sposition;
      		ushort uMinAge = srs.uminage;
      		ushort uMaxAge = srs.umaxage;
		    byte byteGender = srs.bytegender;
      		string sFirstName = srs.sfirstname;
      		string sLastName = srs.slastname;
      		string sNickName = srs.snickname;
      		string sEMail = srs.semail;
			bool bOnlSearch = srs.bonlsearch;

			// 12 counts the fixed bytes after the size word: 2 for the inner length, 4 for the
			// UIN, 4 for the DWord constant and 2 for the 0x5F05 word. Each text field adds
			// Length+7: type, outer length and inner length words (6), the text and a 0 byte.
			// Example: only city "abc" gives 12+3+7 = 22.
			ushort uSNACSize = 12;
			if(sCity != "")
				uSNACSize = (ushort)(uSNACSize + sCity.Length + 3 + 4);
      		if(sState != "")
				uSNACSize = (ushort)(uSNACSize + sState.Length + 3 + 4);
			if(sCompany != "")    
				uSNACSize = (ushort)(uSNACSize + sCompany.Length + 3 + 4);
			if(sDepartment != "")    
				uSNACSize = (ushort)(uSNACSize + sDepartment.Length + 3 + 4);
			if(sPosition != "")    
				uSNACSize = (ushort)(uSNACSize + sPosition.Length + 3 + 4);   
			// Age adds 8 (four words) but is keyed on uMinAge alone, so a range with minimum 0
			// sends no age block.
			if(uMinAge > 0)    
				uSNACSize = (ushort)(uSNACSize + 8);   
			// Gender and online flag blocks are 5 bytes each: two words and one byte.
			if(byteGender > 0)    
				uSNACSize = (ushort)(uSNACSize + 5);   
			if(sFirstName != "")    
				uSNACSize = (ushort)(uSNACSize + sFirstName.Length + 3 + 4);   
			if(sLastName != "")    
				uSNACSize = (ushort)(uSNACSize + sLastName.Length + 3 + 4);   
			if(sNickName != "")    
				uSNACSize = (ushort)(uSNACSize + sNickName.Length + 3 + 4);   
			if(sEMail != "")    
				uSNACSize = (ushort)(uSNACSize + sEMail.Length + 3 + 4);   	
			if(bOnlSearch)    
				uSNACSize = (ushort)(uSNACSize + 5);   

			// The SNAC header and the search data are appended to the stream returned by
			// CreateFLAP.
			System.IO.MemoryStream ms = cl.CreateFLAP(0x02);
			
			SNACAppend(ms, 0x15, 0x02);
			dalreNor.common.bindata.WriteWord(ms,0x0001);
			// The wrapper TLV of type 0x0001 carries uSNACSize bytes; the inner length that
			// follows excludes its own two bytes, so 22 becomes 20.
			dalreNor.common.bindata.WriteWord(ms, uSNACSize);
			
			dalreNor.common.bindata.WriteRWord(ms,(ushort)(uSNACSize - 2));

			// Convert.ToInt32 throws if loginUIN cannot be converted; the exception reaches
			// button_StartSearch, which logs it.
			uint dw = (uint)System.Convert.ToInt32(cl.loginUIN);
			dalreNor.common.bindata.WriteRDWord(ms, dw);

			dalreNor.common.bindata.WriteDWord(ms,0xD0070200);
			dalreNor.common.bindata.WriteWord(ms, 0x5F05);

      		// Each text block holds a type word, then RWord Length+3 (inner length word, text,
      		// terminator), then RWord Length+1 (text and terminator), the bytes and a 0. For "abc"
      		// the words are 6 and 4.
      		if(sCity != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0x9001);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sCity.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sCity.Length+1));
		 		WriteString(ms, sCity);
		 		ms.WriteByte(0x00);
			}

      		if(sState != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0x9A01);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sState.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sState.Length+1));
		 		WriteString(ms, sState);
		 		ms.WriteByte(0x00);
			}
			
     		if(sCompany != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0xAE01);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sCompany.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sCompany.Length+1));
		 		WriteString(ms, sCompany);
		 		ms.WriteByte(0x00);
			}

      		if(sDepartment != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0xB801);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sDepartment.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sDepartment.Length+1));
		 		WriteString(ms, sDepartment);
		 		ms.WriteByte(0x00);
			}

      		if(sPosition != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0xC201);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sPosition.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sPosition.Length+1));
		 		WriteString(ms, sPosition);
		 		ms.WriteByte(0x00);
			}      			

			// The 8 bytes written here match the +8 in the size sum; min and max go out as RWords.
			if(uMinAge > 0)
			{
				dalreNor.common.bindata.WriteWord(ms, 0x6801);
				dalreNor.common.bindata.WriteWord(ms,0x0400);
				dalreNor.common.bindata.WriteRWord(ms, uMinAge);
				dalreNor.common.bindata.WriteRWord(ms, uMaxAge);
			}

			// byteGender is the gender combo index, so 0 means no criterion and only 1 or 2 are
			// sent.
			if(byteGender > 0)
			{
				dalreNor.common.bindata.WriteWord(ms, 0x7C01);
				dalreNor.common.bindata.WriteWord(ms, 0x0100);
				ms.WriteByte(byteGender);
			}	

      		if(sFirstName != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0x4001);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sFirstName.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sFirstName.Length+1));
		 		WriteString(ms, sFirstName);
		 		ms.WriteByte(0x00);
			}

      		if(sLastName != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0x4A01);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sLastName.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sLastName.Length+1));
		 		WriteString(ms, sLastName);
		 		ms.WriteByte(0x00);
			}

      		if(sNickName != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0x5401);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sNickName.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sNickName.Length+1));
		 		WriteString(ms, sNickName);
		 		ms.WriteByte(0x00);
			}

      		if(sEMail != "")
			{
		 		dalreNor.common.bindata.WriteWord(ms, 0x5E01);
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sEMail.Length+3));
		 		dalreNor.common.bindata.WriteRWord(ms,(ushort)(sEMail.Length+1));
		 		WriteString(ms, sEMail);
		 		ms.WriteByte(0x00);
			}
			
			if(bOnlSearch)
			{
				dalreNor.common.bindata.WriteWord(ms, 0x3002);
				dalreNor.common.bindata.WriteWord(ms, 0x0100);
				ms.WriteByte(0x01);
			}

			// A size above 12 means at least one criterion was added; otherwise the built stream
			// is discarded unsent. Subscribing before PacketSend keeps an early reply from being
			// missed.
			if(uSNACSize > 12)
			{
				bInSearch = true;
				bFirst = true;
				cl.OnIncomingPacket += new dalreNorEvent(cl_OnIncomingPacket);

				cl.PacketSend(ms);
			}
			else
			{
				MessageBox.Show(Global.Config.GetLangValue("[plug.SearchEm]nothingsearch"));
			}


		}

		private void mSearchCancel_Click( object sender, EventArgs e )
		{
			// Only unhooks the reply handler, so later result packets are ignored; nothing is sent
			// to the server. Both the menu item and the tab button use this handler.
			if(bInSearch)
			{
				if(cl == null)
					return;
			
				cl.OnIncomingPacket -= new dalreNorEvent(cl_OnIncomingPacket);
				bInSearch = false;

				MessageBox.Show(Global.Config.GetLangValue("[plug.SearchEm]cancelsearch"));					
			}
		}

		private void NotifyQueue_OnAfterInitPlugins(object eventdata)
		{
			// Remove protocol notify from the queue to avoid repeated calls
			Global.NotifyQueue.OnAfterInitPlugins -= new dalreNorEvent(NotifyQueue_OnAfterInitPlugins);

			// Without an installed ICQ protocol, cl stays null and the menu is never built.
			object o = Global.InstalledProtocols["ICQ"];
			if(o == null)
				return;

			// The entry must be an IcqPlugin: the as-cast gives null otherwise, and reading ic
			// then throws.
			cl = (o as IcqPlugin).ic;

			this.CreateSearchEmMenu();
		}

		/// <summary>
		/// Processes the incoming packets.
		/// </summary>
		private void cl_OnIncomingPacket(object eventdata)
		{
			// eventdata must be a MemoryStream that starts at the SNAC header. The filter exits
			// rewind it to position 0 before returning.
			System.IO.MemoryStream ms = (System.IO.MemoryStream)eventdata;

			ms.Seek(0, SeekOrigin.Begin);
			ushort Fam = dalreNor.common.bindata.ReadWord(ms);
			ushort Typ = dalreNor.common.bindata.ReadWord(ms);
			// Skipping 6 bytes after family and subtype passes the rest of the 10-byte header laid
			// out as in SNACAppend.
			ms.Seek(6,SeekOrigin.Current);

			// Only family 0x15, subtype 0x03 passes; the request itself went out as 0x15/0x02.
			if(!(Fam == 0x15) | !(Typ == 0x03))
			  {
				ms.Seek(0, SeekOrigin.Begin);
				return;
			  }
			
			ushort CurrType = dalreNor.common.bindata.ReadWord(ms);		
			
			if(CurrType != 0x0001)
			{
				ms.Seek(0, SeekOrigin.Begin);
				return;
			}
			
			// Skips the wrapper's two length words, mirroring those written by StartSearch. The
			// 4-byte seek after them passes the UIN.
			dalreNor.common.bindata.ReadWord(ms);
			dalreNor.common.bindata.ReadWord(ms);

			ms.Seek(4, SeekOrigin.Current);
			ushort MetaType = dalreNor.common.bindata.ReadWord(ms);
			
			if(MetaType != 0xDA07)
			{
				ms.Seek(0, SeekOrigin.Begin);
				return;
			}

			dalreNor.common.bindata.ReadWord(ms);
			// ptype decides the branch: 0x01A4 is a result with more to come (the handler stays
			// subscribed), 0x01AE the last one.
			ushort ptype = dalreNor.common.bindata.ReadRWord(ms);

			if((bInSearch) & (ptype == 0x01A4))
			{				
				// GetBuffer indexes from the buffer start: SNAC 10 + TLV type, length and inner
				// length 6 + UIN 4 + two words 4 + ptype 2 = 26, the status byte right after
				// ptype. Any value other than 0x0A ends the search without a message.
				if((ms.GetBuffer())[26] != 0x0A)
				{
					bInSearch = false;
					if(cl == null)
						return;
			
					cl.OnIncomingPacket -= new dalreNorEvent(cl_OnIncomingPacket);
					return;
				}
				
				// After at least one record, an error status in the final packet is reported as a
				// cancel error, not as "not found".
				bFirst = false;

				// 29 is the status byte at 26 plus the 2 bytes after it; the UIN starts there.
				ms.Seek(29,SeekOrigin.Begin);
				ICQ_Search_Result res = new ICQ_Search_Result();

				res.sUserUIN = ReadRDWord(ms).ToString();

				// Each length word counts the 0 terminator, so one is subtracted and the
				// terminator is skipped after the text. A word of 4 reads "abc"; a word of 1 gives
				// an empty string.
				ushort uSize = (ushort)(dalreNor.common.bindata.ReadRWord(ms) - 1);
				
				res.sNickName = "";
				if(uSize != 0)
				{
					
					res.sNickName = ReadString(ms, uSize);
				}
				
				ms.Seek(1, SeekOrigin.Current);	
				
				uSize = (ushort)(dalreNor.common.bindata.ReadRWord(ms) - 1);
				res.sFirstName = "";
				if(uSize != 0)
            		res.sFirstName = ReadString(ms, uSize);

				ms.Seek(1, SeekOrigin.Current);	
				
				uSize = (ushort)(dalreNor.common.bindata.ReadRWord(ms) - 1);
				res.sLastName = "";
				if(uSize != 0)
					res.sLastName = ReadString(ms, uSize);

				ms.Seek(1, SeekOrigin.Current);	

				uSize = (ushort)(dalreNor.common.bindata.ReadRWord(ms) - 1);
				res.sEMail = "";
				if(uSize != 0)
					res.sEMail = ReadString(ms, uSize);

				ms.Seek(1, SeekOrigin.Current);	

				// Auth and gender are single bytes, status is a word. Values without a language
				// mapping stay as their number text; ReadByte gives -1 at the end of the stream.
				res.sAuthFlag = ms.ReadByte().ToString();
				switch(res.sAuthFlag)
				{
					case "0":
						res.sAuthFlag = Global.Config.GetLangValue("[plug.SearchEm]authflag1");
						break;
					case "1":
						res.sAuthFlag = Global.Config.GetLangValue("[plug.SearchEm]authflag2");
						break;
				}

				res.sOnStat = dalreNor.common.bindata.ReadRWord(ms).ToString();
				switch(res.sOnStat)
				{
					case "0":
						res.sOnStat = Global.Config.GetLangValue("[plug.SearchEm]status1");
						break;
					case "1":
						res.sOnStat = Global.Config.GetLangValue("[plug.SearchEm]status2");
						break;
					case "2":
						res.sOnStat = Global.Config.GetLangValue("[plug.SearchEm]status3");
						break;
				}					

				// Reply values 1 and 2 map to gender2 and gender3, the same labels the form offers
				// at combo indexes 1 and 2, which are the bytes sent.
				res.sGender = ms.ReadByte().ToString();
				switch(res.sGender)
				{
					case "0":
						res.sGender = Global.Config.GetLangValue("[plug.SearchEm]gender1");
						break;
					case "1":
						res.sGender = Global.Config.GetLangValue("[plug.SearchEm]gender2");
						break;
					case "2":
						res.sGender = Global.Config.GetLangValue("[plug.SearchEm]gender3");
						break;
				}

				res.sAge = dalreNor.common.bindata.ReadRWord(ms).ToString();

				// Rewound before the record is posted, as on the filter exits.
				ms.Seek(0, SeekOrigin.Begin);
				SendResults(res);

			}
			else if((bInSearch) & (ptype == 0x01AE))
			{	
				if(cl == null)
					return;

				// Unsubscribes before looking at the status, so the search ends whatever the last
				// packet holds. Message boxes here go through IcqPlugin.UIInvoke, unlike those in
				// StartSearch and mSearchCancel_Click, which run from clicks.
				cl.OnIncomingPacket -= new dalreNorEvent(cl_OnIncomingPacket);
				bInSearch = false;
				
				if(bFirst & !((ms.GetBuffer())[26] == 0x0A))
				{
					IcqPlugin.UIInvoke(delegate { MessageBox.Show(Global.Config.GetLangValue("[plug.SearchEm]notfound")); });
					return;
				}

				if((ms.GetBuffer())[26] != 0x0A)
				{
					IcqPlugin.UIInvoke(delegate { MessageBox.Show(Global.Config.GetLangValue("[plug.SearchEm]cancelerror")); });					
					return;
				}

				// Parses the same layout as the 0x01A4 branch; a change to the record format must
				// be made in both.
				ICQ_Search_Result res = new ICQ_Search_Result();
				ms.Seek(29,SeekOrigin.Begin);

				res.sUserUIN = ReadRDWord(ms).ToString();

				ushort uSize = (ushort)(dalreNor.common.bindata.ReadRWord(ms) - 1);
				
				res.sNickName = "";
				if(uSize != 0)
            		res.sNickName = ReadString(ms, uSize);
				
				ms.Seek(1, SeekOrigin.Current);	
				
				uSize = (ushort)(dalreNor.common.bindata.ReadRWord(ms) - 1);
				res.sFirstName = "";
				if(uSize != 0)
            		res.sFirstName = ReadString(ms, uSize);

				ms.Seek(1, SeekOrigin.Current);	
				
				uSize = (ushort)(dalreNor.common.bindata.ReadRWord(ms) - 1);
				res.sLastName = "";
				if(uSize != 0)
					res.sLastName = ReadString(ms, uSize);

				ms.Seek(1, SeekOrigin.Current);	

				uSize = (ushort)(dalreNor.common.bindata.ReadRWord(ms) - 1);
				res.sEMail = "";
				if(uSize != 0)
					res.sEMail = ReadString(ms, uSize);

				ms.Seek(1, SeekOrigin.Current);	
				
				
				res.sAuthFlag = ms.ReadByte().ToString();
				switch(res.sAuthFlag)
				{
					case "0":
						res.sAuthFlag = Global.Config.GetLangValue("[plug.SearchEm]authflag1");
						break;
					case "1":
						res.sAuthFlag = Global.Config.GetLangValue("[plug.SearchEm]authflag2");
						break;
				}
				
				res.sOnStat = dalreNor.common.bindata.ReadRWord(ms).ToString();
				switch(res.sOnStat)
				{
					case "0":
						res.sOnStat = Global.Config.GetLangValue("[plug.SearchEm]status1");
						break;
					case "1":
						res.sOnStat = Global.Config.GetLangValue("[plug.SearchEm]status2");
						break;
					case "2":
						res.sOnStat = Global.Config.GetLangValue("[plug.SearchEm]status3");
						break;
				}					

				res.sGender = ms.ReadByte().ToString();
				switch(res.sGender)
				{
					case "0":
						res.sGender = Global.Config.GetLangValue("[plug.SearchEm]gender1");
						break;
					case "1":
						res.sGender = Global.Config.GetLangValue("[plug.SearchEm]gender2");
						break;
					case "2":
						res.sGender = Global.Config.GetLangValue("[plug.SearchEm]gender3");
						break;
				}

				res.sAge = dalreNor.common.bindata.ReadRWord(ms).ToString();

				ms.Seek(0, SeekOrigin.Begin);
				SendResults(res);
				IcqPlugin.UIInvoke(delegate { MessageBox.Show(Global.Config.GetLangValue("[plug.SearchEm]searchcomplete")); });
			}
						
		}

		private void SendResults(ICQ_Search_Result res)
		{
			ContactItem ci;			
			
			// All results go to one contact with ID "1" and Proto "history", created on the first
			// result and reused afterwards.
			ci = Global.Contacts.Find("1", "history");

			if(ci == null)
			{
				ci = new ContactItem();
				ci.ID = "1";
				ci.DisplayName = Global.Config.GetLangValue("[plug.SearchEm]results_tab");
				ci.options["Proto"] = "history";

				Global.Contacts.Add(ci);
			}

			dalreNorMessage msg = new dalreNorMessage();
		
			msg.frommsg = ci;
			msg.DenyWriteToHistory = true; 
			msg.DenyProtocolSend = true;
			msg.direction = dalreNorMessageDirection.Incoming;

			// Empty fields are left out. Text from the server is HtmlEncoded because the message
			// carries <b> markup; auth, status, gender and age come from numbers or language
			// strings and are added as they are.
			msg.msgtext += "<b>UIN:</b> " + res.sUserUIN + "\r\n";
			
			if(res.sNickName != string.Empty)
				msg.msgtext += "<b>Nickname:</b> " + HtmlEncode(res.sNickName) + "\r\n";
			
			if(res.sFirstName != string.Empty)
				msg.msgtext += "<b>First:</b> " + HtmlEncode(res.sFirstName) + "\r\n";

			if(res.sLastName != string.Empty)
				msg.msgtext += "<b>Last:</b> " + HtmlEncode(res.sLastName) + "\r\n";
			
			if(res.sEMail != string.Empty)
				msg.msgtext += "<b>E-mail:</b> " + HtmlEncode(res.sEMail) + "\r\n";

			if(res.sAuthFlag != string.Empty)
				msg.msgtext += "<b>Auth:</b> " + res.sAuthFlag + "\r\n";

			if(res.sOnStat != string.Empty)
				msg.msgtext += "<b>Status:</b> " + res.sOnStat + "\r\n";

			if(res.sGender != string.Empty)
				msg.msgtext += "<b>Gender:</b> " + res.sGender + "\r\n";

			if(res.sAge != string.Empty)
				msg.msgtext += "<b>Age:</b> " + res.sAge + "\r\n";

			Global.NotifyQueue.onReceiveMessage(msg);

		}

		private static string HtmlEncode(string s)
		{
			if(s == null)
				return s;

			// "&" is replaced first so the entities added by the later replacements are not
			// encoded again. Example: "a<b&c" becomes "a&lt;b&amp;c". A null input is returned as
			// null.
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&#39;");
		}

		private void CreateSetParamsTab()
		{
			gsForm form;

			form = (gsForm)(Global.MainForm);
			
			// The tab is found by its Tag "Search tab". If it exists it is only selected, so
			// earlier entries survive and controls is not rebuilt.
			for(int i = 0; i < form.tabControl.Count; i++)
			{
				Object obj = form.tabControl.GetItem(i).Tag;

				if(obj == null)
					continue;

				if(obj.GetType() == typeof(string))
				{
					string TabID = (string)obj;

					if(TabID == "Search tab")
					{
						if(form.tabControl.SelectedIndex != i)
							form.tabControl.SelectedIndex = i;

						return;
					}
				}
			}

			fenlerenTabItem ti = form.tabControl.AddItem(Global.Config.GetLangValue("[plug.SearchEm]params_tab"), Color.LightSkyBlue);
			ti.Tag = "Search tab";

			// Hashtable.Add throws on a duplicate key, so the map is cleared before the new
			// controls are registered.
			controls.Clear();

			int multi;
			// In VGA mode every control's default height is doubled. top moves down one row at a
			// time by the height just used.
			multi = Global.Config.settings_vgamode ? 2 : 1;

			int top = 2;

			Label lb = new Label();
			ti.tabsheet.Controls.Add(lb);
			lb.Text = Global.Config.GetLangValue("[plug.SearchEm]nickname");
			lb.Top = top;
			lb.Left = 2;
			lb.Width = 100;
			lb.Height *= multi;

			TextBox tb = new TextBox();
			ti.tabsheet.Controls.Add(tb);
			controls.Add("nick", tb);
			tb.Top = top;
			tb.Left = lb.Left + lb.Width + 2;
			tb.Width = ti.tabsheet.ClientRectangle.Width - lb.Width - 6;
			tb.Height *= multi;

			top += tb.Height;

			lb = new Label();
			ti.tabsheet.Controls.Add(lb);
			lb.Text = Global.Config.GetLangValue("[plug.SearchEm]firstname");
			lb.Top = top;
			lb.Left = 2;
			lb.Width = ti.tabsheet.ClientRectangle.Width / 2 - 2;
			lb.Height *= multi;

			lb = new Label();
			ti.tabsheet.Controls.Add(lb);
			lb.Text = Global.Config.GetLangValue("[plug.SearchEm]lastname");
			lb.Top = top;
			lb.Left = 2 + ti.tabsheet.ClientRectangle.Width / 2;
			lb.Width = ti.tabsheet.ClientRectangle.Width / 2 - 2;
			lb.Height *= multi;

			top += lb.Height;
			
			tb = new TextBox();
			ti.tabsheet.Controls.Add(tb);
			controls.Add("firstname",tb);
			tb.Top = top;
			tb.Left = 2;
			tb.Width = ti.tabsheet.ClientRectangle.Width / 2 - 2;
			tb.Height *= multi;

			tb = new TextBox();
			ti.tabsheet.Controls.Add(tb);
			controls.Add("lastname",tb);
			tb.Top = top;
			tb.Left = ti.tabsheet.ClientRectangle.Width / 2 + 2;
			tb.Width = ti.tabsheet.ClientRectangle.Width / 2 - 4;
			tb.Height *= multi;

			top += tb.Height;
			
			lb = new Label();
			ti.tabsheet.Controls.Add(lb);
			lb.Text = Global.Config.GetLangValue("[plug.SearchEm]email");
			lb.Top = top;
			lb.Left = 2;
			lb.Width = ti.tabsheet.ClientRectangle.Width / 2 - 2;
			lb.Height *= multi;

			lb = new Label();
			ti.tabsheet.Controls.Add(lb);
			lb.Text = Global.Config.GetLangValue("[plug.SearchEm]city");
			lb.Top = top;
			lb.Left = 2 + ti.tabsheet.ClientRectangle.Width / 2;
			lb.Width = ti.tabsheet.ClientRectangle.Width / 2 - 2;
			lb.Height *= multi;

			top += lb.Height;
			
			tb = new TextBox();
			ti.tabsheet.Controls.Add(tb);
			controls.Add("email",tb);
			tb.Top = top;
			tb.Left = 2;
			tb.Width = ti.tabsheet.ClientRectangle.Width / 2 - 2;
			tb.Height *= multi;

			tb = new TextBox();
			ti.tabsheet.Controls.Add(tb);
			controls.Add("city",tb);
			tb.Top = top;
			tb.Left = ti.tabsheet.ClientRectangle.Width / 2 + 2;
			tb.Width = ti.tabsheet.ClientRectangle.Width / 2 - 4;
			tb.Height *= multi;

			top += tb.Height + 2;

			{
				// The row is split into thirds: gender label, right-aligned age label and age
				// combo. The next row holds the gender combo and the online check box.
				int columnWidth = ti.tabsheet.ClientRectangle.Width / 3;
			
				lb = new Label();
				ti.tabsheet.Controls.Add(lb);
				lb.Text = Global.Config.GetLangValue("[plug.SearchEm]gender");
				lb.Top = top;
				lb.Left = 2 ;
				lb.Width = columnWidth - 2;
				lb.Height *= multi;

				lb = new Label();
				ti.tabsheet.Controls.Add(lb);
				lb.TextAlign = ContentAlignment.TopRight;
				lb.Text = Global.Config.GetLangValue("[plug.SearchEm]age");
				lb.Top = top;
				lb.Left = 2 + columnWidth;
				lb.Width = columnWidth - 2;
				lb.Height *= multi;

				ComboBox cb; 
				cb = new ComboBox();
				ti.tabsheet.Controls.Add(cb);
				controls.Add("age",cb);
				cb.Top = top;
				cb.Left = 2 + columnWidth * 2;
				cb.Width = columnWidth - 4;
				cb.Height *= multi;	
				// The order of these ranges must match the index cases in button_StartSearch,
				// which turns them into min and max ages.
				cb.Items.Add("");
				cb.Items.Add("13 - 17");
				cb.Items.Add("18 - 22");
				cb.Items.Add("23 - 29");
				cb.Items.Add("30 - 39");
				cb.Items.Add("40 - 49");
				cb.Items.Add("50 - 59");
				cb.Items.Add("60 - ∞");
				cb.SelectedIndex = 0;

				top += tb.Height;

				columnWidth = ti.tabsheet.ClientRectangle.Width / 3;

				cb = new ComboBox();
				ti.tabsheet.Controls.Add(cb);
				controls.Add("gender",cb);
				cb.Top = top;
				cb.Left = 2;
				cb.Width = columnWidth - 2;
				cb.Height *= multi;	
				cb.Items.Add("");
				cb.Items.Add(Global.Config.GetLangValue("[plug.SearchEm]gender2"));
				cb.Items.Add(Global.Config.GetLangValue("[plug.SearchEm]gender3"));
				cb.SelectedIndex = 0;
				
				CheckBox chb = new CheckBox();
				ti.tabsheet.Controls.Add(chb);
				controls.Add("onlsearch",chb);
				chb.Top = top;
				chb.Left = ti.tabsheet.ClientRectangle.Width / 2 - 3;
				chb.Width = ti.tabsheet.ClientRectangle.Width / 2 + 1;
				chb.Height *= multi;	
				chb.Text = Global.Config.GetLangValue("[plug.SearchEm]onlyonline");

				top += chb.Height + 2;

				columnWidth = ti.tabsheet.ClientRectangle.Width / 2;

				Button btn = new Button();
				ti.tabsheet.Controls.Add(btn);
				btn.Text = Global.Config.GetLangValue("[plug.SearchEm]item1");
				btn.Top = top;
				btn.Left = 2;
				btn.Width = columnWidth - 2;
				btn.Height *= multi;	
				btn.Click += new EventHandler(this.button_StartSearch);

				btn = new Button();
				ti.tabsheet.Controls.Add(btn);
				btn.Text = Global.Config.GetLangValue("[plug.SearchEm]item2");
				btn.Top = top;
				btn.Left = 2 + columnWidth;
				btn.Width = columnWidth - 4;
				btn.Height *= multi;	
				btn.Click += new EventHandler(this.mSearchCancel_Click);

				// The new tab is the last item, so selecting Count - 1 brings it to the front.
				form.tabControl.SelectedIndex = form.tabControl.Count - 1;
			}

		}

		/// <summary>
		/// Handles the Click event of the button_StartSearch control.
		/// </summary>
		/// <remarks>Sends search request.</remarks>
		private void button_StartSearch( object sender, EventArgs args )
		{

			// Any exception while reading the controls or building and sending the request is
			// logged, not shown.
			try
			{
				//
				// build the search parameter structure
				//
				ICQ_Search_Params sparam = new ICQ_Search_Params();
				TextBox tb;
			
				tb = (TextBox)controls["nick"];
				// A key missing from controls leaves that field of sparam unset.
				if(tb != null)
					sparam.snickname = tb.Text;
				
				tb = (TextBox)controls["firstname"];
				if(tb != null)
					sparam.sfirstname = tb.Text;
				
				tb = (TextBox)controls["lastname"];
				if(tb != null)
					sparam.slastname = tb.Text;
				
				tb = (TextBox)controls["email"];
				if(tb != null)
					sparam.semail = tb.Text;
				
				tb = (TextBox)controls["city"];
				if(tb != null)
					sparam.scity = tb.Text;
				
				ComboBox cb = (ComboBox)controls["age"];
				if(cb != null)
				{
					switch(cb.SelectedIndex)
					{
						// Index 0 yields minimum 0, which StartSearch treats as no age criterion.
						// The open-ended range uses 10000 as its maximum.
						case 0:
							sparam.uminage = 0;
							sparam.umaxage = 0;
							break;
						case 1:
							sparam.uminage = 13;
							sparam.umaxage = 17;
							break;			
						case 2:
							sparam.uminage = 18;
							sparam.umaxage = 22;
							break;			
						case 3:
							sparam.uminage = 23;
							sparam.umaxage = 29;
							break;			
						case 4:
							sparam.uminage = 30;
							sparam.umaxage = 39;
							break;			
						case 5:
							sparam.uminage = 40;
							sparam.umaxage = 49;
							break;			
						case 6:
							sparam.uminage = 50;
							sparam.umaxage = 59;
							break;			
						case 7:
							sparam.uminage = 60;
							sparam.umaxage = 10000;
							break;
					}
				}
				
				cb = (ComboBox)controls["gender"];
				if(cb != null)
					sparam.bytegender = (byte)cb.SelectedIndex;

				CheckBox cbox = (CheckBox)controls["onlsearch"];
				if(cbox != null)
					sparam.bonlsearch = cbox.Checked;

				StartSearch(sparam);
			}
			catch(Exception ex)
			{
				Global.Config.ALog(ex.Message);
			}

		}


	}
}
