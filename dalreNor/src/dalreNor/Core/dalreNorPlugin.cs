namespace dalreNor.Core
{
    /// <summary>
    /// A plugin as the loader creates it: Start after registration, Stop at shutdown.
    /// </summary>
    public interface dalreNorPlugin
    {
        void Start();
        void Stop();
        string Name();
        object ProcessCommand(object command);
    }
}
