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
            dalreNorDialogInfo info = new dalreNorDialogInfo();

            info.DialogCreator = new fenlerenDialogCreate(this.OnNewDialogCreate);

            Global.RegisteredDialogs.Add("default", info);
        }

        public ImgsChatDialogControl OnNewDialogCreate(ContactItem owner)
        {
            return new fenlerenDefaultDialog();
        }
    }
}
