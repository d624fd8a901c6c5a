/*
 * Calls the account's devices API through the HTTP client that ConfigureHttpClient prepares. Each
 * request's response passes through ThrowOnFailure, which raises InvalidTokenException on 401 or
 * 403 and EndpointException on other failures. A listing is deserialised into AssociatedDevice
 * objects, and a delete returns nothing on success.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CyreTro.Os.JalleNex.Authentication;
using CyreTro.Os.JalleNex.DataObjects;

namespace CyreTro.Os.JalleNex.Services
{
    public interface IService
    {
    }

    public interface IDevices
    {
        Task<IEnumerable<AssociatedDevice>> GetAsync(CancellationToken cancellationToken);
        Task DeleteDevicesAsync(Category2 category, string serialNumber);
    }

    /// <summary>
    /// The account's devices API: GET {base}devices lists the devices associated with the account
    /// that owns the bearer token; DELETE {base}devices/{category}/{serial number} disassociates one.
    /// </summary>
    public class Devices : ServiceBase, IDevices
    {
        public Devices(ServiceConfiguration configuration) : base(configuration)
        {
        }

        public async Task<IEnumerable<AssociatedDevice>> GetAsync(CancellationToken cancellationToken)
        {
            // BaseUrl is joined by plain concatenation, so it must end with "/" for the path to
            // come out as {base}devices.
            var response = await ConfigureHttpClient().GetAsync(configuration.BaseUrl + "devices", cancellationToken);
            EndpointException.ThrowOnFailure(response, "Devices: Get failed.");
            return JsonConvert.DeserializeObject<List<AssociatedDevice>>(await response.Content.ReadAsStringAsync());
        }

        public async Task DeleteDevicesAsync(Category2 category, string serialNumber)
        {
            // For example, category Ds with serial "AB 12" gives "{base}devices/ds/AB%2012". The
            // lower-cased enum name is the path segment, and the serial is escaped.
            var uri = configuration.BaseUrl + "devices/" + category.ToString().ToLowerInvariant() + "/" + Uri.EscapeDataString(serialNumber);
            var response = await ConfigureHttpClient().DeleteAsync(uri);
            EndpointException.ThrowOnFailure(response, "Devices: Delete failed.");
        }
    }
}
