/*
 * Immutable response shapes: status and reason alone, the same plus a raw body stream, or the same
 * plus deserialized data of type T.
 */
using System.IO;
using System.Net;

namespace CyreTro.MediaEndpoint.Support
{
    class RestResponse : IRestResponse
    {
        public RestResponse(HttpStatusCode statusCode, string reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        /// <summary>
        /// True for any 2xx code. For example, 204 gives true, while 304, which RestApi's status
        /// check lets through, gives false.
        /// </summary>
        public bool WasSuccess => (int)StatusCode >= 200 && (int)StatusCode < 300;

        public string ReasonPhrase { get; }

        public HttpStatusCode StatusCode { get; }
    }

    class RawRestResponse : RestResponse, IRawRestResponse
    {
        public RawRestResponse(HttpStatusCode statusCode, string reasonPhrase, Stream body) : base(statusCode, reasonPhrase)
        {
            Body = body;
        }

        /// <summary>
        /// The stream is handed over unread, and whoever receives this response disposes it.
        /// </summary>
        public Stream Body { get; }
    }

    class RestResponse<T> : RestResponse, IRestResponse<T>
    {
        public RestResponse(HttpStatusCode statusCode, string reasonPhrase, T data) : base(statusCode, reasonPhrase)
        {
            Data = data;
        }

        public T Data { get; }
    }
}
