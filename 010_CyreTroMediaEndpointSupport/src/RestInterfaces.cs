/*
 * Declares a REST layer: a request is built by chaining builder calls, each returning the
 * IRestRequest so the next call can follow, and it holds its URL, method and parameters, each
 * tagged with where it goes. IRestApi executes a request into a plain, raw-stream or typed
 * response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.MediaEndpoint.Support
{
    public enum EMethod
    {
        GET,
        POST,
        PUT,
        DELETE,
        PATCH
    }

    public enum EParameterType
    {
        UrlSegment,
        QueryString,
        RequestBody,
        /// <summary>
        /// AddToRequestBodyJson takes a value with no id, unlike AddToRequestBody, which names each
        /// body field.
        /// </summary>
        RequestBodyJson,
        Header
    }

    public interface IRequestParameter
    {
        string Id { get; }
        object Value { get; }
        EParameterType Type { get; }
    }

    public interface IRestRequestBuilder
    {
        IRestRequest WithUrl(string url);
        IRestRequest AddUrlSegment(string id, object value);
        IRestRequest AddQueryString(string id, object value);
        IRestRequest AddToRequestBody(string id, object value);
        IRestRequest AddToRequestBodyJson(object value);
        IRestRequest RemoveRequestParameter(IRequestParameter parameter);
        IRestRequest AddHeader(string header, object value);
        /// <summary>
        /// The second AddHeader overload takes several values for one header.
        /// </summary>
        IRestRequest AddHeader(string header, IEnumerable<object> value);
    }

    public interface IRestRequest : IRestRequestBuilder
    {
        string Url { get; }
        EMethod Method { get; }
        IEnumerable<IRequestParameter> Parameters { get; }
    }

    public interface IRestResponse
    {
        bool WasSuccess { get; }
        string ReasonPhrase { get; }
        HttpStatusCode StatusCode { get; }
    }

    public interface IRestResponse<T> : IRestResponse
    {
        T Data { get; }
    }

    public interface IRawRestResponse : IRestResponse
    {
        Stream Body { get; }
    }

    public interface IRestApi : IDisposable
    {
        bool LoggingEnabled { get; set; }
        /// <summary>
        /// checkResponseStatus is true unless a caller passes false, in each of the three execute
        /// forms.
        /// </summary>
        Task<IRestResponse> Execute(IRestRequest request, CancellationToken cancellationToken, bool checkResponseStatus = true);
        Task<IRawRestResponse> ExecuteRaw(IRestRequest request, CancellationToken cancellationToken, bool checkResponseStatus = true);
        Task<IRestResponse<T>> Execute<T>(IRestRequest request, CancellationToken cancellationToken, bool checkResponseStatus = true);
    }
}
