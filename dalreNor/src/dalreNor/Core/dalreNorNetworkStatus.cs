namespace dalreNor.Core
{
    public enum dalreNorNetworkStatus
    {
        /// <summary>
        /// Connect is 0, so an unset status reads as Connect.
        /// </summary>
        Connect,
        Error
    }
}
