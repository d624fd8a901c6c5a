/*
 * Declares the read-only set of service endpoint URLs and client identifiers, numbered by Version,
 * used for update, ticketing, newsfeed, registration and cloud calls.
 */
namespace Kazoo.Core.Models
{
    /// <summary>
    /// The vendor service endpoints in force, defaults or the FeedOverride setting's (FeedOverrides).
    /// </summary>
    public interface IFeedOverrides
    {
        int Version { get; }
        string AutoUpdateEndpoint { get; }
        string TicketingEndpoint { get; }
        /// <summary>
        /// The one boolean member; the rest, apart from Version, are strings.
        /// </summary>
        bool TicketingAllowAnySubmissions { get; }
        string NewsfeedEndpoint { get; }
        string DeviceSubmissionEndpoint { get; }
        string RegistrationServiceEndpoint { get; }
        string RegistrationServiceRegisterEndpoint { get; }
        string CloudAuthenticationEndpoint { get; }
        string CloudAuthenticationRedirectUrl { get; }
        string CloudAssociationsEndpoint { get; }
        string CloudUserInfoEndpoint { get; }
        string CloudApiEndpointBase { get; }
        string CloudClientId { get; }
        string LinnLabsHomePage { get; }
    }
}
