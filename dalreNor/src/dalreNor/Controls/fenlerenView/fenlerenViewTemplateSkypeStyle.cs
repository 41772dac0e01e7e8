/*
 * Lays out one chat message through two sub-templates: templ[0] builds a header with the time and
 * the sender's bold display name, and templ[1] builds the message text. Before each call it sets
 * the inherited _backcolor and _forecolor and hands them on through SetColors. Header colors
 * depend on the message direction, and body colors are the same for every message. Colors are
 * re-read from the skin on every call, with the fields' current values as fallbacks.
 */
using System.Drawing;
using System.Windows.Forms;
using dalreNor.Core;

namespace dalreNor.Controls.fenlerenView
{
	/// <summary>
	/// Класс шаблона "Стиль Skype"
	/// </summary>
    public class fenlerenViewTemplateSkypeStyle : fenlerenViewTemplate
    {
        private Color mess_inc_back = Color.LightSkyBlue;
        private Color mess_inc_fore = Color.Blue;
        private Color mess_out_back = Color.LightGray;
        private Color mess_out_fore = Color.Black;
        private Color mess_body_back = Color.White;
        private Color mess_body_fore = Color.Black;


        public fenlerenViewTemplateSkypeStyle()
            : base()
        {

        }


        /// <summary>
        /// values[0] must be a dalreNorMessage, and templ must hold at least two templates. Both
        /// sub-templates receive the same coll, header first.
        /// </summary>
        public override ImgsViewBlockCollection
            CalcModule(object[] values,
            ref ImgsViewBlockCollection coll,
            ref fenlerenViewTemplateCollection templ,
            ref fenlerenViewFontCollection fonts)
        {
            // An empty values array returns coll unchanged.
            if(values.Length == 0)return coll;
            dalreNorMessage chatmess = (dalreNorMessage)values[0];
            // The fallback is the field's current value, so once a skin color has been read, it
            // replaces the default for later calls.
            mess_inc_back = Global.Config.SkinData.getColor("interface_mess_inc_back_color", mess_inc_back);
            mess_inc_fore = Global.Config.SkinData.getColor("interface_mess_inc_fore_color", mess_inc_fore);
            mess_out_back = Global.Config.SkinData.getColor("interface_mess_out_back_color", mess_out_back);
            mess_out_fore = Global.Config.SkinData.getColor("interface_mess_out_fore_color", mess_out_fore);
            mess_body_back = Global.Config.SkinData.getColor("interface_mess_body_back_color", mess_body_back);
            mess_body_fore = Global.Config.SkinData.getColor("interface_mess_body_fore_color", mess_body_fore);

            dalreNorMessageDirection dir = chatmess.direction;
            // History messages use the same colors as live ones. Any other direction keeps the
            // colors left from the previous call.
            switch (dir)
            {
                case dalreNorMessageDirection.Incoming:
                    _backcolor = mess_inc_back;
                    _forecolor = mess_inc_fore;
                    break;
                case dalreNorMessageDirection.Outgoing:
                    _backcolor = mess_out_back;
                    _forecolor = mess_out_fore;
                    break;
                case dalreNorMessageDirection.HistIncoming:
                    _backcolor = mess_inc_back;
                    _forecolor = mess_inc_fore;
                    break;
                case dalreNorMessageDirection.HistOutgoing:
                    _backcolor = mess_out_back;
                    _forecolor = mess_out_fore;
                    break;
            }
            templ[0].SetColors(ForeColor,BackColor);
              
              
               // The sender's name is wrapped in <b> tags inside the text handed to templ[0].
               templ[0].CalcModule(new object[]
                {
                    chatmess.msgtime + " <b>"+chatmess.frommsg.DisplayName+"</b>"
                }, ref coll, ref templ, ref fonts);
            
            _backcolor = mess_body_back;
            _forecolor = mess_body_fore; 
            templ[1].SetColors(ForeColor, BackColor);
            

                templ[1].CalcModule(new object[]
                {
                    chatmess.msgtext
                }, ref coll, ref templ, ref fonts);


            return coll;
        }

    }
}
