/*
 * Exception types for REST failures: authentication, not-found, generic errors, concurrency
 * violations that carry the response, and a poller failure. Several of them fix their text by
 * overriding Message instead of passing a message to the base constructor.
 */
using System;

namespace CyreTro.MediaEndpoint.Support
{
    public class RestAuthenticationError : Exception
    {
        public RestAuthenticationError()
        {

        }
        public override string Message => "Rest Authentication Error";
    }

    public class NotFoundError : Exception
    {
        public NotFoundError()
        {

        }

        public override string Message => "Content not found (404)";
    }

    public class RestError : Exception
    {
        public RestError()
        {

        }

        /// <summary>
        /// Keeps the underlying cause as InnerException.
        /// </summary>
        public RestError(string aMessage, Exception innerException) : base(aMessage, innerException)
        {
            
        }
    }

    public class RestConcurrencyViolationError : Exception
    {
        public RestConcurrencyViolationError(IRestResponse response)
        {
            Response = response;
        }

        /// <summary>
        /// Lets a catcher inspect the response that triggered the violation.
        /// </summary>
        public IRestResponse Response { get; private set; }

        public override string Message => "Concurrency Violation error occured with untyped IRestResponse";
    }

    /// <summary>
    /// Typed variant; catching the non-generic base handles every T.
    /// </summary>
    public class RestConcurrencyViolationError<T> : RestConcurrencyViolationError
    {
        public RestConcurrencyViolationError(IRestResponse<T> response) : base(response)
        {
            TypedResponse = response;
        }

        /// <summary>
        /// The typed response; the same response is also in Response.
        /// </summary>
        public IRestResponse<T> TypedResponse { get; private set; }

        /// <summary>
        /// The message names T's full type name.
        /// </summary>
        public override string Message => $"Concurrency Violation error occured with IRestResponse of type: {typeof(T).FullName}";
    }

    public class LifPollerException : Exception
    {
        public LifPollerException()
        {
            
        }
    }

}
