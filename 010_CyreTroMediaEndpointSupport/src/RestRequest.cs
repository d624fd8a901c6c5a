using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace CyreTro.MediaEndpoint.Support
{
    /// <summary>
    /// Immutable once built; a RestRequest holds a list of these.
    /// </summary>
    class RequestParameter : IRequestParameter
    {
        public RequestParameter(EParameterType type, string id, object value)
        {
            Type = type;
            Id = id;
            Value = value;
        }

        public string Id { get; private set; }

        public object Value { get; private set; }

        public EParameterType Type { get; private set; }
    }

    /// <summary>
    /// Mutable builder: each Add method changes this instance and returns it for chaining.
    /// </summary>
    public class RestRequest : IRestRequest, IRestRequestBuilder
    {
        private List<IRequestParameter> parameters;

        internal RestRequest(EMethod method)
        {
            Method = method;
            parameters = new List<IRequestParameter>();
        }

        public string Url { get; private set; }

        public EMethod Method { get; private set; }

        public IEnumerable<IRequestParameter> Parameters => parameters;

        public IRestRequest WithUrl(string url)
        {
            Url = url;
            return this;
        }

        public IRestRequest AddUrlSegment(string id, object value)
        {
            EnsureArguements(id, value);
            parameters.Add(new RequestParameter(EParameterType.UrlSegment, id, value));
            return this;
        }

        public IRestRequest AddQueryString(string id, object value)
        {
            EnsureArguements(id, value);

            // An array or list becomes one query parameter per element, all with the same id, for
            // example id=1&id=2.
            if (value is Array || value is IList)
            {
                foreach (var param in value as IEnumerable)
                {
                    parameters.Add(new RequestParameter(EParameterType.QueryString, id, param));
                }
            }
            else {
                parameters.Add(new RequestParameter(EParameterType.QueryString, id, value));
            }

            return this;
        }

        /// <summary>
        /// Adds a form post body parameter key value pair which will be encoded into the body of the request.
        /// Can only be called when the request type is POST or PUT.
        /// </summary>
        /// <param name="id">The key name of the parameter.</param>
        /// <param name="value">The value of the parameter.</param>
        /// <returns></returns>
        public IRestRequest AddToRequestBody(string id, object value)
        {
            EnsureArguements(id, value);

            // PUT, POST and PATCH are allowed; the summary mentions only POST and PUT.
            if (Method == EMethod.GET || Method == EMethod.DELETE)
            {
                throw new InvalidOperationException("Request of type: " + Method +
                                                   " doesn't support request body parameters");
            }

            parameters.Add(new RequestParameter(EParameterType.RequestBody, id, value));

            return this;
        }

        /// <summary>
        /// Serialises object with Json.NET and sets it as body of request.
        /// Can only be called when the request type is POST or PUT.
        /// </summary>
        /// <param name="value">The object which will be converted to json and set as the body of the request.</param>
        /// <returns></returns>
        public IRestRequest AddToRequestBodyJson(object value)
        {
            if (value == null)
            {
                throw new ArgumentException("Value of paramater can't be null");
            }

            if (Method == EMethod.GET || Method == EMethod.DELETE)
            {
                throw new InvalidOperationException("Request of type: " + Method +
                                                   " doesn't support request body parameters");
            }

            // The id is empty, so EnsureArguements is not used here; the value is checked for null
            // separately.
            parameters.Add(new RequestParameter(EParameterType.RequestBodyJson, string.Empty, value)); // empty string signifies bare body

            return this;
        }

        public IRestRequest RemoveRequestParameter(IRequestParameter parameter)
        {
            // Removal is by reference, so the caller must pass an instance taken from Parameters.
            parameters.Remove(parameter);
            return this;
        }

        /// <summary>
        /// Adds a header 'Key:Value' parameter which accepts a single value.
        /// </summary>
        /// <param name="header">The name of the header.</param>
        /// <param name="value">The value of the header.</param>
        /// <returns></returns>
        public IRestRequest AddHeader(string header, object value)
        {
            return AddHeader(header, new List<object> { value });
        }

        /// <summary>
        /// Adds a header 'Key:Value' parameter which accepts a collection of values.
        /// </summary>
        /// <param name="header">The name of the header.</param>
        /// <param name="value">The value of the header.</param>
        /// <returns></returns>
        public IRestRequest AddHeader(string header, IEnumerable<object> value)
        {
            EnsureArguements(header, value);

            // Null entries are rejected here because AddHeaders calls ToString on each value.
            if (value.Any(v => v == null))
            {
                throw new ArgumentException("Header value contents a 'null' value.");
            }

            parameters.Add(new RequestParameter(EParameterType.Header, header, value));

            return this;
        }

        private void EnsureArguements(string id, object value)
        {
            if (string.IsNullOrEmpty(id))
            {
                throw new ArgumentException("Parameter can't have null or empty id value.");
            }

            if (value == null)
            {
                throw new ArgumentException("Value of paramater can't be null");
            }
        }

        /// <summary>
        /// Return an instance of IRestRequestBuilder with a GET request type.
        /// </summary>
        /// <returns></returns>
        public static IRestRequest Get()
        {
            return new RestRequest(EMethod.GET);
        }

        /// <summary>
        /// Return an instance of IRestRequestBuilder with a POST request type.
        /// </summary>
        /// <returns></returns>
        public static IRestRequest Post()
        {
            return new RestRequest(EMethod.POST);
        }

        /// <summary>
        /// Return an instance of IRestRequestBuilder with a PUT request type.
        /// </summary>
        /// <returns></returns>
        public static IRestRequest Put()
        {
            return new RestRequest(EMethod.PUT);
        }

        /// <summary>
        /// Return an instance of IRestRequestBuilder with a DELETE request type.
        /// </summary>
        /// <returns></returns>
        public static IRestRequest Delete()
        {
            return new RestRequest(EMethod.DELETE);
        }

        /// <summary>
        /// Return an instance of IRestRequestBuilder with a PATCH request type.
        /// </summary>
        /// <returns></returns>
        public static IRestRequest Patch()
        {
            return new RestRequest(EMethod.PATCH);
        }

    }
}
