/*
 * States reported for OAuth login, from waiting through to logged in.
 */
namespace StreamingService
{
    public enum EOAuthLoginState
    {
        Waiting,
        NotSupported,
        NoToken,
        TokenExpired,
        LoggedIn
    }
}
