// Stand-in for the vendor's support ticket service (www.vendor.example): POST /api/ticket-requests
// stores a ticket (an install id, an e-mail and comments are required) and answers its id and
// address; GET /api/ticket-requests/<id> gives it back with the device logs sent for it; POST
// /api/device-logs (from a player: the ticket "id" and its log, as JSON or with ?id=) stores a log
// against an existing ticket and answers the log's id. Ids start from data/tickets.json; everything
// is kept in memory.
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class SupportTickets : WebService
    {
        private readonly object iLock = new object();
        private readonly Dictionary<string, JObject> iTickets = new Dictionary<string, JObject>();
        private long iNextTicketId;
        private long iNextLogId;

        public SupportTickets()
        {
            var data = Data("tickets.json");
            iNextTicketId = (long)data["firstTicketId"];
            iNextLogId = (long)data["firstLogId"];
        }

        public override IEnumerable<string> Hosts => new[] { "www.vendor.example" };

        public override WebReply Handle(WebRequest aRequest)
        {
            const string kTickets = "/api/ticket-requests";
            lock (iLock)
            {
                if (aRequest.Method == "POST" && aRequest.Path.TrimEnd('/') == kTickets)
                {
                    return Create(aRequest);
                }
                if (aRequest.Method == "GET" && aRequest.Path.StartsWith(kTickets + "/"))
                {
                    return iTickets.TryGetValue(aRequest.Path.Substring(kTickets.Length + 1), out var ticket) ? WebReply.Json(ticket) : WebReply.Status(404, "no such ticket");
                }
                if (aRequest.Method == "POST" && aRequest.Path.TrimEnd('/') == "/api/device-logs")
                {
                    return DeviceLog(aRequest);
                }
            }
            return null;
        }

        private WebReply Create(WebRequest aRequest)
        {
            var ticket = aRequest.TryJson() as JObject;
            foreach (var field in new[] { "installId", "email", "comments" })
            {
                if (string.IsNullOrWhiteSpace((string)ticket?[field]))
                {
                    return WebReply.Json(new JObject { ["error"] = field + " is required" }, 400);
                }
            }
            var id = (iNextTicketId++).ToString();
            ticket["id"] = id;
            ticket["deviceLogs"] = new JArray();
            iTickets[id] = ticket;
            var href = "https://www.vendor.example/api/ticket-requests/" + id;
            var reply = WebReply.Json(new JObject { ["id"] = id, ["href"] = href, ["message"] = "Ticket " + id + " created" }, 201);
            reply.Headers["Location"] = href;
            return reply;
        }

        private WebReply DeviceLog(WebRequest aRequest)
        {
            var json = aRequest.TryJson() as JObject;
            var ticketId = aRequest.Query.TryGetValue("id", out var id) ? id : (string)json?["id"];
            if (ticketId == null || !iTickets.TryGetValue(ticketId, out var ticket))
            {
                return WebReply.Json(new JObject { ["error"] = "no such ticket" }, 404);
            }
            var logId = (iNextLogId++).ToString();
            ((JArray)ticket["deviceLogs"]).Add(new JObject
            {
                ["id"] = logId,
                ["udn"] = (string)json?["udn"] ?? aRequest["udn"],
                ["log"] = json?["log"] ?? aRequest.Body,
            });
            return WebReply.Json(new JObject { ["id"] = logId, ["ticket"] = ticketId }, 201);
        }
    }
}
