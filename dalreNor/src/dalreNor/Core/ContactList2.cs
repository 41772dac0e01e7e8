/*
 * Keeps the contact list in a Hashtable keyed by each contact's FullID. It loads and saves the
 * list as a UTF-16 text file and builds the roster tree from it. Load(filename) replaces the table
 * from the file, and falls back to the older semicolon format through LoadOldContactsFromFile and
 * ConvertFromOld when the header line is missing. Load(tree,...) then turns the table into group
 * and contact nodes, rebuilds Groups, and calls SetAdditionalIcons to choose each node's three
 * image indices. The "interface" entry on each contact holds its tree-node data and is carried
 * over when the file is reloaded.
 */
using System;
using System.Collections;
using Microsoft.WindowsCE.Forms;
using System.Windows.Forms;
using System.IO;
using dalreNor.Controls;
using dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using Microsoft.Win32;
using System.Text;

namespace dalreNor.Core {
	public class ContactList2: IEnumerable {
		private Hashtable contacts=new Hashtable();
		private Hashtable groups=new Hashtable();

		public Hashtable Items {
			get { return contacts; }
		}

		public System.Collections.Hashtable Groups {
			get { return groups; }
		}
		
		/// <summary>
		/// Only contacts are cleared; Groups is rebuilt by Load(tree,...).
		/// </summary>
		public void Clear() {
			contacts.Clear(); 
		}

		public int Count { 
			get { return contacts.Count; }
		}

		
		public ContactItem Find(string id, string protocol) {
			object c=contacts[protocol + "\\" + id];
			if (c!=null) {
				return (ContactItem)c;
			}
			return null;
		}
		public ContactItem Find(string id,dalreNorProtocolPlugin owner) {
			return this.Find(id,owner.GetProtocolID());
		}
		public ContactItem Find(string fullid) {
			object c=contacts[fullid];
			if (c!=null) {
				return (ContactItem) c;
			}
			return null;
		}
		public void Add(ContactItem item) {
			contacts.Add(item.FullID,item);
		}
		public ContactItem Add(string id,string displayname, dalreNorProtocolPlugin owner,bool auto) {
			ContactItem nitem=new ContactItem();
			nitem.DisplayName=displayname;
			nitem.owner=owner;
			nitem.options["Proto"]=owner.GetProtocolID();
			nitem.ID=id.ToLower();
			nitem.options["AutoAdded"]=auto.ToString();
			this.Add(nitem);
			return nitem;
		}
		public void Remove(ContactItem item) {
			contacts.Remove(item.FullID);
		}
		/// <summary>
		/// Every contact of that protocol also has its extended status cleared, so stale xStatus
		/// icons disappear.
		/// </summary>
		public void SetStatus(string protocol,dalreNorProtocolStatus status) {
			foreach(ContactItem item in contacts.Values) {
				if (item.owner!=null && item.owner.GetProtocolID()==protocol) {
					item.status=status;
					item.nsave["xStatus"]=string.Empty;
				}
			}
		}
		/// <summary>
		/// The old table is kept only so that each reloaded contact can take over its previous
		/// "interface" entry. If the file cannot be opened, the list is left empty.
		/// </summary>
		public void Load(string filename) {
			Hashtable oldcontacts=(Hashtable)contacts.Clone();
			contacts.Clear();
			FileStream fs=null;
			try {
				fs=new FileStream(filename,FileMode.Open,FileAccess.Read);
			} catch {
				return;
			}

			byte[] fr=new byte[fs.Length];
			fs.Read(fr,0,fr.Length);
			fs.Close();
			if (fr.Length<2) return;
			// The first two bytes, the byte-order mark written by Save, are skipped. CRLF is
			// normalised so that splitting on CR alone works for either line ending.
			string str=System.Text.Encoding.Unicode.GetString(fr,2,fr.Length-2);
			str=str.Replace("\r\n","\r");
			string[] strs=str.Split('\r');
			if (strs.Length>0) {
				if (strs[0]!="dalreNor CDB v.2") {
					Hashtable oldcontacts1=this.LoadOldContactsFromFile(filename);
					if (oldcontacts1!=null) this.ConvertFromOld(oldcontacts1);
					return;
				}
			}
			foreach(string sstr in strs) {
				if (sstr!=string.Empty && sstr!="dalreNor CDB v.2") {
					ContactItem citem=new ContactItem();
					citem.options.LoadFromString(sstr);
					citem.ID=citem.options["ID"].ToLower();
					citem.DisplayName=citem.options["DisplayName"];
					citem.owner=(dalreNorProtocolPlugin) dalreNor.Core.Global.InstalledProtocols[citem.options["Proto"]];
					// Remove before Add means that a later line with the same FullID replaces an
					// earlier one instead of throwing.
					contacts.Remove(citem.FullID);
					contacts.Add(citem.FullID,citem);
					ContactItem citem_old=(ContactItem)oldcontacts[citem.FullID];
					if (citem_old!=null) {
						citem["interface"]=citem_old["interface"];
					}
				}
			}
		}
		public void Save(string filename,bool SaveAutoAdded) { 
			string str=string.Empty;
			foreach(ContactItem citem in contacts.Values) {
				// A contact is written unless it has DenySave set. Auto-added contacts are written
				// only when SaveAutoAdded is true.
				if (!citem.options.AsBool("DenySave") && (citem.options.AsBool("AutoAdded") && SaveAutoAdded || !citem.options.AsBool("AutoAdded"))) {
					citem.options["ID"]=citem.ID;
					if (citem.owner!=null) {
						citem.options["Proto"]=citem.owner.GetProtocolID();
					}
					citem.options["DisplayName"]=citem.DisplayName;
					str+=citem.options.ToString() + "\r";
				}
			}
			{
				FileStream fs=new FileStream(filename,FileMode.Create,FileAccess.Write);
				// The leading space is two bytes in UTF-16 and is overwritten with FF FE. That
				// leaves "dalreNor CDB v.2" as the first line, which Load checks.
				str=" dalreNor CDB v.2\r" + str;
				byte[] fw=System.Text.Encoding.Unicode.GetBytes(str);
				fw[0]=0xff;
				fw[1]=0xfe;
				try {
					fs.Write(fw,0,fw.Length);
				} finally {
					fs.Close();
				}
			}
			return;
		}
		private Hashtable LoadOldContactsFromFile(string filename) {
			string s=null;
			System.IO.StreamReader f=null;
			try {
				// The old format is read in the configured code page, one contact per line, with
				// ';'-separated fields: group, uin, nickname, group tag, then the optional
				// invisible flag, ID, protocol and phone number.
				f = new System.IO.StreamReader(filename,System.Text.Encoding.GetEncoding(Global.Config.settings_codepage));
				s = f.ReadLine();
			} catch {
				return null;
			}

			Hashtable result=new Hashtable();
			string[] data = null;
			while (s != null) {
				if (s!="") {
					data = s.Split(';');
					try
					{
						// A line with a single field is skipped. A line missing the nickname or
						// group tag, with unparsable numbers, or repeating a uin already added,
						// throws inside the try and is dropped.
						if (data.Length > 1)
						{
							ContactItem1 item=new ContactItem1();
							item.group = data[0];
							item.nickname = data[2];
							item.uin = data[1];
							// An '@' in the uin marks the contact as JABBER, and "@icq" also sets
							// the ICQ icon prefix. Field 6 overrides the protocol when present.
							if (item.uin.IndexOf("@")!=-1) {
								item.pID="JABBER";
								if (item.uin.IndexOf("@icq")!=-1) {
									item.icoPrefix="ICQ";
								}
							}
							item.grouptag = Convert.ToUInt64(data[3]);
							if (data.Length >= 5)
							{
								item.invList = data[4]=="1";
							}
							if (data.Length >= 6)
							{
								item.ID = (ulong)Convert.ToInt64(data[5]);
							}
							if (data.Length>=7) {
								item.pID=data[6];
							}
							if (data.Length>=8) {
								item.PhoneNumber=data[7];
							}
							// The global maximum contact ID is raised to cover both the item ID
							// and the group tag.
							if (item.ID>Global.Config.settings_max_contact_id) {
								Global.Config.settings_max_contact_id=item.ID;
							}
							if (item.grouptag>Global.Config.settings_max_contact_id) {
								Global.Config.settings_max_contact_id=item.grouptag;
							}
							item.status=dalreNorProtocolStatus.Offline;
							result.Add(data[1],item);
						}
					}
					catch
					{
					}
				}
				s = f.ReadLine();
			}
			f.Close();
			return result;
		}
		/// <summary>
		/// Refresh is locked for the rebuild and refreshed once at the end. With
		/// interface_disablegroups true (the default), no group nodes are created, so every contact
		/// goes to the tree root.
		/// </summary>
		public void Load(fenlerenViewTree tree,bool HideOffline,bool SetFocusAfterAdd) { 
            tree.LockRefresh = true;
			bool ShowIcq=Global.Config.ReadBoolValue("interface_show_clientico",false);
			bool ShowxStatus=Global.Config.ReadBoolValue("interface_show_xstatus",true);
			bool DisableXStatus=Global.Config.ReadBoolValue("interface_override_status_by_xstatus",false);
			bool XStatusAndClient=Global.Config.ReadBoolValue("interface_show_xstatus_and_client",false);
			bool DisableGroups=Global.Config.ReadBoolValue("interface_disablegroups",true);
			tree.Nodes.Clear();
			this.Groups.Clear();
			GroupNode currentgroup=null;
			foreach(ContactItem citem in this.contacts.Values) {
				if (citem.owner!=null) {
					currentgroup=null;
					// The group node is created the first time its name is seen and reused for
					// later contacts. Its Tag is the first contact that carries that group name.
					if (citem.options["GroupName"]!="") {
						currentgroup=(GroupNode) this.Groups[citem.options["GroupName"]];
						if (!DisableGroups && currentgroup==null) {
							currentgroup=new GroupNode();
							currentgroup.Text=citem.options["GroupName"];
							currentgroup.tn=new fenlerenViewTreeNode();
							currentgroup.tn.Text="<b>"+citem.options["GroupName"]+"</b>";
							currentgroup.tn.IsGroup=true;
							currentgroup.tn.Visible=true;
							currentgroup.tn.ImageIndex=0;
							currentgroup.gtag=(ulong)citem.options.AsInt("ServerGrpID");
							currentgroup.tn.Tag=citem;
							currentgroup.Key=citem.options["GroupName"];
							tree.Nodes.Add(currentgroup.tn);
							this.Groups.Add(citem.options["GroupName"],currentgroup);
						}
					}
					// Contacts with any IsGroupRecord value only serve to create the group and get
					// no node of their own.
					if (citem.options["IsGroupRecord"]==string.Empty) {
						fenlerenViewTreeNode node=new fenlerenViewTreeNode();

						// This index is provisional; SetAdditionalIcons at the end of this block
						// overwrites ImageIndex.
						node.ImageIndex=citem.ImageIndex+(int)citem.status;
						
						node.Tag=citem;
						node.Text=citem.DisplayName;
						
						if (HideOffline) {
							if (citem.status==dalreNorProtocolStatus.Offline) node.Visible=false;
							else node.Visible=true;
						} else {
							node.Visible=true;
						}
						// The existing interface object is reused when present, so its data
						// survives the rebuild; only node, group and visibility are refreshed.
						ContactIFace ci=(ContactIFace)citem["interface"];
						if (ci==null) {
							ci=new ContactIFace();
						}
						if (currentgroup!=null) {
							currentgroup.tn.Add(node);
							ci.group=currentgroup.tn;
							ci.group_node=currentgroup;
							if (citem.status!=dalreNorProtocolStatus.Offline)
								ci.group_node.Online=ci.group_node.Online+1;
							currentgroup.Total=currentgroup.Total+1;
						} else {
							tree.Nodes.Add(node);
						}
						ci.node=node;
						ci.Visible=node.Visible;
						citem["interface"]=ci;

						// When BeforeText, with the marker taken out, is empty, the marker
						// replaces it; otherwise it is appended after a space.
						if (citem.options["AuthRequired"]==true.ToString()) {
							string beftext=ci.node.BeforeText;
							//Наводим порядок
							beftext=beftext.Replace("*IMG14,6","");
							//Добавляем иконку
							if (beftext==string.Empty) {
								ci.node.BeforeText="*IMG14,6";
							} else {
								ci.node.BeforeText=ci.node.BeforeText+" *IMG14,6";
							}
						}
						this.SetAdditionalIcons(node,citem,new bool[] {XStatusAndClient,ShowIcq,ShowxStatus,DisableXStatus});
					}
				}
			}

			bool ShowCounters=Global.Config.ReadBoolValue("interface_showcounters",true);
			bool CollapseGroups=Global.Config.ReadBoolValue("interface_collapse_groups",true);
			foreach(GroupNode group in this.Groups.Values) {
				group.tn.Collapsed=CollapseGroups;
				if (ShowCounters) {
					// Counters are rendered as "(online/total)". For example, 3 online contacts
					// out of 10 give "<b>Friends</b> (3/10)".
					group.tn.Text="<b>"+group.Text+"</b>"+String.Format(" ({0}/{1})",group.Online,group.Total);
				}
			}
			
			tree.LockRefresh=false;
			tree.ForceRefreshItems();
			if (SetFocusAfterAdd) tree.Focus();
		}

		/// <summary>
		/// options follows the order used by Load: show xStatus and client together, show client
		/// icon, show xStatus, and let xStatus replace status. The status index is the protocol's
		/// configured offset (default 16) plus the status value. IPrefix selects another offset
		/// when set, so status value 2 with the default gives 18.
		/// </summary>
		public void SetAdditionalIcons(fenlerenViewTreeNode node,ContactItem ci,bool[] options) {
            int statusOffset = Convert.ToInt32(Global.Config.ReadConfigValue("interface_status_" + ci.options["Proto"] + "_offset", "16"));
			if (ci.options["IPrefix"]!=string.Empty) {
				statusOffset=Convert.ToInt32(Global.Config.ReadConfigValue("interface_status_" + ci.options["IPrefix"] + "_offset", "16"));
			}
			int client=-1;
			int xstatus=-1;
			int status=statusOffset + (int)ci.status;
			int StatusIndex=-1;
			int ClientIndex=-1;
			int XStatusIndex=-1;
			string cID=ci.options["ClientID"];
			// Client icons are looked up only for contacts that are not offline. An unknown
			// ClientID leaves client at -1, which means no icon.
			if (ci.status!=dalreNorProtocolStatus.Offline) {
				if (cID=="dalreNor") {
					client=48;
				} else if (cID=="Miranda") {
					client=49;
				} else if (cID=="R&Q") {
					client=51;
				} else if (cID=="AndRQ") {
					client=54;
				} else if (cID=="QIP 2005") {
					client=50;
				} else if (cID=="Jimm") {
					client=53;
				} else if (cID=="INLUX") {
					client=55;
				} else if (cID=="ANASTASIJA") {
					client=56;
				} else if (cID=="QIP INFIUM") {
					client=57;
				} else if (cID=="MICQ2") {
					client=58;
				} else if (cID=="ICQ6") {
					client=59;
				} else if (cID=="QIP Symbian") {
					client=63;
				} else if (cID=="Trillian") {
					client=60;
				} else if (cID=="VmICQ") {
					client=61;
				} else if (cID=="MIP") {
					client=62;
				} else if (cID=="bombus") {
					client=144;
				} else if (cID=="bombus-ng") { 
					client=146;
				} else if (cID=="bombusmod") { 
					client=145;
				} else if (cID=="pidgin") { 
					client=148;
				} else if (cID=="gabber") { 
					client=160;
				} else if (cID=="gossip") {
					client=160;
				} else if (cID=="gaim") { 
					client=150;
				} else if (cID=="gajim") { 
					client=149;
				} else if (cID=="jajc") { 
					client=160;
				} else if (cID=="kopete") { 
					client=160;
				} else if (cID=="pandion") { 
					client=160;
				} else if (cID=="tkabber") { 
					client=153;
				} else if (cID=="psi") { 
					client=147;
				} else if (cID=="google") { 
					client=151;
				} else if (cID=="gmail") { 
					client=152;
				} else if (cID=="Smaper") { 
					client=208;
				} else if (cID=="AgentWM") { 
					client=113;
				}
			}
			// The extended status icon is 64 plus the first ';' field, so "5;..." gives 69.
			if (ci.nsave["xStatus"]!=string.Empty) {
				int Offset=64;
				string xS=ci.nsave["xStatus"];
				string[] s2=xS.Split(';');
				int ostatus=Convert.ToInt32(s2[0]);
				xstatus=Offset + ostatus;
			}
			// Only this branch fills the third image slot. The other branches put either xStatus
			// or the client icon in the second slot.
			if (options[0]) {
				StatusIndex=status;
				if (options[2]) {
					XStatusIndex=xstatus;
				}
				if (options[1]) {
					ClientIndex=client;
				}
			} else if (options[3]) {
				//Задействован запрет использования *
				if (options[2]) {
					//Задействован вывод XStatus
					if (xstatus!=-1) {
						StatusIndex=xstatus;
					} else {
						StatusIndex=status;
					}
					if (options[1] && client!=-1) {
						XStatusIndex=client;
					}
				} else {
					//Выбирается только client icon
					StatusIndex=status;
					if (options[1] && client!=-1) {
						XStatusIndex=client;
					}
				}
			} else {
				//Элементы выводятся одновременно без запрета
				StatusIndex=status;
				if (options[2]) {
					//Отображается XSTATUS
					if (xstatus!=-1) {
						XStatusIndex=xstatus;
					} else if (options[1]) {
						XStatusIndex=client;
					}
				} else {
					//Иначе поиск client
					if (options[1] && client!=-1) XStatusIndex=client;
				}
			}
			node.ImageIndex=StatusIndex;
			node.SecondImageIndex=XStatusIndex;
			node.ThirdImageIndex=ClientIndex;
		}


		/// <summary>
		/// Loads the skin's interface icons (INTF_*, file INTF_QVGA.icons or INTF_VGA.icons) into
		/// Global.Images and gives its image list, which the Standart toolbar draws from.
		/// </summary>
		public System.Windows.Forms.ImageList LoadImages() {
			// Icons are 32 pixels in VGA mode and 16 otherwise. A load failure is only logged, and
			// the image list is still returned.
			int size=Global.Config.settings_vgamode ? 32 : 16;
			Global.Images.ImageList.ImageSize=new System.Drawing.Size(size,size);
			try {
				Global.Config.SkinData.LoadIcons("INTF","");
			} catch (Exception ex) {
				Global.Config.Log("interface icons: "+ex.Message);
			}
			return Global.Images.ImageList;
		}

		/// <summary>
		/// A new, empty group node in the same form as Load builds them.
		/// </summary>
		public GroupNode AddNewGroup(string name,ulong gtag) {
			GroupNode group=new GroupNode();
			group.Text=name;
			group.Key=name;
			group.gtag=gtag;
			group.tn=new fenlerenViewTreeNode();
			group.tn.Text="<b>"+name+"</b>";
			group.tn.IsGroup=true;
			group.tn.Visible=true;
			group.tn.ImageIndex=0;
			group.tn.Tag=group;
			return group;
		}

	    /// <summary>
	    /// Enumerates the Hashtable directly, so items are DictionaryEntry pairs rather than
	    /// ContactItem.
	    /// </summary>
	    public IEnumerator GetEnumerator() {
			return contacts.GetEnumerator();
		}

		private void ConvertFromOld(Hashtable items) {
			contacts.Clear();
			foreach (ContactItem1 item in items.Values) {
				ContactItem newitem=new ContactItem();
				// When the protocol is not installed, the raw old protocol name is kept in Proto
				// and owner stays null. Load(tree,...) skips contacts without an owner.
				newitem.owner=(dalreNorProtocolPlugin) dalreNor.Core.Global.InstalledProtocols[item.pID];
				if (newitem.owner==null) {
					newitem.options["Proto"]=item.pID;
				} else newitem.options["Proto"]=newitem.owner.GetProtocolID();
				newitem.DisplayName=item.nickname;
				newitem.ID=item.uin.ToLower();
				newitem.options["PhoneNumber"]=item.PhoneNumber;
				if (item.AutoAdded) {
					newitem.options["AutoAdded"]=string.Empty;
				}
				if (item.invList) {
					newitem.nsave["InvList"]=string.Empty;
				}
				newitem.options["IPrefix"]=item.icoPrefix;
				newitem.options["GroupName"]=item.group;
				contacts.Add(newitem.options["Proto"] + "\\" + newitem.ID,newitem);
			}
		}
	}
}
