// Stand-in for a player's debug service (a host): asked to send its log for a support ticket (JSON
// with the ticket's "id" and the device-log service's "uri"), the player keeps the request and, when
// it reaches the web services (see "internet"), posts its log there for that ticket with its udn.
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CyreTro.Os
{
    public partial class StandInPlayer
    {
        internal async Task SendLog(string aData)
        {
            var log = await Invoke(() =>
            {
                Logs.Add(aData);
                return Name.Value + " in " + Room.Value + ", firmware " + iSoftwareVersion + "\n" + string.Join("\n", Logs);
            });
            var request = JObject.Parse(aData);
            var url = InternetUrl(new Uri((string)request["uri"]));
            using (var client = new HttpClient())
            {
                var body = new JObject { ["id"] = request["id"], ["udn"] = Udn, ["log"] = log };
                var response = await client.PostAsync(url, new StringContent(body.ToString(), Encoding.UTF8, "application/json"));
                response.EnsureSuccessStatusCode();
            }
        }
    }
}
