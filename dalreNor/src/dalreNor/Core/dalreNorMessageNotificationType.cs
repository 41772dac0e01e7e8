namespace dalreNor.Core
{
    public enum dalreNorMessageNotificationType
    {
        /// <summary>
        /// Standart is 0, the default value of an unset field.
        /// </summary>
        Standart,
        None
    }
}
