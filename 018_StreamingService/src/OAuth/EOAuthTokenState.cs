/*
 * Lifecycle of an OAuth token: absent, refreshing, present, or expired.
 */
namespace StreamingService.OAuth
{
    public enum EOAuthTokenState
    {
        NoToken,
        TokenRefreshInProgress,
        TokenPresent,
        TokenExpired
    }
}
