using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ohLog;
using CyreTro.MediaEndpoint.Support;
using Ralvivel.Objects;

namespace Ralvivel
{
    /// <summary>
    /// The catalogue service's REST API as one app on one device uses it. Every request carries the
    /// app's client id and the device description (the service keeps a device's sign-in under its
    /// id); every reply is a catalogue object. Disposing it disposes the RestApi it wraps.
    /// </summary>
    public class RalvivelRestApi : IDisposable
    {
        internal const string kClientIdHeader = "X-Ralvivel-Client";
        internal const string kDeviceIdHeader = "X-Ralvivel-Device";
        internal const string kAppHeader = "X-Ralvivel-App";

        private readonly RestApi restApi;
        private readonly string clientId;
        private readonly ILog log;

        public RalvivelRestApi(RestApi restApi, string clientId, RalvivelDeviceDescription deviceDescription, ILog log)
        {
            this.restApi = restApi;
            this.clientId = clientId;
            this.DeviceDescription = deviceDescription;
            this.log = log;
        }

        public RalvivelDeviceDescription DeviceDescription { get; }

        internal Task<IRalvivelObject> Get(string url, CancellationToken cancellationToken)
        {
            return this.Execute(RestRequest.Get().WithUrl(url), cancellationToken);
        }

        internal Task<IRalvivelObject> Post(string url, IEnumerable<KeyValuePair<string, string>> fields, CancellationToken cancellationToken)
        {
            var request = RestRequest.Post().WithUrl(url);
            foreach (var field in fields)
            {
                request.AddToRequestBody(field.Key, field.Value ?? string.Empty);
            }
            return this.Execute(request, cancellationToken);
        }

        /// <summary>
        /// The service answers its own errors with error objects, so the status is not checked; a
        /// reply that is no catalogue object fails the task.
        /// </summary>
        private async Task<IRalvivelObject> Execute(IRestRequest request, CancellationToken cancellationToken)
        {
            request.AddHeader(kClientIdHeader, this.clientId)
                   .AddHeader(kDeviceIdHeader, this.DeviceDescription.Id)
                   .AddHeader(kAppHeader, this.DeviceDescription.App + "/" + this.DeviceDescription.Version);
            if (this.DeviceDescription.Languages.Count > 0)
            {
                request.AddHeader("Accept-Language", this.DeviceDescription.Languages.Cast<object>());
            }

            var response = await this.restApi.Execute<JToken>(request, cancellationToken, false);
            var reply = RalvivelObject.LoadFromJson(response.Data);
            if (reply == null)
            {
                this.log.Write("Ralvivel: {0} [{1}] gave no catalogue object.", request.Url, response.StatusCode);
                throw new RestError($"No catalogue object from {request.Url} ({response.StatusCode})", null);
            }
            return reply;
        }

        public void Dispose()
        {
            this.restApi.Dispose();
        }
    }
}
