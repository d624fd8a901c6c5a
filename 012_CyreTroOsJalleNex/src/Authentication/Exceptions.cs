using System;
using System.Net;
using System.Net.Http;

namespace CyreTro.Os.JalleNex.Authentication
{
    /// <summary>
    /// The service refused the bearer token (or there was none): it must be renewed.
    /// </summary>
    public class InvalidTokenException : Exception
    {
        public InvalidTokenException() : base("Invalid bearer token")
        {
        }
    }

    /// <summary>
    /// A service request failed for any reason other than the token.
    /// </summary>
    public class EndpointException : Exception
    {
        public EndpointException(string aMessage, HttpResponseMessage aResponse)
            : base(aMessage + " " + (int)aResponse.StatusCode + " " + aResponse.ReasonPhrase)
        {
            Response = aResponse;
        }

        public HttpResponseMessage Response { get; private set; }

        /// <summary>
        /// Throws InvalidTokenException on 401 or 403 and EndpointException on any other failure.
        /// </summary>
        internal static void ThrowOnFailure(HttpResponseMessage aResponse, string aMessage)
        {
            if (aResponse.StatusCode == HttpStatusCode.Unauthorized || aResponse.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new InvalidTokenException();
            }
            if (!aResponse.IsSuccessStatusCode)
            {
                throw new EndpointException(aMessage, aResponse);
            }
        }
    }
}
