namespace OpenNETCF.Net
{
    /// <summary>
    /// The status of a connection
    /// </summary>
    public enum ConnectionStatus
    {
        /// <summary>
        /// Status is unknown, no operations are occuring on the connection
        /// </summary>
        Unknown = 0x00000000,

        /// <summary>
        /// The connection is open and has been successfully made
        /// </summary>
        Connected = 0x00000010,

        /// <summary>
        /// Not connected and no operations are pending
        /// </summary>
        Disconnected = 0x00000020,

        /// <summary>
        /// The last connection failed
        /// </summary>
        ConnectionFailed = 0x00000021,

        /// <summary>
        /// The connection was cancelled before establishment
        /// </summary>
        ConnectionCancelled = 0x00000022,

        /// <summary>
        /// The connection is disabled
        /// </summary>
        ConnectionDisabled = 0x00000023,

        /// <summary>
        /// No route to destination can be found
        /// </summary>
        NoPathToDestination = 0x00000024,

        /// <summary>
        /// Queued for connection on a path to destination that is not present
        /// </summary>
        WaitingForPath = 0x00000025,

        /// <summary>
        /// Waiting for an interface to be made available [by user action]
        /// </summary>
        WaitingForPhone = 0x00000026,

        /// <summary>
        /// The connection is in the process of being opened
        /// </summary>
        WaitingConnection = 0x00000040,

        /// <summary>
        /// The connection is in the process of being prepared - e.g. acquiring path lease
        /// </summary>
        WaitingForResource = 0x00000041,

        /// <summary>
        /// The connection is in the process of being established
        /// </summary>
        WaitingForNetwork = 0x00000042,

        /// <summary>
        /// The connection is in the process of becoming inactive
        /// </summary>
        WaitingDisconnection = 0x00000080,

        /// <summary>
        /// The connection is in the process of being destroyed
        /// </summary>
        WaitingConnectionAbort = 0x00000081
    }
}
