using CyreTro.MediaEndpoint.Support;

namespace CyreTro.CalmRadio
{
    /// <summary>
    /// Credentials for an Calm Radio Music Stream to use when authenticating requests to the Calm Radio REST API.
    /// </summary>
    public class CalmRadioCredentials : IStreamingServiceCredentials
    {
        /// <summary>
        /// Gets or sets a value indicating whether or not the current credentials are authenticated within the remote system.
        /// </summary>
        public bool IsAuthenticated { get; set; }

        /// <summary>
        /// Gets or sets a session id after a successful login.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Gets or sets a user id after a successful login.
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the user has a paid subscription.
        /// </summary>
        public bool IsPaidSubscription { get; set; }

    }

    /// <summary>
    /// A class wrapper around the XML Session document wrapping the returned session and user id.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Gets or sets the session id.
        /// </summary>
        public string SessionId { get; set; }

        /// <summary>
        /// Gets or sets the user id.
        /// </summary>
        public string UserId { get; set; }

    }
}
