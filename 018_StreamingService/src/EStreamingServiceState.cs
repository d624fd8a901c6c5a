/*
 * Overall service states: device support, busy, login prompts, login errors and availability.
 */
namespace StreamingService
{
    public enum EStreamingServiceState
    {
        Unknown,
        Unsupported,
        NotAssociated,
        Busy,
        Disabled,
        UPLogin,
        UPLoginError,
        OAuthLogin,
        OAuthLoginError,
        Available
    }
}
