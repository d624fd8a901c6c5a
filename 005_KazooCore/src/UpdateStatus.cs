namespace Kazoo.Core
{
    /// <summary>
    /// Where applying an app update has got to: it ends in Shutdown (the app is replaced) or Error.
    /// </summary>
    public enum UpdateStatus
    {
        Idle,
        Updating,
        Shutdown,
        Error
    }
}
