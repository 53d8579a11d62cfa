namespace VD.Core
{
    /// <summary>
    /// The user actions ActivityMonitor reports, by name.
    /// </summary>
    public enum UserActions
    {
        ApplicationStarted
    }
}
