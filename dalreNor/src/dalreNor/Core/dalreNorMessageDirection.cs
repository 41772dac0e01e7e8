namespace dalreNor.Core
{
    /// <summary>
    /// HistIncoming and HistOutgoing are messages read back from the history.
    /// </summary>
    public enum dalreNorMessageDirection
    {
        Incoming,
        Outgoing,
        HistIncoming,
        HistOutgoing,
        Service
    }
}
