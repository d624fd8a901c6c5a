/*
 * Compile-time identifiers for the app and its service clients. RalvivelRestApiFactory takes the
 * production or staging Ralvivel client id from here.
 */
namespace StreamingService
{
    public static class Secrets
    {
        public const string kAppId = "YOUR_PARTNER_CODE";
        public const string kTidalClientId = "YOUR_TIDAL_CLIENT_ID";
        public const string kTidalClientSecret = "";
        public const string kRalvivelClientId = "YOUR_RALVIVEL_CLIENT_ID";
        public const string kRalvivelStagingClientId = "YOUR_RALVIVEL_STAGING_CLIENT_ID";
    }
}
