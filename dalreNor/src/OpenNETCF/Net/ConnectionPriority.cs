namespace OpenNETCF.Net
{
    /// <summary>
    /// Specifies the priority of the operation. Low priority operations are held until higher priority operations are made.
    /// </summary>
    public enum ConnectionPriority
    {
        /// <summary>
        /// VoIP traffic on WWAN
        /// </summary>
        Voice = 0x00020000,

        /// <summary>
        /// High priority, user-interactive events
        /// </summary>
        UserInteractive = 0x00008000,

        /// <summary>
        /// High priority, user originated events but in the background
        /// </summary>
        UserBackground = 0x00002000,

        /// <summary>
        /// Medium priority, user-initiated idle events
        /// </summary>
        UserIdle = 0x00000800,
                 
        /// <summary>
        /// Medium priority, push messages/events
        /// </summary>
        HighPriorityBackground = 0x00000200,
                        
        /// <summary>
        /// Lower priority, background sync that may be putoff
        /// </summary>
        IdleBackground = 0x00000080,

        /// <summary>
        /// Not as interactive as UserInteractive, may use options that incur costs
        /// </summary>
        ExternalInteractive = 0x00000020,

        /// <summary>
        /// Lowest priority, background chatter that is to be kept off the radios as much as possible
        /// </summary>
        LowBackground = 0x00000008,

        /// <summary>
        /// Cached connection
        /// </summary>
        Cached = 0x00000002
    }
}
