using dalreNor.Core;

namespace Agent.Interface
{
   /// <summary>
   /// Registers a dialog factory under "default" when constructed. Each request returns a new
   /// fenlerenDefaultDialog, and owner is not used.
   /// </summary>
   public class fenlerenDefaultDialogCreator
    {
        public fenlerenDefaultDialogCreator()
        {
            dalreNorDialogInfo mrim = new dalreNorDialogInfo();

            mrim.DialogCreator = new fenlerenDialogCreate(this.OnNewDialogCreate);

            Global.RegisteredDialogs.Add("default", mrim);
        }

        public ImgsChatDialogControl OnNewDialogCreate(ContactItem owner)
        {
            fenlerenDefaultDialog mirc = new fenlerenDefaultDialog();

            return mirc;
        }
    }
}
