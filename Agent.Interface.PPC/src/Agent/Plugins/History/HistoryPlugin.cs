/*
 * Records chat messages per contact in a text file with a companion index file in the configured
 * history folder, and replays the newest entries into a contact's dialog when it is created. Start
 * subscribes to the notify queue's dialog-created, incoming and outgoing events, reads the
 * settings and, on first run, builds a history submenu under the info toolbar button. Message
 * events flow into LogMess, which appends a timestamped line and an index record. Dialog creation
 * and the "load all" menu item flow into LoadHistoryIntoDialog, which feeds stored lines back
 * through the notify queue. The other menu items open the file in an external program or delete
 * chosen sets of history files. The config members expose the settings and re-read them.
 */
using System;
using System.IO;
using System.Text;
using dalreNor.Controls;
using fenlerenView = dalreNor.Controls.fenlerenView;
using dalreNor.Core;
using dalreNor.common;
using System.Windows.Forms;
using System.ComponentModel;

namespace Agent.Plugins.History
{
	/// <summary>
	/// File names for a contact come from ReplaceProhibitedSymbols applied to its ID, with ".txt"
	/// for messages and ".idx" for the index. Every method here builds the same names, so the
	/// escaping must stay identical everywhere.
	/// </summary>
	public class HistoryPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
	{
		/// <summary>
		/// Snapshot of the UTF-8 setting taken in StartConfig; ReadConfig compares against it to
		/// decide whether to show the encoding warning.
		/// </summary>
		private bool wasUTF8;
		/// <summary>
		/// How many of the newest stored lines are replayed when a contact dialog is created.
		/// </summary>
		private int _msgcount = 10;
		private bool _load = true;
		private bool _write = true;
		private dalreNor.Controls.GSMenuItem itemopenwith;
		/// <summary>
		/// Stays true after a Start on "MSP", because that path returns before clearing it, so the
		/// check is repeated on every Start there.
		/// </summary>
		private bool _firstrun = true;
		/// <summary>
		/// Lowercase substring filter set only while load_all_history_click runs;
		/// LoadHistoryIntoDialog skips lines whose text lacks it, and it is reset to empty
		/// afterwards.
		/// </summary>
		private string _prefilter = String.Empty;

		public HistoryPlugin()
		{
		}

		public void Start()
		{
			// Stop removes these with newly created delegates, which works because delegates for
			// the same target and method compare equal.
			Global.NotifyQueue.OnAfterCreateContactDialog+=new dalreNorEvent(NotifyQueue_OnAfterCreateContactDialog);
			Global.NotifyQueue.OnReceiveMessage+=new dalreNorEvent(NotifyQueue_OnReceiveMessage);
			Global.NotifyQueue.OnOutgoingMessage+=new dalreNorEvent(NotifyQueue_OnOutgoingMessage);
			// The current field values serve as defaults, so the first Start falls back to the
			// field initializers when a key is missing.
			_load = Global.Config.ReadBoolValue("history_loadlastmsg",_load);
			_write = Global.Config.ReadBoolValue("history_writehistory",_write);
			_msgcount = Global.Config.ReadIntValue("history_loadlastmsgcount",_msgcount);

			if (_firstrun == true)
			{
				if (Global.RunningDevice == "MSP")
				{
					return;
				}
				// Every button with function INTF_INFO gets its own submenu, and itemopenwith ends
				// up pointing at the last one built.
				foreach(fenlerenToolbarButton tb in Global.MainToolBar.Items)
				{
					if (tb.FunctionName == "INTF_INFO")
					{
						System.Windows.Forms.Menu.MenuItemCollection mc = tb.DropDownMenu.MenuItems;
						// A separator is added only when the drop-down holds exactly five items
						// before this plugin's entries.
						if (mc.Count == 5)
						{
							//add hypen
							GSMenuItem miH = new GSMenuItem();
							miH.Text = "-";
							tb.DropDownMenu.MenuItems.Add(miH);
						}
						GSMenuItem mi = new GSMenuItem();
						mi.Text=Global.Config.GetLangValue("[plug.hist]sect");
						mi.Tag = 0;
						tb.DropDownMenu.MenuItems.Add(mi);
						GSMenuItem mi2 = new GSMenuItem();
						mi2.Text=Global.Config.GetLangValue("[plug.hist]load_all_history");
						mi2.Tag = 0;
						mi2.Click+=new EventHandler(load_all_history_click);
						mi.MenuItems.Add(mi2);

						itemopenwith = new GSMenuItem();
						itemopenwith.Text=Global.Config.GetLangValue("[plug.hist]open_with");
						itemopenwith.Click+=new EventHandler(open_with_click);
						mi.MenuItems.Add(itemopenwith);

						// mi2 is reused as the parent for the delete commands; it has no click
						// handler of its own.
						mi2 = new GSMenuItem();
						mi2.Text=Global.Config.GetLangValue("[plug.hist]delete_history");
						mi.MenuItems.Add(mi2);
						GSMenuItem mi3 = new GSMenuItem();
						mi3.Text=Global.Config.GetLangValue("[plug.hist]delete_this");
						mi3.Click+=new EventHandler(delete_this_click);
						mi2.MenuItems.Add(mi3);
						mi3 = new GSMenuItem();
						mi3.Text=Global.Config.GetLangValue("[plug.hist]delete_except_this");
						mi3.Click+=new EventHandler(delete_except_this_click);
						mi2.MenuItems.Add(mi3);
						mi3 = new GSMenuItem();
						mi3.Text=Global.Config.GetLangValue("[plug.hist]delete_all");
						mi3.Click+=new EventHandler(delete_all_click);
						mi2.MenuItems.Add(mi3);
						// mi3 is reused as a nested submenu for the two prefix-based deletes.
						mi3 = new GSMenuItem();
						mi3.Text=Global.Config.GetLangValue("[plug.hist]delete_othervar");
						mi2.MenuItems.Add(mi3);
						GSMenuItem mi4 = new GSMenuItem();
						mi4.Text=Global.Config.GetLangValue("[plug.hist]delete_startw_this");
						mi4.Click+=new EventHandler(delete_startw_this_click);
						mi3.MenuItems.Add(mi4);
						mi4 = new GSMenuItem();
						mi4.Text=Global.Config.GetLangValue("[plug.hist]delete_except_startw_this");
						mi4.Click+=new EventHandler(delete_except_startw_this_click);
						mi3.MenuItems.Add(mi4);
					}
				}
				// Clearing the flag here keeps a later Start, after Stop, from adding the submenu
				// a second time, since Stop leaves the menu items in place.
				_firstrun = false;
			}
			// Without the info button's menu there is no open-with item to label.
			if (itemopenwith == null) return;
			// The label uses the program's file name without its last extension: the text after
			// the last backslash, or after the last slash if there is no backslash. For example,
			// "\Windows\viewer.exe" gives "viewer".
			string itemtext = Global.Config.ReadConfigValue("history_openwith","");
			if (itemtext != "")
			{
				int i = itemtext.LastIndexOf("\\");
				if (i < 0)
				{
					i = itemtext.LastIndexOf("/");
				}
				string extname = itemtext.Substring(i+1);
				int j = extname.LastIndexOf(".");
				if (j >= 0)
				{
					extname = extname.Substring(0,j);
				}
				itemopenwith.Text=Global.Config.GetLangValue("[plug.hist]open_with") + " " + extname;
			}
			else
			{
				itemopenwith.Text=Global.Config.GetLangValue("[plug.hist]open_with");
			}
		}

		/// <summary>
		/// Commands are ignored and null is always returned.
		/// </summary>
		public object ProcessCommand(object command)
		{
			return null;
		}

		public void Stop()
		{
			Global.NotifyQueue.OnAfterCreateContactDialog-=new dalreNorEvent(NotifyQueue_OnAfterCreateContactDialog);
			Global.NotifyQueue.OnReceiveMessage-=new dalreNorEvent(NotifyQueue_OnReceiveMessage);
			Global.NotifyQueue.OnOutgoingMessage-=new dalreNorEvent(NotifyQueue_OnOutgoingMessage);
		}

		public string Name()
		{
			return "History save/load rev. 22.01.2008";
		}

		/// <summary>
		/// Each character that cannot appear in a file name becomes "!" followed by two hex digits
		/// of its ASCII code. "!" is escaped first so that escapes added later are not escaped
		/// again. Example: "a:b/c" becomes "a!3ab!2fc".
		/// </summary>
		private string ReplaceProhibitedSymbols (string ciID)
		{
			string ciIDmod = ciID.Replace("!", "!21");
			ciIDmod = ciIDmod.Replace("*", "!2a");
			ciIDmod = ciIDmod.Replace("/", "!2f");
			ciIDmod = ciIDmod.Replace("<", "!3c");
			ciIDmod = ciIDmod.Replace(">", "!3e");
			ciIDmod = ciIDmod.Replace("?", "!3f");
			ciIDmod = ciIDmod.Replace("\\", "!5c");
			ciIDmod = ciIDmod.Replace("|", "!7c");
			ciIDmod = ciIDmod.Replace("\"", "!22");
			ciIDmod = ciIDmod.Replace(":", "!3a");
			ciIDmod = ciIDmod.Replace("%", "!25");
			return ciIDmod;
		}

		/// <summary>
		/// Does nothing unless the current contact has a ".txt" history file. A configured program
		/// that no longer exists leads to a Yes/No prompt: Yes picks a new one, No aborts.
		/// Cancelling the file dialog also aborts. Any exception is swallowed.
		/// </summary>
		private void open_with_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if(ci == null)	return;
			try
			{
				string ciIDx = ReplaceProhibitedSymbols(ci.ID);
				string HistoryPath = Global.Config.GetAbsolutePath(Global.Config.settings_HistoryPath);
				string fname = HistoryPath+ciIDx+".txt";
				if (File.Exists(fname) == true)
				{
					string itemtext = Global.Config.ReadConfigValue("history_openwith","");
					if (itemtext != "" && File.Exists(itemtext) != true)
					{
						DialogResult result = 
							MessageBox.Show(Global.Config.GetLangValue("[plug.hist]readernotfound"),
							"History - OpenWith...", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
							MessageBoxDefaultButton.Button1);  
						if (result==DialogResult.Yes)
						{
							itemtext = "";
						}
						else
						{
							return;
						}
					}
					if (itemtext == "")
					{
						OpenFileDialog opendialog = new OpenFileDialog();
						opendialog.Filter = "Exe files (*.exe)|*.exe|All files (*.*)|*.*";
						opendialog.FilterIndex=0;
						if (opendialog.ShowDialog() == DialogResult.OK)
						{
							itemtext = opendialog.FileName;
							// The chosen path is saved at once, so later clicks and Start reuse it
							// without asking.
							Global.Config["history_openwith"] = itemtext;
							if (itemtext != "")
							{
								int i = itemtext.LastIndexOf("\\");
								if (i < 0)
								{
									i = itemtext.LastIndexOf("/");
								}
								string extname = itemtext.Substring(i+1);
								int j = extname.LastIndexOf(".");
								if (j >= 0)
								{
									extname = extname.Substring(0,j);
								}
								itemopenwith.Text=Global.Config.GetLangValue("[plug.hist]open_with") + " " + extname;
							}
							else
							{
								itemopenwith.Text=Global.Config.GetLangValue("[plug.hist]open_with");
							}
						}
						else
						{
							return;
						}
					}
					// The history path is quoted so that paths containing spaces reach the viewer
					// as one argument, and written with the host's separator, since the viewer
					// opens it itself.
					System.Diagnostics.Process.Start(itemtext,"\""+fname.Replace('\\', Path.DirectorySeparatorChar)+"\"");
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Replaces the dialog's log with the contact's whole history, limited to lines containing
		/// the lowercased text of the dialog's stb box. Because the catch swallows errors, the
		/// cursor and the filter are always restored.
		/// </summary>
		private void load_all_history_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if(ci == null)	return;
			dalreNor.Core.ContactIFace ciif = (dalreNor.Core.ContactIFace)ci["interface"];
			if (ciif == null)	return;
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				ciif.dialog.messagelog.Clear();
				_prefilter = ciif.stb.Text.ToLower();
				// With Int32.MaxValue as the count, LoadHistoryIntoDialog starts at index 0 for
				// any history shorter than that.
				LoadHistoryIntoDialog(ci, Int32.MaxValue);
			}
			catch
			{}
			Cursor.Current = Cursors.Default;
			_prefilter = String.Empty;
		}

		/// <summary>
		/// Sums the sizes of the contact's ".txt" and ".idx" files for the prompt, whose default
		/// button is No, and deletes only the files that existed at check time.
		/// </summary>
		private void delete_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if(ci == null)	return;
			try
			{
				string ciIDx = ReplaceProhibitedSymbols(ci.ID);
				string HistoryPath = Global.Config.GetAbsolutePath(Global.Config.settings_HistoryPath);
				string fname = HistoryPath+ciIDx+".txt";
				string mname = HistoryPath+ciIDx+".idx";
				bool fexists = false;
				bool mexists = false;
				long fndelsize = 0;
				if (File.Exists(fname) == true)
				{
					fexists = true;
					FileInfo fi = new FileInfo(fname);
					fndelsize += fi.Length;
				}
				if (File.Exists(mname) == true)
				{
					mexists = true;
					FileInfo fi = new FileInfo(mname);
					fndelsize += fi.Length;
				}
				if (fexists || mexists)
				{
					DialogResult result = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]sect")+" "+
						"«" + ci.DisplayName + "» "+
						Global.Config.GetLangValue("[plug.hist]delquest")+" "+
						"("+Global.Config.GetLangValue("[plug.hist]bytes")+": "+fndelsize.ToString()+"). "+
						Global.Config.GetLangValue("[plug.hist]delshure"),
						"History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
						MessageBoxDefaultButton.Button2);  
					if (result==DialogResult.Yes)
					{
						if (fexists)	File.Delete(fname);
						if (mexists)	File.Delete(mname);
					}
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Lists the folder once, counting all history files toward the total and the other
		/// contacts' files toward the amount to delete. Two confirmations are needed. Files created
		/// after the listing are not touched.
		/// </summary>
		private void delete_except_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if(ci == null)	return;
			try
			{
				string ciIDx = ReplaceProhibitedSymbols(ci.ID);
				string HistoryPath = Global.Config.GetAbsolutePath(Global.Config.settings_HistoryPath);
				string fname = HistoryPath+ciIDx+".txt";
				string mname = HistoryPath+ciIDx+".idx";
				bool somefileexists = false;
				long fndelsize = 0;
				long fntotalsize = 0;
				// File names are compared in lowercase, so matching ignores case. The dialog shows
				// the bytes to delete against the total of all history files.
				string[] fnames = Directory.GetFiles(HistoryPath);
				foreach(string fn in fnames)
				{
					if (fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
					{
						FileInfo fi = new FileInfo(fn);
						fntotalsize += fi.Length;
						if (Path.GetFileName(fn).ToLower() != (ciIDx+".txt").ToLower() && Path.GetFileName(fn).ToLower() != (ciIDx+".idx").ToLower())
						{
							somefileexists = true;
							fndelsize += fi.Length;
						}
					}
				}
				if (somefileexists)
				{
					DialogResult result = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]allexcept")+" "+
						"«" + ci.DisplayName + "» ("+
						Global.Config.GetLangValue("[plug.hist]bytes")+": "+fndelsize.ToString()+"/"+fntotalsize.ToString()+"). "+
						Global.Config.GetLangValue("[plug.hist]delshure"),
						"History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
						MessageBoxDefaultButton.Button2);  
					if (result==DialogResult.Yes)
					{
						DialogResult result2 = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]allexcept")+" "+
							"«" + ci.DisplayName + "». "+
							Global.Config.GetLangValue("[plug.hist]delshure"),
							"#2 History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
							MessageBoxDefaultButton.Button2);  
						if (result2==DialogResult.Yes)
						{
							foreach(string fn in fnames)
							{
								if ((fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
									&& Path.GetFileName(fn).ToLower() != (ciIDx+".txt").ToLower() && Path.GetFileName(fn).ToLower() != (ciIDx+".idx").ToLower())
								{
									try
									{
										// Each delete has its own try, so one locked file does not
										// stop the rest.
										File.Delete(fn);
									}
									catch
									{}
								}
							}
						}
					}
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Needs no current contact; it deletes every ".txt" and ".idx" file in the history folder
		/// after two confirmations, using the listing taken before the prompts.
		/// </summary>
		private void delete_all_click(object sender, EventArgs e)
		{
			try
			{
				string HistoryPath = Global.Config.GetAbsolutePath(Global.Config.settings_HistoryPath);
				bool somefileexists = false;
				long fndelsize = 0;
				string[] fnames = Directory.GetFiles(HistoryPath);
				foreach(string fn in fnames)
				{
					if (fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
					{
						somefileexists = true;
						FileInfo fi = new FileInfo(fn);
						fndelsize += fi.Length;
					}
				}
				if (somefileexists)
				{
					DialogResult result = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]thewhole")+" ("+
						Global.Config.GetLangValue("[plug.hist]bytes")+": "+fndelsize.ToString()+"). "+
						Global.Config.GetLangValue("[plug.hist]delshure"),
						"History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
						MessageBoxDefaultButton.Button2);  
					if (result==DialogResult.Yes)
					{
						DialogResult result2 = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]thewhole")+". "+
							Global.Config.GetLangValue("[plug.hist]delshure"),
							"#2 History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
							MessageBoxDefaultButton.Button2);  
						if (result2==DialogResult.Yes)
						{
							foreach(string fn in fnames)
							{
								if ((fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx")))
								{
									try
									{
										File.Delete(fn);
									}
									catch
									{}
								}
							}
						}
					}
				}
			}
			catch
			{}
		}

		private void delete_startw_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if(ci == null)	return;
			try
			{
				string ciIDx = ReplaceProhibitedSymbols(ci.ID);
				string HistoryPath = Global.Config.GetAbsolutePath(Global.Config.settings_HistoryPath);
				// This is a prefix match of the file names on the escaped ID. It also covers other
				// contacts whose escaped ID starts with this one, as well as both the ".txt" and
				// ".idx" files.
				string sname = ciIDx.ToLower();
				bool somefileexists = false;
				long fndelsize = 0;
				long fntotalsize = 0;
				string[] fnames = Directory.GetFiles(HistoryPath);
				foreach(string fn in fnames)
				{
					if (fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
					{
						FileInfo fi = new FileInfo(fn);
						fntotalsize += fi.Length;
						if (Path.GetFileName(fn).ToLower().StartsWith(sname))
						{
							somefileexists = true;
							fndelsize += fi.Length;
						}
					}
				}
				if (somefileexists)
				{
					// The prompt shows the raw contact ID, while matching uses the escaped one.
					DialogResult result = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]allstartswith")+" "+
						"«" + ci.ID + "» ("+
						Global.Config.GetLangValue("[plug.hist]bytes")+": "+fndelsize.ToString()+"/"+fntotalsize.ToString()+"). "+
						Global.Config.GetLangValue("[plug.hist]delshure"),
						"History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
						MessageBoxDefaultButton.Button2);  
					if (result==DialogResult.Yes)
					{
						DialogResult result2 = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]allstartswith")+" "+
							"«" + ci.ID + "». "+
							Global.Config.GetLangValue("[plug.hist]delshure"),
							"#2 History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
							MessageBoxDefaultButton.Button2);  
						if (result2==DialogResult.Yes)
						{
							foreach(string fn in fnames)
							{
								if ((fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
									&& Path.GetFileName(fn).ToLower().StartsWith(sname))
								{
									try
									{
										File.Delete(fn);
									}
									catch
									{}
								}
							}
						}
					}
				}
			}
			catch
			{}
		}

		/// <summary>
		/// The complement of delete_startw_this_click: it removes every history file whose name
		/// does not start with the escaped ID, also after two confirmations.
		/// </summary>
		private void delete_except_startw_this_click(object sender, EventArgs e)
		{
			ContactItem ci = Global.MainForm.CurrentContact;
			if(ci == null)	return;
			try
			{
				string ciIDx = ReplaceProhibitedSymbols(ci.ID);
				string HistoryPath = Global.Config.GetAbsolutePath(Global.Config.settings_HistoryPath);
				string sname = ciIDx.ToLower();
				bool somefileexists = false;
				long fndelsize = 0;
				long fntotalsize = 0;
				string[] fnames = Directory.GetFiles(HistoryPath);
				foreach(string fn in fnames)
				{
					if (fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
					{
						FileInfo fi = new FileInfo(fn);
						fntotalsize += fi.Length;
						if (!Path.GetFileName(fn).ToLower().StartsWith(sname))
						{
							somefileexists = true;
							fndelsize += fi.Length;
						}
					}
				}
				if (somefileexists)
				{
					DialogResult result = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]allexceptstartswith")+" "+
						"«" + ci.ID + "» ("+
						Global.Config.GetLangValue("[plug.hist]bytes")+": "+fndelsize.ToString()+"/"+fntotalsize.ToString()+"). "+
						Global.Config.GetLangValue("[plug.hist]delshure"),
						"History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
						MessageBoxDefaultButton.Button2);  
					if (result==DialogResult.Yes)
					{
						DialogResult result2 = MessageBox.Show(Global.Config.GetLangValue("[plug.hist]allexceptstartswith")+" "+
							"«" + ci.ID + "». "+
							Global.Config.GetLangValue("[plug.hist]delshure"),
							"#2 History - Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question, 
							MessageBoxDefaultButton.Button2);  
						if (result2==DialogResult.Yes)
						{
							foreach(string fn in fnames)
							{
								if ((fn.ToLower().EndsWith(".txt") || fn.ToLower().EndsWith(".idx"))
									&& !Path.GetFileName(fn).ToLower().StartsWith(sname))
								{
									try
									{
										File.Delete(fn);
									}
									catch
									{}
								}
							}
						}
					}
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Replays the last msgcount entries of the contact's history. For example, with 25 stored
		/// lines and msgcount 10, the loop covers indexes 15 to 24; with 7 lines, it covers 0 to 6.
		/// </summary>
		private void LoadHistoryIntoDialog(ContactItem ci, int msgcount)
		{
			History hist = new History(ReplaceProhibitedSymbols(ci.ID));
			// Placeholder sender for outgoing lines, named by the interface_logname setting with
			// "You" as the fallback.
			ContactItem lastContact = new ContactItem();
			lastContact.DisplayName = Global.Config.ReadConfigValue("interface_logname", "You");
			
			int maxindex = hist.Count;
			int minindex = msgcount;

			if (maxindex < minindex)
				minindex = 0;
			else
				minindex = maxindex - minindex;

			for(int i=minindex; i<maxindex; i++)
			{
				dalreNorMessage msg = new dalreNorMessage();
				msg.direction = dalreNorMessageDirection.HistIncoming;
				msg.frommsg = ci;
				msg.tomsg = ci;
			
				string s = hist[i];
				// A line splits at the first '<' or '>', whichever comes first: the part before it
				// is the time and the part after it is the text. For example, "12:00>hi" gives
				// time "12:00", text "hi", outgoing. Lines with neither character are skipped.
				int indexin = s.IndexOf('<');
				int indexout = s.IndexOf('>');
				if (indexin == -1 && indexout == -1)
					continue;
				int index = -1;
				if (indexin == -1 || indexout == -1)
					index = indexout == -1 ? indexin : indexout;
				else
					index = indexin < indexout ? indexin : indexout;	
				if (index == -1)
					continue;
				msg.msgtime = s.Substring(0, index);
				msg.msgtext = s.Substring(index+1, s.Length - index - 1);
				if (_prefilter != String.Empty && msg.msgtext.ToLower().IndexOf(_prefilter) == -1)
					continue;

				// LogMess writes '>' for outgoing and '<' for incoming, so the separator character
				// alone decides the direction.
				bool outgoing = s[index] == '>';
				msg.DenyProtocolSend = true;
				// Without this flag, this plugin's own event handlers would append each replayed
				// message to the history again.
				msg.DenyWriteToHistory = true;
				msg.InterfaceNotification = dalreNorMessageNotificationType.None;
				if (outgoing)
				{
					msg.direction = dalreNorMessageDirection.HistOutgoing;
					msg.frommsg = lastContact;
					Global.NotifyQueue.onOutgoingMessage(msg);
				}
				else
				{
					Global.NotifyQueue.onReceiveMessage(msg);
				}
			}
			hist.CloseHistory();
		}

		/// <summary>
		/// The event data is expected to be the ContactItem whose dialog was just created.
		/// </summary>
		private void NotifyQueue_OnAfterCreateContactDialog(object eventdata)
		{
			if (_load == false)	return;
			ContactItem ci = (ContactItem)eventdata;
			LoadHistoryIntoDialog(ci, _msgcount);
		}

		private void NotifyQueue_OnReceiveMessage(object eventdata)
		{
			dalreNorMessage msg = (dalreNorMessage)eventdata;
			if (msg.DenyWriteToHistory)
				return;
			// Only incoming chat messages are recorded; outgoing messages are recorded whatever
			// their type.
			if (msg.type != dalreNorMessageType.ChatMessage)
				return;
			// Incoming messages go into the sender's file, outgoing ones into the recipient's, so
			// both sides of a conversation share one file.
			LogMess(true, msg.frommsg, msg.msgtext);
		}

		private void NotifyQueue_OnOutgoingMessage(object eventdata)
		{
			dalreNorMessage msg = (dalreNorMessage)eventdata;
			if (msg.DenyWriteToHistory)
				return;
			LogMess(false, msg.tomsg, msg.msgtext);
		}

		/// <summary>
		/// Each record is DateTime.Now.ToString() in the current culture, then '&lt;' or '&gt;',
		/// then the message and CRLF. The index file gets the record's starting byte offset and its
		/// byte length, each written with bindata.WriteDWord.
		/// </summary>
		private void LogMess(bool incoming, ContactItem ci, string msg)
		{
			if (_write == false)	return;

			string direction = ">";
			if (incoming)
				direction = "<";

			FileStream fs = null;
			try
			{
				string ciIDx = ReplaceProhibitedSymbols(ci.ID);
				// Creates the history folder if it is missing, so the first message can be
				// written.
				DirectoryInfo ds = Directory.CreateDirectory(
					Global.Config.GetAbsolutePath(Global.Config.settings_HistoryPath));
				string fname = Global.Config.GetAbsolutePath(
					Global.Config.settings_HistoryPath)+
					ciIDx+".txt";
				fs = new FileStream(fname, FileMode.Append, FileAccess.Write);
				// In Append mode the stream length is the current file size, which is the offset
				// where this record begins.
				long startstringpos = fs.Length;
				int ssrecordsize = 0;
				if (Global.Config.ReadBoolValue("history_utf8history", false))
				{
					// The byte order mark is written only into an empty file, and the offset is
					// moved past it so that the index points at the record itself.
					if (Global.Config.ReadBoolValue("history_utf8preamble", true) && fs.Length < 1)
					{
						byte[] bom = new byte[] { 0xef, 0xbb, 0xbf };
						fs.Write(bom, 0, bom.Length);
						startstringpos += bom.Length;
					}
					direction = System.DateTime.Now.ToString() + direction;
					byte[] ts = Encoding.UTF8.GetBytes(direction);
					fs.Write(ts, 0, ts.Length);
					ssrecordsize = ts.Length;
					direction = msg+"\r\n";
					// Converting the UTF-16 bytes to UTF-8 gives the same bytes as encoding the
					// string to UTF-8 directly. For example, "hi\r\n" adds 4 bytes to the record
					// size.
					byte[] tmsg = Encoding.Convert(Encoding.Unicode,Encoding.UTF8,Encoding.Unicode.GetBytes(direction));
					fs.Write(tmsg, 0, tmsg.Length);
					ssrecordsize += tmsg.Length;
				}
				else
				{
					direction = System.DateTime.Now.ToString() + direction;
					// In this mode the timestamp is written as ASCII and the message in the
					// configured code page, so the record size is the sum of both byte counts.
					Byte[] ts = Encoding.ASCII.GetBytes(direction);
					fs.Write(ts, 0, ts.Length);
					ssrecordsize = ts.Length;
					direction = msg+"\r\n";
					byte[] tmsg = Encoding.Convert(Encoding.Unicode,Encoding.GetEncoding(Global.Config.settings_codepage),Encoding.Unicode.GetBytes(direction));
					fs.Write(tmsg, 0, tmsg.Length);
					ssrecordsize += tmsg.Length;
				}
				fs.Close();
				MemoryStream ms = new MemoryStream();
				bindata.WriteDWord(ms,startstringpos);
				bindata.WriteDWord(ms,ssrecordsize);

				fs = new FileStream(Global.Config.GetAbsolutePath(Global.Config.settings_HistoryPath)+ciIDx+".idx", FileMode.Append, FileAccess.Write);
				// GetBuffer can be longer than the data written, so only ms.Length bytes are
				// copied.
				fs.Write(ms.GetBuffer(), 0, (int)ms.Length);
				fs.Close();
			}
			catch(Exception e)
			{
				// A failed write leaves no open handle on the file for the next append.
				if (fs != null) fs.Close();
				// Errors are logged rather than raised, so a failed write never interrupts message
				// handling.
				Global.Config.Log("! exception ["+e.Message+"]");
			}
		}

		#region dalreNorConfigControlPlugin Members

		/// <summary>
		/// Takes the encoding snapshot for ReadConfig and builds the settings section with six
		/// items, three of which are filled from current config values.
		/// </summary>
		public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
		{
			wasUTF8 = Global.Config.ReadBoolValue("history_utf8history",false);

			fenlerenViewTreeSettings_Section res = new fenlerenViewTreeSettings_Section();
			res.name = Global.Config.GetLangValue("[plug.hist]sect");

			res.value = new string[] {
				Global.Config.ConstructCItem(res.name, "history_openwith", "[plug.hist]open_with", 40, fenlerenView.fenlerenViewControlTypes.Textbox, ""),
				Global.Config.ConstructCItem(res.name, "history_utf8preamble", "[plug.hist]utf8preamble", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, "True"),
				Global.Config.ConstructCItem(res.name, "history_utf8history", "[plug.hist]utf8history", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, "False"),
				Global.Config.ConstructCItem(res.name, "history_writehistory", "[plug.hist]writehistory", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, Global.Config.ReadBoolValue("history_writehistory",true).ToString()),
				Global.Config.ConstructCItem(res.name, "history_loadlastmsg", "[plug.hist]loadlastmsg", 10, fenlerenView.fenlerenViewControlTypes.Checkbox, Global.Config.ReadBoolValue("history_loadlastmsg",true).ToString()),
				Global.Config.ConstructCItem(res.name, "history_loadlastmsgcount", "[plug.hist]loadlastmsgcount", 10, fenlerenView.fenlerenViewControlTypes.Textbox, Global.Config.ReadConfigValue("history_loadlastmsgcount", "10"))
			};

			return res;
		}

		/// <summary>
		/// Returns an empty section.
		/// </summary>
		public fenlerenViewTreeSettings_Section MinimalConfig()
		{
			return new fenlerenViewTreeSettings_Section();
		}

		/// <summary>
		/// Re-reads the cached settings, using the current values as defaults. wasUTF8 is not
		/// updated here, so the warning repeats on each call until StartConfig takes a new
		/// snapshot.
		/// </summary>
		public void ReadConfig()
		{
			_load = Global.Config.ReadBoolValue("history_loadlastmsg",_load);
			_write = Global.Config.ReadBoolValue("history_writehistory",_write);
			_msgcount = Global.Config.ReadIntValue("history_loadlastmsgcount",_msgcount);
			if (wasUTF8 != Global.Config.ReadBoolValue("history_utf8history",false))
			{
				MessageBox.Show(Global.Config.GetLangValue("[plug.hist]ob_mb_warning"), "History Warning");
			}
			// Start built no open-with item on "MSP" or without the info button.
			if (itemopenwith == null) return;
			string itemtext = Global.Config.ReadConfigValue("history_openwith","");
			if (itemtext != "")
			{
				int i = itemtext.LastIndexOf("\\");
				if (i < 0)
				{
					i = itemtext.LastIndexOf("/");
				}
				string extname = itemtext.Substring(i+1);
				int j = extname.LastIndexOf(".");
				if (j >= 0)
				{
					extname = extname.Substring(0,j);
				}
				itemopenwith.Text=Global.Config.GetLangValue("[plug.hist]open_with") + " " + extname;
			}
			else
			{
				itemopenwith.Text=Global.Config.GetLangValue("[plug.hist]open_with");
			}
		}

		/// <summary>
		/// Nothing needs releasing when the settings view closes.
		/// </summary>
		public void CloseConfig()
		{}

		#endregion
	}
}
