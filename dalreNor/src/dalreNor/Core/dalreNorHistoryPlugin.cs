namespace dalreNor.Core
{
    /// <summary>
    /// Declares no members, so any class can implement it.
    /// </summary>
    public interface dalreNorHistoryPlugin
    {
    }
}
