/*
 * Builds the settings screen: a tab control whose first tab holds a combo box of section names
 * above a settings tree, and writes edited values back to the global config. Each section is a
 * node collection taken from the tree right after its nodes are added, and it is stored in a table
 * under its name. Choosing a name in the combo box swaps that collection into the tree.
 * CreateConfig fills the main page and adds a section for each plugin with
 * dalreNorConfigControlPlugin, ReadConfig copies every section's values into Global.Config and
 * lets those plugins read theirs, and DestroyConfig closes plugin tabs and frees the controls.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;

using dalreNor.Core;

namespace dalreNor.CfgView
{
	public class ConfigView
	{
		public dalreNor.Controls.fenlerenTab tabControl;
		public dalreNor.Controls.fenlerenViewTreeSettings treeSettings;

		public System.Windows.Forms.ComboBox cbSettings;
		dalreNor.Controls.fenlerenTabItem ti;
		Hashtable controls = new Hashtable();
		/// <summary>
		/// Maps a section name to the node collection shown for it; AddNewSection fills it, and the
		/// combo box handler and ReadConfig read it.
		/// </summary>
		Hashtable sections = new Hashtable();
		/// <summary>
		/// Y position where the tree starts, just under the combo box; Resize reuses it.
		/// </summary>
		int top_offset = 0;
		Agent.Interface.gsForm parent;

		public ConfigView()
		{
		}

		/// <summary>
		/// Builds the tab, the combo box and the tree. With a plugin, it also adds that plugin's
		/// section and shows the screen; with null, it leaves the tree locked and unshown for
		/// CreateConfig to finish.
		/// </summary>
		public void CreateShortConfig(Agent.Interface.gsForm par, dalreNor.Core.dalreNorConfigControlPlugin plugin)
		{
			int top = 2;               
			int modificator = 1;
            
			// In VGA mode, unless QVGA is forced, modificator is 2, which doubles the combo box
			// height and the tree's row height from 16 to 32.
			if ((Global.Config.settings_vgamode)&&(!Global.Config.ReadBoolValue("interface_force_qvgamode", false)))
				modificator = 2;

			parent = par;

			tabControl = new dalreNor.Controls.fenlerenTab();
			tabControl.TabIcons = parent.tabControl.TabIcons; 
			parent.ResizeTabControl(tabControl);
           
			top = 2;
			ti = tabControl.AddItem(Global.Config.GetLangValue("[stab]interface"), Color.LightGray);

			cbSettings = new System.Windows.Forms.ComboBox();
			cbSettings.Top = top;
			cbSettings.Width = ti.tabsheet.ClientRectangle.Width;
			cbSettings.Height= cbSettings.Height * modificator;
			cbSettings.Left = 0;
			cbSettings.TextChanged+=new EventHandler(cbSettings_TextChanged);
			ti.tabsheet.Controls.Add(cbSettings);				

			top+=cbSettings.Height;
			// Example: top 2 plus a 22-pixel combo box gives 24, so the tree starts at y 24 and is
			// the tab's height minus 26 tall.
			top_offset = top;
			Rectangle r = new Rectangle(0, top, ti.tabsheet.ClientRectangle.Width-2, ti.tabsheet.ClientRectangle.Height-top-2);
			treeSettings = new dalreNor.Controls.fenlerenViewTreeSettings(r, 16*modificator);
			treeSettings.Images = parent.treeView.Images;
			// Refresh is held off while sections are built, because each AddNewSection sets the
			// combo text and so swaps nodes through cbSettings_TextChanged.
			treeSettings.LockRefresh=true;

			treeSettings.DefaultBackColor = Global.Config.SkinData.getColor("interface_settings_backcolor");
			treeSettings.Font = Global.Config.SkinData.getFont("interface_settings_font");
			ti.tabsheet.Controls.Add(treeSettings);
			treeSettings.templates[0].ForeColor = Global.Config.SkinData.getColor("interface_settings_forecolor");

            if (plugin!=null)
			{
				dalreNor.Controls.fenlerenViewTreeSettings_Section val = plugin.StartConfig(tabControl);
				// A plugin that returns an empty name adds no section to the combo box.
				if (val.name!=string.Empty)
				{
					treeSettings.CreateNewNodes();
					treeSettings.AddSettingsNode(val.value);
					AddNewSection(val.name);
				}
				ShowConfig();
				treeSettings.LockRefresh=false;
				treeSettings.ForceRefreshItems();
			}
		}

		public void CreateConfig(Agent.Interface.gsForm par)
		{			
			CreateShortConfig(par, null);
			AddMainPage();

			AddNewSection(Global.Config.GetLangValue("[s]mainsettings"));

			// Plugins are checked for the config interface by reflection; a plugin that throws is
			// passed over by the empty catch, so the rest still load.
			IDictionaryEnumerator safeEnumerator = Global.Plugins._plugins.GetEnumerator();
			while (safeEnumerator.MoveNext())
			{
				try
				{
					Type[] tp = safeEnumerator.Value.GetType().GetInterfaces();
					foreach (Type t in tp)
					{
						if (t == typeof(dalreNor.Core.dalreNorConfigControlPlugin))
						{
							dalreNor.Controls.fenlerenViewTreeSettings_Section val = (safeEnumerator.Value as dalreNor.Core.dalreNorConfigControlPlugin).StartConfig(tabControl);
							if (val.name!=string.Empty)
							{
								treeSettings.CreateNewNodes();
								treeSettings.AddSettingsNode(val.value);
								AddNewSection(val.name);
							}
						}
					}
				}
				catch {}
			}
			// Setting the text back to the main section swaps its nodes in while refresh is still
			// locked; the refresh follows once it is unlocked.
			cbSettings.Text = Global.Config.GetLangValue("[s]mainsettings");
			treeSettings.LockRefresh=false;
			treeSettings.ForceRefreshItems();
			ShowConfig();
		}
		
		/// <summary>
		/// Keeps the tree under the combo box at top_offset and 2 pixels inside the tab's client
		/// area.
		/// </summary>
		public void Resize()
		{
			parent.ResizeTabControl(tabControl);
			Rectangle r = new Rectangle(0, top_offset, ti.tabsheet.ClientRectangle.Width-2, ti.tabsheet.ClientRectangle.Height-top_offset-2);
			treeSettings.SetSize(r);
		}

		private void cbSettings_TextChanged(object sender, EventArgs e)
		{
			// Text that is no section name, such as text typed by hand, gives null and changes
			// nothing.
			dalreNor.Controls.fenlerenView.fenlerenViewNodeCollection collection = (dalreNor.Controls.fenlerenView.fenlerenViewNodeCollection)sections[cbSettings.Text];
			if (collection==null) return;

			treeSettings.SetNodes(collection);

			if (!treeSettings.LockRefresh)
			{
				treeSettings.ForceRefreshItems();
				treeSettings.Invalidate();
			}
		}

		/// <summary>
		/// Must run after this section's nodes are in the tree, because GetNodes captures what the
		/// tree holds now. The name goes into the table before the text is set, so the TextChanged
		/// handler finds it. Hashtable.Add throws ArgumentException for a name already present.
		/// </summary>
		private void AddNewSection(string sect)
		{
			cbSettings.Items.Add(sect);
			dalreNor.Controls.fenlerenView.fenlerenViewNodeCollection section = treeSettings.GetNodes();			
			sections.Add(sect, section);
			cbSettings.Text = sect;
		}

		private void FillByMask(string[] dt, int index, string mask, int part)
		{
			string result = string.Empty;
			string[] files = System.IO.Directory.GetFiles(Global.Config.settings_apppath, mask);	
			FileInfo fi;
			foreach (string fname in files)
			{
				fi = new FileInfo(fname);
				if (result != string.Empty)
					result+="|";
				result+=fi.Name.Split('.')[part];
			}
			dt[index] = string.Format(dt[index], result);			
		}

		/// <summary>
		/// Joins the names of files in the application folder that match mask with '|' and puts the
		/// list in place of {0} in dt[index]. For example, a.wav and b.wav give a.wav|b.wav, and no
		/// match gives an empty list.
		/// </summary>
		private void FillByMask(string[] dt, int index, string mask)
		{
			string result = string.Empty;
			string[] files = System.IO.Directory.GetFiles(Global.Config.settings_apppath, mask);	
			FileInfo fi;
			foreach (string fname in files)
			{
				fi = new FileInfo(fname);
				if (result != string.Empty)
					result+="|";
				result+=fi.Name;
			}
			dt[index] = string.Format(dt[index], result);			
		}

		private void AddMainPage()
		{
			string c1 = Global.Config.GetLangValue("[s]mainsect");
			string c2 = Global.Config.GetLangValue("[s]dialogsect");
			string c3 = Global.Config.GetLangValue("[s]notifysect");
			string c4 = Global.Config.GetLangValue("[s]contsect");
			string c5 = Global.Config.GetLangValue("[s]evteto");
			string s_apppath = Global.Config.settings_apppath+@"Skins\";
			string[] skins = System.IO.Directory.GetDirectories(s_apppath);
			// Skin choices start with the current skin, then list every folder under Skins
			// stripped to its name; with current skin default and folders default and blue, this
			// gives default|default|blue.
			string available_skins = Global.Config.current_skin;
			foreach (string skin in skins)
				available_skins+="|"+skin.Replace(s_apppath, "");

			// Entries are pipe-separated strings or are built by ConstructCItem. Those containing
			// {0} get their choices filled in below by array position, so indices 6, 17, 22 and 24
			// must move if entries are inserted before them.
			string[] data = new string[]{
											c1+"|interface_view_pck_stat|[s]viewstat|10|1|False",
											c4+"|interface_disablegroups|[s]disablegroups|10|1|True",
											c1+"|interface_disablewelcomescreen|[s]disablewelcomescreen|10|1|False",
											c1+"|interface_logname|[s]logname|30|2|You",
											c4+"|interface_hide_empty_groups|[s]hideemptygroups|10|1|True",
											c4+"|interface_columnscount|[s]columncount|10|3|2|1|2",
											c1+"|interface_langfile|[s]langfile|30|3|english.lang|{0}",
											c1+"|interface_show_tray_icon|[s]show_tray_icon|10|1|False",
											c4+"|interface_cl_filter|[s]show_cl_filter|10|1|True",
											c4+"|interface_hideoffline|[s]hideoffline|10|1|False",
											c2+"|interface_always_show_inputbox|[s]alwaysshowinputbox|10|1|True",
											c2+"|interface_show_sendbutton|[s]showsendbutton|10|1|True",
											Global.Config.ConstructCItem(c2, "interface_use_shift_combo", "interface_use_shift_combo", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, (parent.interface_use_shift_combo.ToString())),
											c2+"|interface_send_by_enter|[s]usedenter|10|1|True",
											c2+"|interface_send_by_denter|[s]use_double_enter|10|1|False",
											c2+"|interface_textboxheight|[s]textboxheight|10|2|32",
											c2+"|interface_showtime|[s]showtime|10|1|True",
											c2+"|interface_viewstyle_current|[s]viewstyle|30|3|default|{0}",
											c2+"|interface_hide_protocols_in_dialog_mode|[s]hideprotbutton|10|1|True",
											c3+"|interface_disableallnotify|[s]disableallnotify|10|1|False",
											c3+"|interface_enablestatusnotify|[s]enablestatusnotify|10|1|False",
											c3+"|interface_onlyactivesnotify|[s]onlyactivesnotify|10|1|False",
											c3+"|interface_sounds_incoming|[s]playsound_incoming|30|3||{0}",
											c3+"|interface_playsound|[s]playsound|10|1|True",
											c3+"|interface_sounds_gotonline|[s]playsound_gotonline_file|30|3||{0}",
											c3+"|interface_playsound_gotonline|[s]playsound_gotonline|10|1|False",
											c4+"|interface_show_xstatus|[s]show_xstatus_ico|10|1|True",
											c4+"|interface_show_clientico|[s]showclientico|10|1|True",
											Global.Config.ConstructCItem(c4, "interface_show_xstatus_and_client", "interface_show_xstatus_and_client", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, (parent.interface_show_xstatus_and_client.ToString())),
											Global.Config.ConstructCItem(c4, "interface_override_status_by_xstatus", "interface_override_status_by_xstatus", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, (parent.interface_override_status_by_xstatus.ToString())),
											Global.Config.ConstructCItem(c2, "interface_animate_smileys", "interface_animate_smileys", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, Global.Config.ReadConfigValue("interface_animate_smileys", "True")),
											Global.Config.ConstructCItem(c1, "interface_codepage", "interface_codepage", 20, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Textbox, (Global.Config.settings_codepage.ToString())),
											Global.Config.ConstructCItem(c4, "interface_save_autoadded", "interface_save_autoadded", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, (parent.interface_save_autoadded.ToString())),
											Global.Config.ConstructCItem(c4, "interface_showcounters", "interface_showcounters", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, (parent.interface_showcounters.ToString())),
											Global.Config.ConstructCItem(c4, "interface_collapse_groups", "interface_collapse_groups", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, (parent.interface_collapse_groups.ToString())),
											Global.Config.ConstructCItem(c1, "interface_currentskin", "interface_currentskin", 30, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Combobox, available_skins),
											Global.Config.ConstructCItem(c4, "interface_sort_by_status", "interface_sort_by_status", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, (parent.interface_sort_by_status.ToString())),
											Global.Config.ConstructCItem(c4, "interface_sort_by_event", "interface_sort_by_event", 10, dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.Checkbox, (parent.interface_sort_by_event.ToString()))
										};

			FillByMask(data, 6, "*.lang");
			FillByMask(data, 22, "*.wav");			
			FillByMask(data, 24, "*.wav");			

			// Dialog choices are the keys of registered dialogs whose value is exactly
			// dalreNorDialogInfo and not hidden. They are joined with '|' into the view style
			// entry at index 17.
			IDictionaryEnumerator safeEnumerator = Global.RegisteredDialogs.Values.GetEnumerator();

			string res = string.Empty;
			while (safeEnumerator.MoveNext())
			{
				if (safeEnumerator.Value.GetType() == typeof(dalreNor.Core.dalreNorDialogInfo))
				{
					dalreNor.Core.dalreNorDialogInfo info = (dalreNor.Core.dalreNorDialogInfo)safeEnumerator.Value;
					if (info.Hidden)
						continue;
					if (res!= string.Empty)
						res+="|";
					res+=(string)safeEnumerator.Key;
				}				
			}
			data[17] = string.Format(data[17], res);
			res = String.Empty;

			treeSettings.AddSettingsNode(data);
		}

		/// <summary>
		/// Focuses the first control on the selected tab; on the interface tab that is cbSettings,
		/// which was added before the tree.
		/// </summary>
		public void ShowConfig()
		{
			parent.Controls.Add(tabControl);
			tabControl.Selected.tabsheet.Controls[0].Focus();
		}

		public void HideConfig()
		{
			parent.Controls.Remove(tabControl);
		}

		private void _ReadConfig(dalreNor.Controls.fenlerenView.fenlerenViewTreeNodesCollection nodes)
		{
			for (int i = 0; i < nodes.Count; i++)
			{
				dalreNor.Controls.fenlerenView.fenlerenViewTreeNode node = nodes[i];
				if (node.IsGroup)
				{
					_ReadConfig(node.Nodes);
				}
				else
				{
					dalreNor.Controls.fenlerenView.fenlerenViewTreeSettingsData data = (dalreNor.Controls.fenlerenView.fenlerenViewTreeSettingsData)node.Tag;
					if (data.ControlStyle != dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.NONE)
					{
						Global.Config[data.value[1]] = data.selected_value;
					}
				}
			}
		}


		/// <summary>
		/// treeSettings.ReadSettings runs first. Then each section's leaf nodes that have a control
		/// are written to Global.Config under value[1], or under value[4] when value[0] is "!", and
		/// groups are walked by R_ReadConfig.
		/// </summary>
		public void ReadConfig()
		{
			treeSettings.ReadSettings();

			foreach (dalreNor.Controls.fenlerenView.fenlerenViewNodeCollection nodecollection in sections.Values)
			{
				for (int i = 0; i <  nodecollection.Values.Count; i++)
				{
					dalreNor.Controls.fenlerenView.fenlerenViewTreeNode node = nodecollection.Values[i];
					if (node.IsGroup)
					{
						R_ReadConfig(node.Nodes);
					}
					else
					{
						
						dalreNor.Controls.fenlerenView.fenlerenViewTreeSettingsData data = (dalreNor.Controls.fenlerenView.fenlerenViewTreeSettingsData)node.Tag;
						if (data.ControlStyle != dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.NONE)
						{
							if (data.value[0] != "!" )
							{
								Global.Config[data.value[1]] = data.selected_value;
							}
							else 
							{
								Global.Config[data.value[4]] = data.selected_value;
							}
						}
					}
				}
			}
			// Plugin errors are logged with the plugin name and stack trace, and the loop goes on
			// with the next plugin.
			System.Collections.IDictionaryEnumerator safeEnumerator1 = Global.Plugins._plugins.GetEnumerator();
			while (safeEnumerator1.MoveNext())
			{
				Type[] tp = safeEnumerator1.Value.GetType().GetInterfaces();
				foreach (Type t in tp)
				{
					if (t == typeof(dalreNor.Core.dalreNorConfigControlPlugin))
					{
						try 
						{
							(safeEnumerator1.Value as dalreNor.Core.dalreNorConfigControlPlugin).ReadConfig();
						}
						catch (Exception ex) 
						{
							Global.Config.Log("exception "+ex.Message+" on ReadConfig."+ (safeEnumerator1.Value as dalreNor.Core.dalreNorPlugin).Name());
							Global.Config.Log(ex.StackTrace);
						}
					}
				}
			}
			// Codepage and skin are read again after all values are stored, falling back to 1251
			// and default, and listeners are told the config was reloaded.
			Global.Config.settings_codepage = Global.Config.ReadIntValue("interface_codepage", 1251);
			Global.Config.current_skin = Global.Config.ReadConfigValue("interface_currentskin", "default");
			Global.NotifyQueue.onReloadConfig(null);
			return;			
		}

		/// <summary>
		/// Applies the same key rule as ReadConfig to a group's child nodes, recursing as deep as
		/// the tree goes.
		/// </summary>
		private void R_ReadConfig(dalreNor.Controls.fenlerenView.fenlerenViewTreeNodesCollection nodes)
		{
			for (int i = 0; i < nodes.Count; i++)
			{
				dalreNor.Controls.fenlerenView.fenlerenViewTreeNode node = nodes[i];
				if (node.IsGroup)
				{
					R_ReadConfig(node.Nodes);
				}
				
				dalreNor.Controls.fenlerenView.fenlerenViewTreeSettingsData data = (dalreNor.Controls.fenlerenView.fenlerenViewTreeSettingsData)node.Tag;
				if (data.ControlStyle != dalreNor.Controls.fenlerenView.fenlerenViewControlTypes.NONE)
				{
					if (data.value[0] != "!" )
					{
						Global.Config[data.value[1]] = data.selected_value;
					}
					else
					{
						Global.Config[data.value[4]] = data.selected_value;
					}
				}
			}
		}

		/// <summary>
		/// Tabs whose Tag is set are treated as plugin config pages and get CloseConfig before
		/// their controls are detached. At the end the tab control is disposed and a garbage
		/// collection is forced.
		/// </summary>
		public void DestroyConfig()
		{
			parent.Controls.Remove(tabControl);
			for (int i = 0; i < tabControl.Count; i++)
			{
				object tag = tabControl.GetItem(i).Tag;
				if (tag!=null)
				{
					(tag as dalreNor.Core.dalreNorConfigControlPlugin).CloseConfig();
				}

				// A copy is walked, since each control is taken out of the collection itself.
				foreach (System.Windows.Forms.Control ctrl in new ArrayList(tabControl.GetItem(i).tabsheet.Controls))
				{
					tabControl.GetItem(i).tabsheet.Controls.Remove(ctrl);
					ctrl.Parent = null;
				}
			}
			tabControl.Dispose();
			GC.Collect();
		}
	}
}
