namespace dalreNor.Core
{
    /// <summary>
    /// What a dalreNorProtocolStatusMessage reports.
    /// </summary>
    public enum dalreNorProtocolState
    {
        /// <summary>
        /// status is 0, the default value of this enum.
        /// </summary>
        status,
        ConnectionStatus,
        Error,
        AskStatus,
        ChangeLocalStatus,
        ContactListChanged,
        ContactListUpdatedEvent,
        UpdateUserNotification
    }
}
