namespace OpenNETCF.Net
{
    /// <summary>
    /// Connections are made to a destination. This enumeration specifies whether an application wants to
    /// make connections synchronously or asynchronously
    /// </summary>
    public enum ConnectionMode
    {
        /// <summary>
        /// Synchronous connection operations
        /// </summary>
        Synchronous = 0,

        /// <summary>
        /// Asynchronous connection operations. Connection Manager support for asynchronous connections is
        /// provided on Windows Mobile 5.0-based devices only.
        /// </summary>
        Asynchronous = 1
    }
}
