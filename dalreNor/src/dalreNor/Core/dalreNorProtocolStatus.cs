namespace dalreNor.Core
{
    /// <summary>
    /// Status of a protocol or a contact. The order follows Global.StatusString, and the value is
    /// added to an icon offset, so it must not change.
    /// </summary>
    public enum dalreNorProtocolStatus
    {
        Offline,
        Online,
        Away,
        DND,
        NA,
        OCCUPIED,
        FFC,
        Invisible,
        EAT,
        ANGRY,
        DEPRESS,
        HOME,
        WORK
    }
}
