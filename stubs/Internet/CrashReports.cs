// Stand-in for the vendor's crash-report server (hosts appreporting.example and crashreports.example):
// POST /api/report stores the posted JSON report; GET /api/report lists the stored reports and
// GET /api/report/<id> shows one. Reports are kept in memory while the server runs.
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class CrashReports : WebService
    {
        private readonly List<JToken> iReports = new List<JToken>();

        public override IEnumerable<string> Hosts => new[] { "appreporting.example", "crashreports.example" };

        public override WebReply Handle(WebRequest aRequest)
        {
            lock (iReports)
            {
                if (aRequest.Path == "/api/report" && aRequest.Method == "POST")
                {
                    var report = aRequest.TryJson();
                    if (report == null || report.Type != JTokenType.Object)
                    {
                        return WebReply.Status(400, "a report is a JSON object");
                    }
                    iReports.Add(report);
                    return WebReply.Json(new JObject { ["id"] = iReports.Count }, 201);
                }
                if (aRequest.Path == "/api/report" && aRequest.Method == "GET")
                {
                    return WebReply.Json(new JArray(iReports));
                }
                if (aRequest.Path.StartsWith("/api/report/") && aRequest.Method == "GET")
                {
                    var id = int.TryParse(aRequest.Path.Substring("/api/report/".Length), out var n) ? n : 0;
                    return id >= 1 && id <= iReports.Count ? WebReply.Json(iReports[id - 1]) : WebReply.Status(404, "no such report");
                }
                return null;
            }
        }
    }
}
