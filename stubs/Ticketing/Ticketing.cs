// Stand-in for peldevioTicketing: a support ticket (the user's details and comments, the app's
// product, version and quality, system and network details, and named logs) posted as JSON to the
// vendor's ticket web service, whose reply names the new ticket.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CyreTro.Xen;
using Newtonsoft.Json.Linq;
using peldevioTicketing.Interfaces;

namespace peldevioTicketing.Interfaces
{
    public interface ITicketSubmission
    {
        bool Succeeded { get; }
        string TicketId { get; }
        string Message { get; }
        Exception Error { get; }
    }

    public interface ITicketEndpoint
    {
        void Submit(Ticket aTicket, Action<ITicketSubmission> aCallback);
    }
}

namespace peldevioTicketing
{
    public enum ETicketType
    {
        eEnhancement,
        eProblem
    }

    public class Ticket
    {
        public Ticket(string aInstallId, string aForename, string aSurname, string aEmail, string aComments, string aProduct, Version aVersion,
            EReleaseQuality aReleaseQuality, ETicketType aTicketType, IDictionary<string, string> aLogs, INetworkInfo aNetworkInfo, ISystemInfo aSystemInfo,
            IFrameworkRuntime aFrameworkRuntime)
        {
            var network = aNetworkInfo.Current;
            Json = new JObject
            {
                ["installId"] = aInstallId,
                ["forename"] = aForename,
                ["surname"] = aSurname,
                ["email"] = aEmail,
                ["comments"] = aComments,
                ["type"] = aTicketType == ETicketType.eProblem ? "problem" : "enhancement",
                ["product"] = aProduct,
                ["version"] = aVersion.ToString(),
                ["quality"] = aReleaseQuality.ToString(),
                ["system"] = new JObject
                {
                    ["platform"] = aSystemInfo.Platform.ToString(),
                    ["os"] = aSystemInfo.VersionString,
                    ["computer"] = aSystemInfo.ComputerName,
                    ["runtime"] = aFrameworkRuntime.VersionString,
                },
                ["network"] = network == null ? null : new JObject
                {
                    ["name"] = network.Name,
                    ["address"] = network.IPAddress,
                    ["mask"] = network.SubnetMask,
                    ["mac"] = network.MacAddress,
                },
                ["logs"] = new JObject(aLogs.Select(l => new JProperty(l.Key, l.Value))),
            };
        }

        internal JObject Json { get; }
    }

    /// <summary>
    /// A ticket's outcome: the service's link to the new ticket (whose last segment is its id) and
    /// its message, or the error that stopped it.
    /// </summary>
    public class TicketSubmission : ITicketSubmission
    {
        public TicketSubmission(string aHref, string aLog)
        {
            Succeeded = true;
            TicketId = aHref.TrimEnd('/').Split('/').Last();
            Message = aLog;
        }

        public TicketSubmission(Exception aError)
        {
            Succeeded = false;
            Message = aError.Message;
            Error = aError;
        }

        public bool Succeeded { get; }
        public string TicketId { get; }
        public string Message { get; }
        public Exception Error { get; }
    }

    /// <summary>
    /// Posts each ticket to the service's URL off the caller's thread; the callback gets the outcome
    /// on a pool thread.
    /// </summary>
    public class TicketEndpoint : ITicketEndpoint
    {
        private static readonly HttpClient iClient = new HttpClient();
        private readonly IFrameworkRuntime iFrameworkRuntime;
        private readonly string iUrl;

        public TicketEndpoint(IFrameworkRuntime aFrameworkRuntime, string aUrl)
        {
            iFrameworkRuntime = aFrameworkRuntime;
            iUrl = aUrl;
        }

        public void Submit(Ticket aTicket, Action<ITicketSubmission> aCallback)
        {
            Task.Run(async () =>
            {
                ITicketSubmission result;
                try
                {
                    var request = new HttpRequestMessage(HttpMethod.Post, iUrl)
                    {
                        Content = new StringContent(aTicket.Json.ToString(), Encoding.UTF8, "application/json"),
                    };
                    request.Headers.TryAddWithoutValidation("User-Agent", "peldevioTicketing (" + iFrameworkRuntime.VersionString + ")");
                    using (var response = await iClient.SendAsync(request))
                    {
                        var body = await response.Content.ReadAsStringAsync();
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new HttpRequestException("Ticket service replied " + (int)response.StatusCode + " " + body);
                        }
                        var reply = JObject.Parse(body);
                        result = new TicketSubmission((string)reply["href"], (string)reply["message"] ?? string.Empty);
                    }
                }
                catch (Exception e)
                {
                    result = new TicketSubmission(e);
                }
                aCallback(result);
            });
        }
    }
}
