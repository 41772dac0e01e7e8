using System;
using System.Drawing;

namespace dalreNor.Controls.fenlerenView
{
    /// <summary>
    /// Base of the templates. The view gives every template its layout width through SetWidth
    /// before it lays items out.
    /// </summary>
    public abstract class fenlerenViewTemplate : ImgsViewTemplate
    {
        protected Color _backcolor = Color.White;
        protected Color _forecolor = Color.Black;
        /// <summary>
        /// Stays 0 until the view calls SetWidth; layout code should read it only after that.
        /// </summary>
        protected int _width = 0;

        public fenlerenViewTemplate()
        {
        }

        public Color BackColor
        {
            get
            {
                return _backcolor;
            }
            set
            {
                _backcolor = value;
            }
        }

        public Color ForeColor
        {
            get
            {
                return _forecolor;
            }
            set
            {
                _forecolor = value;
            }
        }

        /// <summary>
        /// Note the argument order: foreground first, then background.
        /// </summary>
        public void SetColors(Color fore, Color back)
        {
            _forecolor = fore;
            _backcolor = back;
        }

        public void SetWidth(int width)
        {
            _width = width;
        }

        /// <summary>
        /// Implementations get the values of one item and the shared block, template and font
        /// collections by reference, and return a block collection.
        /// </summary>
        public abstract ImgsViewBlockCollection CalcModule(object[] values, ref ImgsViewBlockCollection coll, ref fenlerenViewTemplateCollection templ, ref fenlerenViewFontCollection fonts);
    }
}
