using System;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Microsoft.WindowsCE.Forms;
using dalreNor.Core;
using dalreNor.Controls;


namespace Agent.Plugins.SelectSmileys
{
    /// <summary>
    /// Adds a toolbar button that opens the smiley picker for the selected contact tab. The SIP is
    /// disabled while the picker is open, and its earlier state is restored when it closes.
    /// </summary>
    public class SelectSmileysPlugin : dalreNorPlugin
    {
        private bool _firstrun = true;
        private bool _isShown;
        private SmilesForm _smilesForm;
        private fenlerenToolbarButton _toolBarButton;
        private Agent.Interface.gsForm _mainForm;
        private InputPanel _iPanel;
        private bool _wasSIPEnabled;

        #region Function declarations
        [DllImport("coredll.dll")]
        static extern bool SipShowIM(int dwFlag);
        #endregion
        public SelectSmileysPlugin()
        {
        }
        private void LoadImages()
        {
        }
        /// <summary>
        /// Toggles the picker: a second press closes it. It opens only when the selected tab's Tag
        /// is a ContactItem.
        /// </summary>
        private void ShowSmilesWindow()
        {
            try
            {
                if (!_isShown)
                {
                    fenlerenTabItem sItem = _mainForm.tabControl.Selected;
                    if (!(sItem.Tag is ContactItem))
                    {
                        // No picker opens to restore the input panel the click disabled.
                        if (_iPanel != null)
                            _iPanel.Enabled = _wasSIPEnabled;
                        return;
                    }
                    ContactItem c = sItem.Tag as ContactItem;
                    SmilesForm fm = new SmilesForm();
                    fm.ci = c;
                    fm.FormBorderStyle = FormBorderStyle.None;
                    // The host places a form itself unless it is placed by hand. The picker is as
                    // wide as the main form's client area its layout uses, and the resize snaps
                    // its height to ActualHeight.
                    fm.StartPosition = FormStartPosition.Manual;
                    fm.Width = Global.MainForm.ClientRectangle.Width;
                    fm.Left = 0;
                    // ActualHeight lays the form out, and Top puts the form's bottom edge at the
                    // toolbar's bottom edge.
                    fm.Top = Global.MainToolBar.Bounds.Bottom - fm.ActualHeight;
                    fm.Closed += new EventHandler(frm_Closed);
                    fm.LostFocus += new EventHandler(frm_LostFocus);
                    fm.Show();
                    fm.BringToFront();
                    // Both fields are reset in frm_Closed, so they follow the open form.
                    _isShown = true;
                    _smilesForm = fm;
                }
                else
                {
                    if (_smilesForm != null)
                        _smilesForm.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }
        /// <summary>
        /// Tapping outside the picker closes it and restores the saved SIP state.
        /// </summary>
        private void frm_LostFocus(object sender, EventArgs e)
        {
            // The picker's own scroll bar taking the focus leaves it open.
            if (_smilesForm != null && _smilesForm.ContainsFocus) return;
            if (_smilesForm != null)
                _smilesForm.Close();
            if(_iPanel!=null)
                _iPanel.Enabled = _wasSIPEnabled;
        }
        /// <summary>
        /// Also runs when a tab change closes the picker, so it focuses the input of whichever tab
        /// is selected by then, if that is a contact's. The caret goes to the end of the text.
        /// </summary>
        private void frm_Closed(object sender, EventArgs e)
        {
            _isShown = false;
            _smilesForm = null;
            fenlerenTabItem sItem=_mainForm.tabControl.Selected;
            ContactItem c = sItem.Tag as ContactItem;
            if (c != null)
            {
                ContactIFace f = (ContactIFace)c["interface"];
                f.stb.Focus();
                f.stb.SelectionLength = 0;
                if (f.stb.Text.Length > 0)
                {
                    f.stb.SelectionStart = f.stb.Text.Length;
                }
                else
                    f.stb.SelectionStart = 0;
            }

            // This may also run after frm_LostFocus; both apply the same saved value.
            if (_iPanel != null)
                _iPanel.Enabled = _wasSIPEnabled;
        }
        private void MainToolBar_ButtonClick(object sender, fenlerenToolbarButton btn)
        {
            if (btn != null)
            {
                // Only the button added in Start is handled; every other button is ignored here.
                if (btn.FunctionName == "ToolBarSmileIcon")
                {
                    // SIP issues
                    if (_iPanel != null)
                    {
                        // The state is saved before disabling so the closing handlers can put it
                        // back; a press that closes the open picker keeps the state saved when it
                        // opened.
                        if (!_isShown)
                            _wasSIPEnabled = _iPanel.Enabled;
                        _iPanel.Enabled = false;
                    }
                    else
                        _wasSIPEnabled = false;


                    fenlerenTabItem sItem = _mainForm.tabControl.Selected;
                    object c = sItem.Tag;

                    ShowSmilesWindow();
                }
            }
        }
        /// <summary>
        /// The picker is tied to one contact, so switching tabs closes it.
        /// </summary>
        private void tabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_smilesForm != null)
            {
                _smilesForm.Close();
                Global.MainForm.Focus();
            }
        }
        public void Start()
        {
            // A second Start adds no second button or handler. Stop removes nothing, so both stay
            // after Stop.
            if (_firstrun)
            {
                LoadImages();
                _toolBarButton = new fenlerenToolbarButton();
                _toolBarButton.ButtonType = dalreNorToolBarButtonType.TBB_BUTTON_WSPLIT_RIGHT;

                _toolBarButton.ImageIndex = Global.Images["INTF_SS_TOOLBAR"];
                _toolBarButton.FunctionName = "ToolBarSmileIcon";
                // The button is inserted at toolbar position 6.
                Global.MainToolBar.Insert(6, _toolBarButton);

                _mainForm = Global.MainForm as Agent.Interface.gsForm;
                _mainForm.Menu = new MainMenu();

                // inputpanel 
                _iPanel = _mainForm.iPanel;

                Global.MainToolBar.ButtonClick += new fenlerenToolbarClick(MainToolBar_ButtonClick);
                _mainForm.tabControl.SelectedIndexChanged += new SelectedHandler(tabControl_SelectedIndexChanged);
                _firstrun = false;
            }
        }
        public string Name()
        {
            return "Interface smiles";
        }
        public Object ProcessCommand(Object command)
        {
            return null;
        }
        public void Stop()
        {
        }
    }
}
