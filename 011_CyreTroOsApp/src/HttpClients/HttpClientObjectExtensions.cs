using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace CyreTro.Os.App.HttpClients
{
    public static class HttpClientObjectExtensions
    {
        /// <summary>
        /// GETs the address (relative to the client's base address) and reads the JSON reply as a
        /// T, whatever the HTTP status; a reply that is not such JSON faults the task.
        /// </summary>
        public static async Task<T> GetObjectFrom<T>(this HttpClient aClient, string aRelativeUrl, CancellationToken aCancellationToken)
        {
            using (var response = await aClient.GetAsync(aRelativeUrl, aCancellationToken).ConfigureAwait(false))
            {
                var json = await response.Content.ReadAsStringAsync(aCancellationToken).ConfigureAwait(false);
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}
