namespace dalreNor.Core
{
    /// <summary>
    /// Returns an ImgsChatDialogControl for the given owner contact.
    /// </summary>
    public delegate ImgsChatDialogControl fenlerenDialogCreate(ContactItem owner);
}
