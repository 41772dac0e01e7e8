namespace dalreNor.Core
{
    public class dalreNorDialogInfo
    {
        public fenlerenDialogCreate DialogCreator;
        /// <summary>
        /// A hidden dialog style is not offered in the settings.
        /// </summary>
        public bool Hidden = false;
    }
}
