namespace dalreNor.Core
{
    public enum fenlerenChatDialogScrollDirection
    {
        /// <summary>
        /// Up is 0, the default value of this enum.
        /// </summary>
        Up,
        Down
    }
}
