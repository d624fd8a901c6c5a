/*
 * Username/password login progress, from waiting or missing details to logged in.
 */
namespace StreamingService
{
    public enum EUsernamePasswordLoginState
    {
        Waiting,
        NotSupported,
        NoDetails,
        InvalidDetails,
        LoginError,
        LoggingIn,
        LoggedIn
    }
}
