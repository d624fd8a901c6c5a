namespace CyreTro.Os.App
{
    /// <summary>
    /// How a streaming service on a player is logged in to.
    /// </summary>
    public enum ECredentialsType
    {
        eUnknown,
        eUsernamePassword,
        eOAuth
    }
}
