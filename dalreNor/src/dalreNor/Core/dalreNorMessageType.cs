namespace dalreNor.Core
{
    public enum dalreNorMessageType
    {
        /// <summary>
        /// ChatMessage is 0, the default value of this enum.
        /// </summary>
        ChatMessage,
        AUTHORIZATION,
        INFORMATIONAL,
        XSTATUS,
        ICQInfo,
        SMS,
        ServerMail,
        Status
    }
}
