/*
 * Builds a settings tab where the user ticks plugins on or off, and saves the choice. StartConfig
 * reads the space-separated disabled DLL names from Global.Config and the name/title pairs from
 * disabledplugins.txt in the app path. It then fills a checked ListView: loaded plugins are
 * checked and disabled ones unchecked. ReadConfig compares each row with its starting state and,
 * only if something changed, writes the unchecked DLL names back to the setting. It also rewrites
 * the file as alternating DLL-name and title lines, which GetPluginName reads in the same two-line
 * stride. CloseConfig disposes the controls StartConfig created.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using dalreNor.Core;
using dalreNor.Controls;

namespace Agent.Plugins.PluginSelector
{
    /// <summary>
    /// A list row that also carries the DLL name used in the disabled list and the checked state it
    /// was first shown with, so ReadConfig can tell whether the user changed it.
    /// </summary>
    public class MyListViewItem : ListViewItem
    {
        public string PluginDLLName = String.Empty;
        public bool DefaultChecked;
        public MyListViewItem()
        {
        }
    }


    public class PluginSelectorPlugin : dalreNorConfigControlPlugin, dalreNorPlugin
    {
        ListView _list;
        Label _label;

        /// <summary>
        /// Maps each disabled plugin's DLL name to its display title; because it is keyed by name,
        /// a name listed twice in the setting gives only one row.
        /// </summary>
        Hashtable _plugins;

        public PluginSelectorPlugin()
        {
            _plugins = new Hashtable();
        }
        private bool IsContained(string[] dict, string val)
        {
            bool rval = false;
            for(int i=0;i<dict.Length;i++)
                if (val == dict[i])
                {
                    rval = true;
                    break;
                }
            return rval;
        }

        /// <summary>
        /// Scans the list as pairs, with the DLL name at an even index and its title after it. It
        /// returns the title paired with the first matching name, or the name itself when nothing
        /// matches or the match is the last entry with no title. For example, the lines
        /// "Agent.Plugins.Vibrate.dll" and "Vibrate on inc. msg" map that DLL to that title.
        /// </summary>
        private string GetPluginName(ArrayList dict, string assembly)
        {
            string rval = assembly;
            string sn = String.Empty;
            for (int i = 0; i < dict.Count;i+=2)
            {
                sn = (string)dict[i];
                if (sn == assembly)
                {
                    if (dict.Count == i + 1)
                    {
                        rval = assembly;
                        break;
                    }
                    else
                    {
                        rval = (string)dict[i + 1];
                        break;
                    }
                }
            }
            return rval;
        }
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tabControl)
        {
            

            try
            {
                string apppath = Global.Config.settings_apppath;
                string fpath = apppath + "disabledplugins.txt";
                // file readers
                ArrayList spn = new ArrayList();
                StreamReader reader;
                string line;
                // A missing file is not an error; disabled plugins then show under their DLL
                // names.
                if (File.Exists(fpath))
                {
                    reader = new StreamReader(fpath, System.Text.Encoding.Default);
                    try
                    {
                        line = String.Empty;
                        while ((line = reader.ReadLine()) != null)
                        {
                            if (line.Length > 0)
                                spn.Add(line);
                        }
                    }
                    catch (Exception rex)
                    {
                        MessageBox.Show(@"Error while reading disabledplugins.txt(" + rex.Message + ")");
                    }
                    finally
                    {
                        if (reader != null) reader.Close();
                    }
                }


                // The setting holds DLL names separated by single spaces, ending in the trailing
                // space ReadConfig writes. So "a.dll b.dll " splits into "a.dll", "b.dll" and an
                // empty entry, which the length check skips.
                string[] names = Global.Config.settings_disabledplugins.Split(' ');

                if (names.Length > 0)
                {
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (names[i].Length > 0)
                        {
                            string dllname = names[i].Trim(' ');
                            string pn = GetPluginName(spn, dllname);

                            _plugins[dllname] = pn;
                        }
                    }
                }
                

                fenlerenTabItem tp = tabControl.AddItem(Global.Config.GetLangValue("[plug.selector]tabname"), Color.LightGray);
                tp.Tag = this;

                int vtop = 2;

                // Layout heights are doubled on a VGA screen unless QVGA mode is forced in the
                // config.
                int vgazoom=(Global.Config.settings_vgamode & !Global.Config.ReadBoolValue("interface_force_qvgamode", false)) ? 2 : 1;

                // Create LIST
                VScrollBar sb = new VScrollBar();
                // The scroll bar is created only to read its default width, so the single column
                // ends short of the list's own vertical scroll bar.
                int sbWidth = sb.Width;

                _list = new ListView();
                tp.tabsheet.Controls.Add(_list);
                _list.Left = 2;
                _list.Top = vtop;
                _list.Width = tp.tabsheet.ClientRectangle.Width - 4;
                // The bottom 50 pixels (100 on VGA) are left for the label placed under the list.
                _list.Height = tp.tabsheet.ClientRectangle.Height - 50*vgazoom;
                    
                _list.Activation = ItemActivation.TwoClick;
                _list.CheckBoxes = true;
                _list.FullRowSelect = true;
                _list.HeaderStyle = ColumnHeaderStyle.None;
                _list.View = View.Details;
                _list.Columns.Add(Global.Config.GetLangValue("[plug.selector]columnname"),_list.Width - sbWidth - 2, HorizontalAlignment.Left);


                _list.SelectedIndexChanged += new EventHandler(list_SelectedIndexChanged);
                // add enabled plugins
                foreach (dalreNorPlugin pl in Global.Plugins._plugins.Values)
                {
                    // Loaded plugins are listed checked and the disabled ones unchecked.
                    // DefaultChecked keeps this starting state, and Module.Name is the module file
                    // name. A built-in of this library goes by the name its own module would have,
                    // Agent.Plugins.<X>.dll, which gsForm checks before registering it.
                    MyListViewItem it = new MyListViewItem();
                    it.Text = pl.Name();
                    it.PluginDLLName = (pl.GetType().Module == GetType().Module) ? pl.GetType().Namespace + ".dll" : pl.GetType().Module.Name;
                    it.DefaultChecked = true;
                    it.Checked = true;
                    _list.Items.Add(it);
                }
                // add disabled plugins
                foreach (string tx in _plugins.Keys)
                {
                    // Disabled rows are taken from the hashtable, so their order is the
                    // hashtable's enumeration order, not the order in the setting.
                    MyListViewItem it = new MyListViewItem();
                    it.Text = (string)_plugins[tx];
                    it.PluginDLLName = tx; 
                    it.DefaultChecked = false;
                    it.Checked = false;
                    _list.Items.Add(it);
                }

                _label = new Label();
                tp.tabsheet.Controls.Add(_label);
                _label.Left = 2;
                _label.Top = vtop + _list.Height;
                _label.Width = tp.tabsheet.ClientRectangle.Width - 4;
                _label.Height = 50*vgazoom;
                _label.Text=Global.Config.GetLangValue("[plug.selector]labelname");
            }
            catch (Exception ex)
            {
                // Any failure while building the tab is only logged; an empty section is still
                // returned.
                Global.Config.ALog(ex.Message);
            }

            return new fenlerenViewTreeSettings_Section();
        }
        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }
        public void ReadConfig()
        {
            // If every row still has its starting state, nothing is written and no message is
            // shown.
            bool diffVals = false;
            foreach (MyListViewItem it in _list.Items)
            {
                if (it.Checked != it.DefaultChecked)
                {
                    diffVals = true;
                    break;
                }
            }
            if (!diffVals)
                return;

            StringBuilder sb = new StringBuilder(100);
            ArrayList sList = new ArrayList();
            // Each unchecked row adds its DLL name plus a space to the setting, and two lines to
            // the file: the DLL name, then the title. For example, unchecking the Vibrate plugin
            // gives "Agent.Plugins.Vibrate.dll " and those two lines. Checking every row leaves
            // both the setting and the file empty.
            foreach (MyListViewItem it in _list.Items)
            {
                if (!it.Checked)
                {
                    sb.Append(it.PluginDLLName + " ");
                    sList.Add(it.PluginDLLName);
                    sList.Add(it.Text);

                }
            }
            Global.Config.settings_disabledplugins = sb.ToString();
            string fpath = Global.Config.settings_apppath + "disabledplugins.txt";
            // The file is overwritten, not appended, so it holds only the rows unchecked now.
            StreamWriter writer=new StreamWriter(fpath, false,Encoding.Default);

            try
            {
                for (int i = 0; i < sList.Count; i++)
                {
                    writer.WriteLine((string)sList[i]);

                }
            }
            catch (Exception rex)
            {
                Global.Config.ALog(@"Error while reading disabledplugins.txt(" + rex.Message + ")");
            }
            finally
            {
                if (writer != null) writer.Close();
            }

            MessageBox.Show(Global.Config.GetLangValue("[plug.selector]exitmess"), "Selector");
        }
        public void CloseConfig()
        {
            if (_list != null)
                _list.Dispose();
            if (_label != null)
                _label.Dispose();
        }
        public void Start()
        {
        }
        public Object ProcessCommand(Object command)
        {
            return null;
        }
        public string Name()
        {
            return "Plugin selection";
        }
        public void Stop()
        {
        }
        /// <summary>
        /// Shows the description text with the first selected row's DLL name on a second line.
        /// </summary>
        private void list_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_label != null && _list.SelectedIndices.Count > 0)
            {
                MyListViewItem it = _list.Items[_list.SelectedIndices[0]] as MyListViewItem;
                _label.Text = Global.Config.GetLangValue("[plug.selector]labelname") + "\n" + it.PluginDLLName;
            }
        }
    }
}
