/*
 * Registers a chat dialog kind with the host, reads this plugin's display options from the global
 * config into static flags, builds the smiley table that every chat dialog paints from, and
 * provides a settings page for these options. Start runs once to register the dialog creator and
 * subscribe two notify events. After all plugins are initialised, defaults are filled in, options
 * are read and smileys are built, in that order. The settings page lives between StartConfig and
 * CloseConfig: ProcessOptions drives one list of entries through three stages, building the tree,
 * applying a preset to it, or writing it back to config. ReadConfig then pushes the changes to
 * every open NewChatDialog.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

using System.Windows.Forms;
using System.Collections;

using dalreNor.Controls;
using dalreNor.Core;
using ExtControls;

namespace Agent.Plugins.Chat
{
    public class ChatPlugin : dalreNorPlugin, dalreNorConfigControlPlugin
    {
        /// <summary>
        /// Only the first call to Start subscribes handlers; without this guard each later Start
        /// would add duplicate event handlers and register the dialog again.
        /// </summary>
        private bool _isFirstStart = true;

        /// <summary>
        /// Filled by ReadOption; until the after-init event runs, every flag stays false.
        /// InitSmiles and OnPaintSmile both branch on optSmilesAnimated, so it must match the table
        /// held in curr_smiles.
        /// </summary>
        public static bool optShowNick = false;
        public static bool optUseSmiles = false;
        public static bool optConcatMess = false;
        public static bool optSmilesAnimated = false;
        public static bool optShowTime = false;

        /// <summary>
        /// Smiley table handed to each new dialog; it is null until InitSmiles first runs, so a
        /// dialog created before then receives null.
        /// </summary>
        private ChatSmilesData curr_smiles;

        /// <summary>
        /// Snapshot taken in StartConfig so ReadConfig can tell whether font size, smiley use or
        /// animation changed while the page was open.
        /// </summary>
        private int last_font_size = 0;
        private bool last_use_smiles = false;
        private bool last_anim_smiles = false;

        /// <summary>
        /// These three exist only between StartConfig and CloseConfig; a null opt_tree is how
        /// ReadConfig knows the page was never built.
        /// </summary>
        private PropertyTree opt_tree;
        private Hashtable preset_values;
        private ComboBox cbx_preset;

        /// <summary>
        /// One attribute object reused for every smiley paint; its colour key is overwritten on
        /// each call, so it carries no state between smileys.
        /// </summary>
        ImageAttributes smileys_attr = new ImageAttributes();

        public void Start()
        {
			if (_isFirstStart)
			{
				dalreNorDialogInfo di = new dalreNorDialogInfo();
				di.DialogCreator = new fenlerenDialogCreate(OnNewDialogCreate);
				Global.RegisteredDialogs.Add("New Chat", di);
                Global.NotifyQueue.OnAfterInitPlugins += new dalreNorEvent(NotifyQueue_OnAfterInitPlugins);
                Global.NotifyQueue.OnAfterCreateContactDialog += new dalreNorEvent(NotifyQueue_OnAfterCreateContactDialog);
			}
            else
                ApplyOptions(false);
            _isFirstStart = false;
        }

        /// <summary>
        /// Ignores the command and answers every request with null.
        /// </summary>
        public object ProcessCommand(object command)
        {


            return null;
        }
     
        /// <summary>
        /// Defaults here apply only when a key is absent: nick display off, the other four on. The
        /// animation flag comes from a key that is not on this plugin's settings page.
        /// </summary>
        public void ReadOption()
        {
            optShowNick = Global.Config.ReadBoolValue("newchat_show_nick", false);
            optShowTime = Global.Config.ReadBoolValue("newchat_show_time", true);
            optUseSmiles = Global.Config.ReadBoolValue("newchat_use_smiles", true);
            optConcatMess = Global.Config.ReadBoolValue("newchat_concat_mess", true);
            optSmilesAnimated = Global.Config.ReadBoolValue("interface_animate_smileys", true);
        }

        /// <summary>
        /// Every new dialog shares the current smiley table; the owner contact is not used.
        /// </summary>
        private ImgsChatDialogControl OnNewDialogCreate(ContactItem owner)
        {
            NewChatDialog dialog = new NewChatDialog();

            dialog.SetSmiles(curr_smiles);

            return dialog;
        }

        public void Stop()
        {


        }

     
        public string Name()
        {
            return "New Chat";
        }

        private enum OptionsStage
		{
			Reading,
			Writing,
            Preset
		}
		private enum OptType
		{
			Sector,
			Integer,
			Boolean,
            Color
		}

        /// <summary>
        /// Gives the contact's stb control the shared text context menu; any failure, such as a
        /// missing interface entry giving a null, is swallowed so dialog creation carries on.
        /// </summary>
        private void NotifyQueue_OnAfterCreateContactDialog(object eventdata)
        {
            ContactItem owner = eventdata as ContactItem;

            if (owner == null)
                return;

            try
            {
                (owner["interface"] as ContactIFace).stb.ContextMenu = TextContextMenu.Menu;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parses the smiley setting, a space-separated list of text and index pairs with
        /// underscores standing for spaces. For "a_b 3 c 4" the loop maps "a b" to 3 and "c" to 4.
        /// The list must hold an even number of tokens, and each second token must parse as an
        /// integer.
        /// </summary>
        private void InitSmiles()
        {
            ChatSmilesData data = new ChatSmilesData();
            
            data.Clear();

            string smiles = Global.Config.settings_smileys;
            string[] pairs = smiles.Split(' ');
            // In static mode every smiley is a square cell as wide as the strip is high;
            // OnPaintSmile relies on this when it picks the cell by index times width.
            int h = Global.Config.smileys.Height;

            for (int i = 0; i < pairs.Length; i += 2)
            {
                int n = Convert.ToInt32(pairs[i + 1]);
                string str = pairs[i].Replace("_", " ");

                // Animated smileys keep their own size, and each frame timing is scaled by 100 and
                // appended to one shared period list in table order.
                if (optSmilesAnimated)
                {
                    fenlerenAnimatedSmile smile = Global.Config.animated_smileys[n];

                    data.AddCorr(str, n, smile.Width, smile.Height);
                    foreach (int timing in smile.FramesTiming)
                        data.AddPeriod(timing * 100);
                }
                else
                    data.AddCorr(str, n, h, h);
            }

            // The table does no drawing itself; it calls back into OnPaintSmile with the smiley
            // index and frame.
            data.OnPaintImage = new ChatSmilesData.OnPaintImageD(OnPaintSmile);

            // Open dialogs switch to the new table at once; an exception here is swallowed so
            // curr_smiles is still replaced below.
            try
            {
                ForeachDialog(delegate(NewChatDialog dialog)
                {
                    dialog.SetSmiles(data);
                });
            }
            catch
            {
                
            }

            // Stored last so that dialogs created from now on get the same table.
            curr_smiles = data;
        }

        /// <summary>
        /// Defaults are written before ReadOption so every key this plugin owns exists when read;
        /// InitSmiles must follow ReadOption because it depends on optSmilesAnimated.
        /// </summary>
        private void NotifyQueue_OnAfterInitPlugins(object eventdata)
        {
            SetDefaultConfigValues();
            ReadOption();
            InitSmiles();

            // Supplies five context-menu captions from the language table to the chat control.
            ChatControl.SetLangStrings(
                Global.Config.GetLangValue("[plug.newchat]copy"),
                Global.Config.GetLangValue("[plug.newchat]clear_all"),
                Global.Config.GetLangValue("[plug.newchat]copy_link"),
                Global.Config.GetLangValue("[plug.newchat]open_link"),
                Global.Config.GetLangValue("[plug.newchat]save_link")
                );
        }

        /// <summary>
        /// Copies one cell from a horizontal strip. Animated mode uses the smiley's own bitmap and
        /// picks the frame; static mode uses the shared strip and picks the smiley. With width 19
        /// and ix 3, the source rectangle starts at x = 57, y = 0.
        /// </summary>
        private void OnPaintSmile(Graphics g, int index, int x, int y, int width, int height, int frame_index)
        {
            int ix;
            Bitmap bm;

            if (optSmilesAnimated)
            {
                bm = Global.Config.animated_smileys[index].smiley;
                ix = frame_index;
            }
            else
            {
                bm = Global.Config.smileys;
                ix = index;
            }

            // The top-left pixel of the bitmap is taken as background; equal low and high keys
            // make exactly that colour transparent.
            Color key_color = bm.GetPixel(0, 0);

            smileys_attr.SetColorKey(key_color, key_color);

            g.DrawImage(bm, new Rectangle(x, y, width, height),
                ix * width, 0, width, height, GraphicsUnit.Pixel, smileys_attr);
        }

        /// <summary>
        /// The array alternates key and value: 40 entries give dim = 20 pairs, and for i = 1 key
        /// index 2 pairs with value index 3. A key is written only when the config has no value for
        /// it, so user settings survive.
        /// </summary>
        private void SetDefaultConfigValues()
        {
            string[] def_values = new string[] {
				"newchat_font_size", "9",
				"newchat_concat_mess", "True",
				"newchat_use_smiles", "True",
				"newchat_use_delim", "True",
				"newchat_show_nick", "False",
				"newchat_show_time", "True",
				"newchat_sel_message", "False",
				"newchat_sel_color2",Utils.ColorToString(Color.Aqua),
				"newchat_text_color2", Utils.ColorToString(Color.Black),
				"newchat_inc_time_color2", Utils.ColorToString(Color.Gray),
				"newchat_inc_text_color2", Utils.ColorToString(Color.Black),
				"newchat_inc_back_color2", Utils.ColorToString(Color.FromArgb(0xE6FEDE)),
				"newchat_out_time_color2", Utils.ColorToString(Color.Gray),
				"newchat_out_text_color2", Utils.ColorToString(Color.Black),
                "newchat_out_back_color2", Utils.ColorToString(Color.FromArgb(0xF2F2F2)),
				"newchat_info_color2", Utils.ColorToString(Color.FromArgb(0xD0D0FF)),
				"newchat_sys_req_color2", Utils.ColorToString(Color.FromArgb(0xFFC0C0)),
				"newchat_delim_color2", Utils.ColorToString(Color.Gray),
                "newchat_inc_hback_color2", Utils.ColorToString(Color.FromArgb(0xE0E0FF)),
                "newchat_out_hback_color2", Utils.ColorToString(Color.FromArgb(0xD0D0EF))
			};
            int i;
            int dim = def_values.Length / 2;

            for (i = 0; i < dim; ++i)
                if (Global.Config[def_values[i * 2]] == null)
                    Global.Config[def_values[i * 2]] = def_values[i * 2 + 1];
        }

        /// <summary>
        /// Drops the page references so a later ReadConfig does nothing; the controls themselves
        /// stay in the tab sheet's control collection.
        /// </summary>
        public void CloseConfig()
        {
            opt_tree = null;
            preset_values = null;
            cbx_preset = null;
        }

        public void ReadConfig()
        {
            // A settings screen built for another plugin alone never opened this page.
            if (opt_tree == null)
                return;

            // Tree values are copied into the config first, so ReadOption and the comparisons
            // below see the new settings.
            ProcessOptions(OptionsStage.Reading);

            ReadOption();

            // Passing last_font_size as the fallback means a missing font size key counts as
            // unchanged.
            bool change_settings = last_use_smiles != Global.Config.ReadBoolValue("newchat_use_smiles", true) ||
                last_font_size != Global.Config.ReadIntValue("newchat_font_size", last_font_size);

            // Animation is not on this page, but it can differ from the snapshot; a toggle needs a
            // rebuilt table because cell sizes and paint source both change.
            bool change_smiles = last_anim_smiles != optSmilesAnimated;

            if (change_smiles)
                InitSmiles();

            // Text is reformatted only when smiley use, font size or animation changed; other
            // changes are applied without reformatting.
            ApplyOptions(change_settings || change_smiles);
        }

        private void ApplyOptions(bool reformat_text)
        {
            ForeachDialog(delegate(NewChatDialog dialog)
            {
                dialog.ConfigureChat(reformat_text);
            });
        }

        /// <summary>
        /// Walks every contact and calls func only for a message log whose exact type is
        /// NewChatDialog, so subclasses are skipped; contacts without an interface or open dialog
        /// are passed over.
        /// </summary>
        public void ForeachDialog(ApplyToCIDelegate func)
        {
            foreach (string guid in Global.Contacts.Items.Keys)
            {
                ContactItem item = Global.Contacts.Items[guid] as ContactItem;

                ContactIFace iface = (ContactIFace)item["interface"];
                if (iface != null && iface.dialog != null && iface.dialog.messagelog != null &&
                        iface.dialog.messagelog.GetType() == typeof(NewChatDialog))
                {
                    NewChatDialog dialog = iface.dialog.messagelog as NewChatDialog;

                    if (dialog != null)
                        func(dialog);
                }
            }
        }

        /// <summary>
        /// Handles one settings entry for the given stage. Writing adds a header or a typed row
        /// filled from config; Reading writes the row back as text; Preset overwrites the row only
        /// when the preset table has its key.
        /// </summary>
        private void OptionElem(OptionsStage stage, OptType type,
			string name, string caption)
		{
			string elem_name;
			switch (stage)
			{
                #region Writing
                case OptionsStage.Writing:
				{
					// Captions come from the language table under the "[plug.newchat]" prefix.
					elem_name = Global.Config.GetLangValue("[plug.newchat]"+caption);

					switch (type)
					{
						case OptType.Sector:
							opt_tree.addHeader(elem_name);
							break;
                        case OptType.Integer:
							// The fallbacks 0, false and White apply only if the key is missing
							// from config.
							opt_tree.addInt(name, elem_name, Global.Config.ReadIntValue(name, 0));
							break;
						case OptType.Boolean:
							opt_tree.addBool(name, elem_name, Global.Config.ReadBoolValue(name, false));
							break;
                        case OptType.Color:
							opt_tree.addColor(name, elem_name, Global.Config.ReadColorValue(name, Color.White));
							break;
					}
					break;
				}
                #endregion
                #region Reading
                // Headers have no value, so the Sector type has no case here and is left alone.
                case OptionsStage.Reading:
				{
					switch (type)
					{
                        case OptType.Color:
							Global.Config[name] = Utils.ColorToString(opt_tree.getColor(name));
							break;
                        case OptType.Integer:
							Global.Config[name] = opt_tree.getInt(name).ToString();
							break;
						case OptType.Boolean:
							// Booleans are stored as "True" or "False", the same form
							// SetDefaultConfigValues writes.
							Global.Config[name] = opt_tree.getBool(name).ToString();
							break;
					}
					break;
				}
                #endregion
                #region Preset
                case OptionsStage.Preset:
                    {
                        // Headers pass a null name and are skipped.
                        if (name == null)
                            break;

                        // A key the preset leaves out keeps its current tree value; no preset sets
                        // newchat_sel_message, so choosing one never changes it.
                        if (preset_values[name] == null)
                            break;

                        switch (type)
                        {
                            case OptType.Integer:
                                // Preset values are kept as strings, so each is parsed back to the
                                // row's type here.
                                opt_tree.setInt(name, Convert.ToInt32(preset_values[name]));
                                break;
                            case OptType.Boolean:
                                opt_tree.setBool(name, Convert.ToBoolean(preset_values[name]));
                                break;
                            case OptType.Color:
                                opt_tree.setColor(name, Utils.ColorFromString((string)preset_values[name]));
                                break;
                        }
                        break;
                    }
                #endregion
            }
        }

        /// <summary>
        /// Takes the snapshot ReadConfig compares against, then builds the page: a preset label and
        /// combo on top, the property tree below. The margin is a third of one text line plus one
        /// pixel: a height of 13.6 gives (int)14.6 = 14, and 14 / 3 = 4.
        /// </summary>
        public fenlerenViewTreeSettings_Section StartConfig(fenlerenTab tab_control)
        {
            preset_values = new Hashtable();

            last_font_size = Global.Config.ReadIntValue("newchat_font_size", 0);
            last_use_smiles = Global.Config.ReadBoolValue("newchat_use_smiles", false);
            last_anim_smiles = optSmilesAnimated;
            
            Graphics g = tab_control.CreateGraphics();
            int margin = (int)(g.MeasureString("#", tab_control.Font).Height+1)/3;
            g.Dispose();
            
            fenlerenTabItem tab_item = tab_control.AddItem(Global.Config.GetLangValue("[plug.newchat]config"), Color.LightGray);
            
            tab_item.Tag = this;

            // tree
            opt_tree = new PropertyTree();

            Label lbl = new Label();
            lbl.Text = Global.Config.GetLangValue("[plug.newchat]preset") + ": ";
            g = tab_item.CreateGraphics();
            // Label is sized to its text plus four pixels, so the combo can start right after it.
            lbl.Width = (int)(g.MeasureString(lbl.Text, lbl.Font).Width) + 4;
            g.Dispose();
            lbl.Top = margin;
            lbl.Left = margin;

            cbx_preset = new ComboBox();

            cbx_preset.Items.Add("ala nConvers");
            cbx_preset.Items.Add("ala Miranda");
            cbx_preset.Items.Add("Hacker :-)");
            cbx_preset.Items.Add("High contrast");
            cbx_preset.Items.Add("Borland");
            cbx_preset.Items.Add("Sands");          

            cbx_preset.Left = lbl.Width + margin;
            cbx_preset.Top = margin;
            // The combo stretches to the page's right edge, minus two margins.
            cbx_preset.Width = tab_item.tabsheet.ClientRectangle.Width - cbx_preset.Left - 2 * margin;
            cbx_preset.TabStop = false;
            
            // Matching heights keeps the label level with the combo.
            lbl.Height = cbx_preset.Height;

            opt_tree.Left = 0;
            // The tree sits two margins below the combo and spans the full width; its height is
            // set in TabItemResized.
            opt_tree.Top = cbx_preset.Height + 2 * margin;
            opt_tree.Width = tab_item.tabsheet.ClientRectangle.Width;

            tab_item.tabsheet.Controls.Add(cbx_preset);
            tab_item.tabsheet.Controls.Add(lbl);
            tab_item.tabsheet.Controls.Add(opt_tree);


            // build tree
            {
                // Rows must be added before buildTree is called below.
                ProcessOptions(OptionsStage.Writing);
            }

            opt_tree.confColWidths(3, 4);
            opt_tree.buildTree();

            cbx_preset.SelectedIndexChanged +=new EventHandler(cbxPreset_SelectedIndexChanged);
            tab_item.ItemResized +=new fenlerenTabItem.ItemResizedHandler(TabItemResized);
            // The page already has its size, so the tree is stretched once now.
            TabItemResized(tab_item, EventArgs.Empty);

            // Both StartConfig and MinimalConfig return a new, empty section object.
            return new fenlerenViewTreeSettings_Section();
        }

        private void TabItemResized(object sender, EventArgs e)
        {            
            fenlerenTabItem item = sender as fenlerenTabItem;
            // Fills the space from the tree's top to the bottom of the page.
            opt_tree.Height = item.tabsheet.ClientRectangle.Height - opt_tree.Top;
        }

        public fenlerenViewTreeSettings_Section MinimalConfig()
        {
            return new fenlerenViewTreeSettings_Section();
        }

        private void cbxPreset_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Cleared first so keys from an earlier preset cannot leak into this one; with no
            // selection (index -1) no case matches, the table stays empty and the Preset stage
            // changes nothing.
            preset_values.Clear();

            switch (cbx_preset.SelectedIndex)
            {
                                // ala nConversation
                case 0: Preset1(); break;
                                            // ala Miranda
                case 1: Preset2(); break;
                                            // Hacker :-)
                case 2: Preset3(); break;
                                            // High contrast
                case 3: Preset4(); break;
                                            // Borland
                case 4: Preset5(); break;
                                            // Sands
                case 5: Preset6(); break;
            }

            // Only the tree rows change here; the config is not written until ReadConfig runs the
            // Reading stage.
            ProcessOptions(OptionsStage.Preset);
        }

        /// <summary>
        /// One ordered list serves all three stages, so building the page, reading it back and
        /// applying presets stay in step. A key added here also needs a default in
        /// SetDefaultConfigValues, or its row falls back to OptionElem's constant. Incoming and
        /// outgoing sections reuse caption names but write distinct keys.
        /// </summary>
        private void ProcessOptions(OptionsStage stage)
        {
            OptionElem(stage, OptType.Sector, null, "total");
            OptionElem(stage, OptType.Integer, "newchat_font_size", "font_size");

            OptionElem(stage, OptType.Boolean, "newchat_use_smiles", "use_smiley");
            OptionElem(stage, OptType.Boolean, "newchat_concat_mess", "concat_mess");
            OptionElem(stage, OptType.Boolean, "newchat_show_nick", "show_nick");
            OptionElem(stage, OptType.Boolean, "newchat_show_time", "show_time");

            OptionElem(stage, OptType.Color, "newchat_text_color2", "text_color");
            OptionElem(stage, OptType.Color, "newchat_info_color2", "info_color");
            OptionElem(stage, OptType.Color, "newchat_sys_req_color2", "sys_req_color");
            OptionElem(stage, OptType.Color, "newchat_sel_color2", "sel_color");

            OptionElem(stage, OptType.Boolean, "newchat_use_delim", "use_delim");
            OptionElem(stage, OptType.Color, "newchat_delim_color2", "delim_color");

            OptionElem(stage, OptType.Boolean, "newchat_sel_message", "sel_message");


            OptionElem(stage, OptType.Sector, null, "incoming_opt");

            OptionElem(stage, OptType.Color, "newchat_inc_time_color2", "time_color");
            OptionElem(stage, OptType.Color, "newchat_inc_text_color2", "text_color");
            OptionElem(stage, OptType.Color, "newchat_inc_back_color2", "back_color");
            OptionElem(stage, OptType.Color, "newchat_inc_hback_color2", "history_back");


            OptionElem(stage, OptType.Sector, null, "outgoing_opt");

            OptionElem(stage, OptType.Color, "newchat_out_time_color2", "time_color");
            OptionElem(stage, OptType.Color, "newchat_out_text_color2", "text_color");
            OptionElem(stage, OptType.Color, "newchat_out_back_color2", "back_color");
            OptionElem(stage, OptType.Color, "newchat_out_hback_color2", "history_back");
        }

        /// <summary>
        /// Sets the same 19 keys as every other preset, with values equal to the defaults in
        /// SetDefaultConfigValues.
        /// </summary>
        private void Preset1()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "True";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "False";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_sel_color2"] = Utils.ColorToString(Color.Aqua);

            preset_values["newchat_inc_time_color2"] = Utils.ColorToString(Color.Gray);
            preset_values["newchat_inc_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_back_color2"] = Utils.ColorToString(Color.FromArgb(0xE6FEDE));
            preset_values["newchat_inc_hback_color2"] = Utils.ColorToString(Color.FromArgb(0xE0E0FF));

            preset_values["newchat_out_time_color2"] = Utils.ColorToString(Color.Gray);
            preset_values["newchat_out_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_out_back_color2"] = Utils.ColorToString(Color.FromArgb(0xF2F2F2));
            preset_values["newchat_out_hback_color2"] = Utils.ColorToString(Color.FromArgb(0xD0D0EF));

            preset_values["newchat_info_color2"] = Utils.ColorToString(Color.FromArgb(0xD0D0FF));
            preset_values["newchat_sys_req_color2"] = Utils.ColorToString(Color.FromArgb(0xFFC0C0));
            preset_values["newchat_delim_color2"] = Utils.ColorToString(Color.Gray);
        }

        /// <summary>
        /// Turns off message joining, smileys and the delimiter, and turns on nicks.
        /// </summary>
        private void Preset2()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "False";
            preset_values["newchat_use_smiles"] = "False";
            preset_values["newchat_use_delim"] = "False";
            preset_values["newchat_show_nick"] = "True";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_sel_color2"] = Utils.ColorToString(Color.Aqua);

            preset_values["newchat_inc_time_color2"] = Utils.ColorToString(Color.Blue);
            preset_values["newchat_inc_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_back_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_inc_hback_color2"] = Utils.ColorToString(Color.FromArgb(0xF0F0F0));

            preset_values["newchat_out_time_color2"] = Utils.ColorToString(Color.Blue);
            preset_values["newchat_out_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_out_back_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_out_hback_color2"] = Utils.ColorToString(Color.FromArgb(0xF0F0F0));

            preset_values["newchat_info_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_sys_req_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_delim_color2"] = Utils.ColorToString(Color.Gray);
        }

        /// <summary>
        /// Smileys off, nicks on, light text on dark backgrounds.
        /// </summary>
        private void Preset3()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "False";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "True";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = Utils.ColorToString(Color.LightGreen);
            preset_values["newchat_sel_color2"] = Utils.ColorToString(Color.DarkGreen);

            preset_values["newchat_inc_time_color2"] = Utils.ColorToString(Color.Green);
            preset_values["newchat_inc_text_color2"] = Utils.ColorToString(Color.LightGreen);
            preset_values["newchat_inc_back_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_hback_color2"] = Utils.ColorToString(Color.FromArgb(0x202020));

            preset_values["newchat_out_time_color2"] = Utils.ColorToString(Color.Green);
            preset_values["newchat_out_text_color2"] = Utils.ColorToString(Color.LightGreen);
            preset_values["newchat_out_back_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_out_hback_color2"] = Utils.ColorToString(Color.FromArgb(0x202020));

            preset_values["newchat_info_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_sys_req_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_delim_color2"] = Utils.ColorToString(Color.LightGreen);
        }

        /// <summary>
        /// All flags on, with black text on white throughout.
        /// </summary>
        private void Preset4()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "True";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "True";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_sel_color2"] = Utils.ColorToString(Color.Gray);

            preset_values["newchat_inc_time_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_back_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_inc_hback_color2"] = Utils.ColorToString(Color.White);

            preset_values["newchat_out_time_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_out_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_out_back_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_out_hback_color2"] = Utils.ColorToString(Color.White);

            preset_values["newchat_info_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_sys_req_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_delim_color2"] = Utils.ColorToString(Color.Black);
        }

        /// <summary>
        /// Smileys off, nicks on, yellow text on dark blue.
        /// </summary>
        private void Preset5()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "False";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "True";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = Utils.ColorToString(Color.Yellow);
            preset_values["newchat_sel_color2"] = Utils.ColorToString(Color.Blue);

            preset_values["newchat_inc_time_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_inc_text_color2"] = Utils.ColorToString(Color.Yellow);
            preset_values["newchat_inc_back_color2"] = Utils.ColorToString(Color.DarkBlue);
            preset_values["newchat_inc_hback_color2"] = Utils.ColorToString(Color.DarkBlue);

            preset_values["newchat_out_time_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_out_text_color2"] = Utils.ColorToString(Color.Yellow);
            preset_values["newchat_out_back_color2"] = Utils.ColorToString(Color.DarkBlue);
            preset_values["newchat_out_hback_color2"] = Utils.ColorToString(Color.DarkBlue);

            preset_values["newchat_info_color2"] = Utils.ColorToString(Color.DarkBlue);
            preset_values["newchat_sys_req_color2"] = Utils.ColorToString(Color.DarkBlue);
            preset_values["newchat_delim_color2"] = Utils.ColorToString(Color.Gray);
        }

        /// <summary>
        /// Several colours here are given as signed ARGB integers instead of named colours.
        /// </summary>
        private void Preset6()
        {
            preset_values["newchat_font_size"] = "9";
            preset_values["newchat_concat_mess"] = "True";
            preset_values["newchat_use_smiles"] = "True";
            preset_values["newchat_use_delim"] = "True";
            preset_values["newchat_show_nick"] = "False";
            preset_values["newchat_show_time"] = "True";

            preset_values["newchat_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_sel_color2"] = Utils.ColorToString(Color.FromArgb(-2500352));

            preset_values["newchat_inc_time_color2"] = Utils.ColorToString(Color.Olive);
            preset_values["newchat_inc_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_inc_back_color2"] = Utils.ColorToString(Color.FromArgb(-1118034));
            preset_values["newchat_inc_hback_color2"] = Utils.ColorToString(Color.FromArgb(-527141));

            preset_values["newchat_out_time_color2"] = Utils.ColorToString(Color.Olive);
            preset_values["newchat_out_text_color2"] = Utils.ColorToString(Color.Black);
            preset_values["newchat_out_back_color2"] = Utils.ColorToString(Color.FromArgb(-1315438));
            preset_values["newchat_out_hback_color2"] = Utils.ColorToString(Color.FromArgb(-329510));

            preset_values["newchat_info_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_sys_req_color2"] = Utils.ColorToString(Color.White);
            preset_values["newchat_delim_color2"] = Utils.ColorToString(Color.FromArgb(-4015587));
        }
    }
}
