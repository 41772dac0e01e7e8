/*
 * Provides an in-place settings editor on top of the tree view. Each row comes from one
 * '|'-separated definition string passed to AddSettingsNode. Its current value is read from
 * Global.Config under a key taken from that string, and it is stored with the row in a
 * fenlerenViewTreeSettingsData. A click on the row's control block, or Return on a selected leaf,
 * calls OpenControl. That method either flips a checkbox value or creates a
 * fenlerenViewTreeSettings_TextBox, which lays a TextBox or ComboBox over the row. That overlay
 * writes its text back to selected_value when it closes. At most one overlay is tracked in
 * _current_control, and scrolling or opening another row closes it.
 */
using System;
using System.Collections.Generic;
using dalreNor.Controls.fenlerenView;
using System.Drawing;
using dalreNor.Core;
using System.Windows.Forms;

namespace dalreNor.Controls {
/// <summary>
/// Settings editor tree. Each leaf carries an fenlerenViewTreeSettingsData in Tag and is edited in
/// place, either by toggling a checkbox or through an overlaid TextBox or ComboBox.
/// </summary>
public class fenlerenViewTreeSettings: fenlerenViewTree {
	/// <summary>
	/// The open overlay editor, or null when no row is being edited.
	/// </summary>
	private fenlerenViewTreeSettings_TextBox _current_control = null;
	private int IconsSize = 16;

	public fenlerenViewTreeSettings(Rectangle size,int IconsSize) {
		// Refresh stays locked while the collections and templates are built, and is unlocked only
		// at the end after SetSize.
		_lock_refresh = true;
		InitComponent(false, false);
		items = new fenlerenViewItemNodesCollection();
		fenlerenViewNodeCollection nodecol = new fenlerenViewNodeCollection();
		nodecol.owner = this;
		nodecol.Values.DisableSorting = true;
		blocks = nodecol;
		templates = new fenlerenViewTemplateCollection();
		fonts = new fenlerenViewFontCollection();
		(items as fenlerenViewItemNodesCollection).TemplateID = AddTemplate(new fenlerenViewTemplateSettings());
		(templates[(items as fenlerenViewItemNodesCollection).TemplateID] as fenlerenViewTemplateSettings).ImagesHeight=IconsSize;
		this.IconsSize = IconsSize;
		this.ColumnsCount = 1;
		// Both click handlers are attached, and they run in subscription order: the tree's own
		// handler first, then the settings handler.
		BlockClick += new fenlerenViewOnClick(fenlerenViewTree_BlockClick);
		BlockClick+=new fenlerenViewOnClick(fenlerenViewTreeSettings_BlockClick);
		KeyUp += new KeyEventHandler(fenlerenViewTreeSettings_KeyUp);
		vs.ValueChanged += new EventHandler(vs_ValueChanged);
		_enable_select = false;
		_onlyfullblockdraw = true;
		SetSize(size);
		_lock_refresh = false;
	}
	/// <summary>
	/// The overlay is positioned from the block's place when it opened, so any scroll commits and
	/// closes it instead of leaving it over the wrong row.
	/// </summary>
	private void vs_ValueChanged(object sender, EventArgs e) {
		if (_current_control!=null) {
			_current_control.StopEdit();
			_current_control=null;
		}
	}
	private void fenlerenViewTreeSettings_KeyUp(object sender, KeyEventArgs e) {
		if (e.KeyCode==Keys.Return) {
			bool grp=false;
			if (_SelectedNode!=null) {
				grp=_SelectedNode.IsGroup;
			} else {
				return;
			}
			if (!grp) {
				if (_SelectedNode.Tag!=null) {
					// This is an exact type match, so a subclass of fenlerenViewTreeSettingsData
					// in Tag is not opened.
					if (_SelectedNode.Tag.GetType()==typeof(fenlerenViewTreeSettingsData)) {
						fenlerenViewTreeSettingsData dt=(fenlerenViewTreeSettingsData)_SelectedNode.Tag;
						OpenControl(dt);
						e.Handled=true;
						return;
					}
				}
			}
		}
	}
	private void fenlerenViewTreeSettings_BlockClick(object sender, fenlerenViewClickData eventdata) {
		if (eventdata.BlockID!=-1) {
			if (eventdata.block!=null) {
				object dt=eventdata.block.owner;
				if (dt!=null) {
					if (dt.GetType()==typeof(fenlerenViewTreeSettingsData)) {
						fenlerenViewTreeSettingsData newdt=(fenlerenViewTreeSettingsData)dt;
						// The editor opens only when the clicked block is the row's control block;
						// clicks on the caption do nothing here.
						if (newdt.control_block==eventdata.block){
							OpenControl(newdt);
						}
					}
				}
			}
		}
	}
	private void OpenControl(fenlerenViewTreeSettingsData dt) {
		switch (dt.ControlStyle) {
			// A checkbox keeps its state as the strings "True" and "False". Any other value counts
			// as unchecked, so the first toggle sets it to "True". The icon is picked as a column
			// of the image strip, at x = IconsSize*15 or IconsSize*14.
			case fenlerenViewControlTypes.Checkbox:
				if (dt.selected_value=="True") {
					dt.selected_value="False";
					dt.control_block.ImageRectangle=new Rectangle(IconsSize*15,0,IconsSize,IconsSize);
				} else {
					dt.selected_value="True";
					dt.control_block.ImageRectangle=new Rectangle(IconsSize*14,0,IconsSize,IconsSize);
				}
				Focus();
				Invalidate();
				break;
			default:
				// A color row is edited as its text ("#RRGGBB"), like a text row. An editor still
				// open (no lost-focus commit on "MSP") is committed and closed first.
				if (_current_control!=null) _current_control.StopEdit();
				fenlerenViewTreeSettings_TextBox tb=new fenlerenViewTreeSettings_TextBox();
				// A combobox overlay starts on the second-to-last block of the node. StartEdit
				// then widens it by the control block's width so that it covers both.
				if (dt.ControlStyle==fenlerenViewControlTypes.Combobox) {
					tb.block=dt.node.blocks[dt.node.blocks.Count-2];
				} else {
					tb.block=dt.node.blocks[dt.node.blocks.Count-1];
				}
				tb.dt=dt;
				tb.parent=this;
				tb.StartEdit(dt.ControlStyle);
				_current_control=tb;
				break;
		}
	}
	/// <summary>
	/// Gives the open editor's live text, or an empty string when no row is being edited. Setting
	/// it with no editor open does nothing.
	/// </summary>
	public override string Text {
		get {
			if (_current_control!=null) {
				return _current_control.Text;
			}
			return string.Empty;
		}
		set {
			if (_current_control!=null) {
				_current_control.Text=value;
			}
		}
	}

	public fenlerenViewNodeCollection CreateNewNodes() {
		fenlerenViewNodeCollection nodecol=new fenlerenViewNodeCollection();
		nodecol.Values.DisableSorting = true;
		SetNodes(nodecol);
		return nodecol;
	}
	public fenlerenViewNodeCollection GetNodes() {
		return (fenlerenViewNodeCollection)blocks;
	}
	public void SetNodes(fenlerenViewNodeCollection nd) {
		nd.owner=this;
		blocks=nd;
	}
	/// <summary>
	/// Fields are read relative to BeginGroup, which is 3 when field 0 is "!". In that case fields
	/// 1 and 2 are the group's and row's sort levels. From BeginGroup onward the fields are: group
	/// caption key, config key, row caption key, percent, control type 1 to 5, and default value.
	/// Example: "Main|lang|Language|50|3|en|en|de" makes a combobox under "Main" that shows
	/// Config["lang"], or "en" when that key is unset.
	/// </summary>
	public void AddSettingsNode(string dt) {
		string[] dtr=dt.Split('|');
		int BeginGroup=dtr[0]=="!"?3:0;
		// Groups are matched by their translated caption, so definitions that share a group key
		// are added to one group node.
		fenlerenViewTreeNode grp=Nodes.FindByCaption(Global.Config.GetLangValue(dtr[BeginGroup]), true);
		if (grp==null) {
			grp=new fenlerenViewTreeNode();
			grp.IsGroup=true;
			grp.Text=Global.Config.GetLangValue(dtr[BeginGroup]);
			grp.Collapsed=false;
			grp.ImageIndex=grp.Collapsed?0:1;
			if (BeginGroup==3) {
				grp.SortLevel=dtr[1];
			}
			Nodes.Add(grp);
		}
		fenlerenViewTreeNode node=new fenlerenViewTreeNode();
		node.Text=Global.Config.GetLangValue(dtr[BeginGroup+2]);
		if (BeginGroup==3) {
			node.SortLevel=dtr[2];
		}
		fenlerenViewTreeSettingsData tr=new fenlerenViewTreeSettingsData();
		tr.value=dtr;
		tr.node=node;

		// A type code outside "1" to "5" leaves ControlStyle at its default value.
		switch (dtr[BeginGroup+4]) {
			case "1":
				tr.ControlStyle=fenlerenViewControlTypes.Checkbox;
				break;
			case "2":
				tr.ControlStyle=fenlerenViewControlTypes.Textbox;
				break;
			case "3":
				tr.ControlStyle=fenlerenViewControlTypes.Combobox;
				break;
			case "4":
				tr.ControlStyle=fenlerenViewControlTypes.Color;
				break;
			case "5":
				tr.ControlStyle=fenlerenViewControlTypes.PasswordText;
				break;
		}
		tr.percent=int.Parse(dtr[BeginGroup+3]);
		tr.selected_value=Global.Config[dtr[BeginGroup+1]];
		if (tr.selected_value==null) {
			tr.selected_value=dtr[BeginGroup+5];
		}
		node.Tag=tr;
		Add(grp,node);
		// The refresh runs for every row added, including each string passed to the array
		// overload.
		ForceRefreshItems();
	}
	public void AddSettingsNode(string[] dt) {
		foreach(string str in dt) {
			this.AddSettingsNode(str);
		}
	}
	/// <summary>
	/// Copies the open editor's text into its data without closing it, so values can be read while
	/// a row is still being edited.
	/// </summary>
	public void ReadSettings() {
		if (_current_control!=null) {
			_current_control.dt.selected_value=_current_control.Text;
		}
	}
}
/// <summary>
/// One overlay edit session. StartEdit creates and places the control. tb_LostFocus commits its
/// text to dt, removes the control and disposes it. StopEdit forces that commit from outside.
/// </summary>
class fenlerenViewTreeSettings_TextBox {
	public fenlerenViewBlock block;
	public fenlerenViewTreeSettingsData dt;
	public fenlerenViewTreeSettings parent;
	private Control tb;

	public void StartEdit(fenlerenViewControlTypes type) {
		if (type==fenlerenViewControlTypes.Textbox || type==fenlerenViewControlTypes.Color) {
			tb=new TextBox();
		    tb.KeyDown+=new KeyEventHandler(tb_KeyDown);
			// On "MSP" no lost-focus handler is attached, so the edit is committed only by Up,
			// Down or StopEdit. The tree's TabStop is turned off while the editor is open.
			if (Global.RunningDevice!="MSP") {
				tb.LostFocus+=new EventHandler(tb_LostFocus);
			} else parent.TabStop=false;
		}
		if (type==fenlerenViewControlTypes.PasswordText) {
			tb=new TextBox();			
			((TextBox)tb).PasswordChar='*';
		    tb.KeyDown+=new KeyEventHandler(tb_KeyDown);
			if (Global.RunningDevice!="MSP") {
				tb.LostFocus+=new EventHandler(tb_LostFocus);
			} else parent.TabStop=false;
		}
		// A combobox is a drop-down list only, so the committed text is always one of the listed
		// choices. It is always committed on lost focus, whatever the device.
		if (type==fenlerenViewControlTypes.Combobox) {
			tb=new ComboBox();
			// Combobox choices are taken from field 6 onward of the raw definition, 9 with the sort
			// prefix.
			for(int i=dt.value[0]=="!"?9:6;i<dt.value.Length;i++) {
				((ComboBox)tb).Items.Add(dt.value[i]);
			}
			((ComboBox)tb).DropDownStyle=ComboBoxStyle.DropDownList;
			tb.LostFocus+=new EventHandler(tb_LostFocus);
		}
		// parent.Top cancels out, so the overlay's top is block.AbsTop.
		tb.Top=parent.Top+block.AbsTop-parent.Top;
		tb.Left=block.ClientRectangle.X;
		tb.Width=block.ClientRectangle.Width;
		tb.Height=dt.control_block.ClientRectangle.Height;
		tb.Text=block.Text;
		this.parent.Controls.Add(tb);
		if (type==fenlerenViewControlTypes.Combobox) {
			tb.Width+=dt.control_block.ClientRectangle.Width;
			tb.Show();
		}
		tb.Focus();
	}
	public void StopEdit() {
		if (tb!=null) {
			// The handler is detached before the commit is forced, so the control losing focus
			// cannot start a second commit.
			tb.LostFocus-=new EventHandler(tb_LostFocus);
			tb_LostFocus(this,null);
		}
	}
	private void tb_KeyDown(object sender,KeyEventArgs e) {
		// Up and Down commit the edit and hand navigation back to the tree.
		if (e.KeyCode==Keys.Down|| e.KeyCode==Keys.Up) {
			tb_LostFocus(sender,null);
			e.Handled=true;
			parent.TabStop=true;
		}
	}
	/// <summary>
	/// Set while a commit is running, so that a nested call returns at once instead of removing and
	/// disposing the control twice.
	/// </summary>
	private bool flag=false;
	private void tb_LostFocus(object sender, EventArgs e) {
		if(flag) return;
		flag=true;
		this.parent.Controls.Remove(tb);
		if (dt.ControlStyle==fenlerenViewControlTypes.PasswordText) {
			// A password row shows one '*' per character, while selected_value keeps the real
			// text.
			dt.visible_value=GetPassChar(tb.Text);
		} else {
			dt.visible_value=tb.Text;
		}
		dt.selected_value=tb.Text;
		tb.Dispose();
		tb=null;
		parent.Invalidate();
		parent.TabStop=true;
		flag=false;
	}
	private string GetPassChar(string text) {
		string result=string.Empty;
		for(int i=0;i<text.Length;i++) {
			result+="*";
		}
		return result;
	}
	/// <summary>
	/// After the editor has closed, tb is null and the committed selected_value is returned
	/// instead.
	/// </summary>
	public string Text {
		get {
			if (tb!=null) {
				return tb.Text;
			}
			return dt.selected_value;
		}
		set {
			if (tb!=null) {
				tb.Text=value;
			}
		}
	}
}
}
