namespace Agent.Plugins.Chat
{
    /// <summary>
    /// An action that ChatPlugin.ForeachDialog runs on each open "New Chat" view.
    /// </summary>
    public delegate void ApplyToCIDelegate(NewChatDialog dialog);
}
