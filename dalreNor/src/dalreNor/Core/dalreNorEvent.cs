namespace dalreNor.Core
{
    /// <summary>
    /// eventdata is untyped, so each handler must cast it itself.
    /// </summary>
    public delegate void dalreNorEvent(object eventdata);
}
