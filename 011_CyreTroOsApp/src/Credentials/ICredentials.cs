namespace CyreTro.Os.App
{
    /// <summary>
    /// A player's credentials for one streaming service, as last reported.
    /// </summary>
    public interface ICredentials
    {
        ECredentialsType Type { get; }
        bool Active { get; }
        bool Enabled { get; }
        bool Available { get; }
        string Username { get; }
    }

    /// <summary>
    /// Username/password credentials. Password only tells whether a password is stored; Status is the
    /// player's last login error (empty when none) and Data what the player keeps for the service once
    /// logged in (empty until then).
    /// </summary>
    public interface IPasswordCredentials : ICredentials
    {
        bool Password { get; }
        string Status { get; }
        string Data { get; }
    }
}
