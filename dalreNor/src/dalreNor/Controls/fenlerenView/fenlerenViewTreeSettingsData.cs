using System;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Data of one settings row. value is the split definition line, selected_value the current
    /// value (shown in the row's value block), visible_value the text the editor last showed.
    /// </summary>
    public class fenlerenViewTreeSettingsData
    {
        public fenlerenViewControlTypes ControlStyle = fenlerenViewControlTypes.NONE;
        public string[] value;
        public string visible_value;
        public int percent = 0;
        public fenlerenViewTreeNode node;
        public fenlerenViewBlock control_block;
        internal fenlerenViewBlock value_block;

        private string _selected_value;
        public string selected_value
        {
            get
            {
                return _selected_value;
            }
            set
            {
                _selected_value = value;
                if (value_block != null) value_block.Text = value;
            }
        }

        public fenlerenViewTreeSettingsData()
        {
        }
    }
}
