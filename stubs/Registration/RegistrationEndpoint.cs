// Stand-in for peldevioRegistration's web endpoint: contacts are posted as JSON (with the app's
// name, version and platform) to the registration service, whose reply names a registration; its
// page is the register address with that id. Remind-me-later is posted beside it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CyreTro.Os.App;
using Newtonsoft.Json.Linq;
using ohLog;

namespace peldevioRegistration
{
    public class RegistrationEndpointPeldevio : IRegistrationEndpoint
    {
        private static readonly HttpClient iClient = new HttpClient();
        private readonly object iLock = new object();
        private readonly string iApp;
        private readonly string iVersion;
        private readonly string iPlatform;
        private readonly ILog iLog;
        private string iRegistrationUrl;
        private string iRegisterUrl;

        public RegistrationEndpointPeldevio(string aApp, string aVersion, string aPlatform, string aRegistrationUrl, string aRegisterUrl, ILog aLog)
        {
            iApp = aApp;
            iVersion = aVersion;
            iPlatform = aPlatform;
            iLog = aLog;
            SetEndpoints(aRegistrationUrl, aRegisterUrl);
        }

        public void SetEndpoints(string aRegistrationUrl, string aRegisterUrl)
        {
            lock (iLock)
            {
                iRegistrationUrl = aRegistrationUrl;
                iRegisterUrl = aRegisterUrl;
            }
        }

        /// <summary>
        /// The service answers {"id", "bannerUrl", "nextContact"}; the id becomes the page's "url".
        /// </summary>
        public async Task<JsonValue> Post(JsonValue aValue)
        {
            string registrationUrl, registerUrl;
            lock (iLock)
            {
                registrationUrl = iRegistrationUrl;
                registerUrl = iRegisterUrl;
            }
            var reply = await Send(registrationUrl, JObject.Parse(aValue.Serialise()));
            var id = (string)reply["id"];
            if (!string.IsNullOrEmpty(id))
            {
                reply["url"] = registerUrl + "?id=" + Uri.EscapeDataString(id);
            }
            reply.Remove("id");
            return JsonParser.Parse(reply.ToString());
        }

        public bool RemindMeLater(IEnumerable<ITopologyRegistration> aRegistrations, string aInstallId)
        {
            string registrationUrl;
            lock (iLock)
            {
                registrationUrl = iRegistrationUrl;
            }
            var request = new JObject
            {
                ["installId"] = aInstallId,
                ["devices"] = new JArray(aRegistrations.Select(r => r.Udn)),
            };
            try
            {
                var reply = Send(new Uri(new Uri(registrationUrl), "remind-me-later").ToString(), request).GetAwaiter().GetResult();
                return (bool?)reply["success"] ?? false;
            }
            catch (Exception e)
            {
                iLog.Write("Registration: remind me later failed " + e.Message);
                return false;
            }
        }

        private async Task<JObject> Send(string aUrl, JObject aRequest)
        {
            aRequest["app"] = iApp;
            aRequest["version"] = iVersion;
            aRequest["platform"] = iPlatform;
            using (var response = await iClient.PostAsync(aUrl, new StringContent(aRequest.ToString(), Encoding.UTF8, "application/json")))
            {
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("Registration service replied " + (int)response.StatusCode + " " + body);
                }
                return JObject.Parse(body);
            }
        }
    }
}
