// Stand-in for the vendor's product registration service (www.vendor.example/api/product-registrations/):
// an app posts its install's products; the reply names a registration (its page is register?id=)
// when products are unregistered and no reminder is running, when the user asked, or when an offer
// applies, with the offer's banner and the next contact date. The register page takes the owner's
// name and e-mail and ends on thanks (or the offer's thanks page), or on maybe-later, which starts a
// reminder, as remind-me-later does. Registrations, registered products and reminders are kept in
// memory; settings and offers come from data/registration.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Internet
{
    public sealed class ProductRegistration : WebService
    {
        private const string kPrefix = "/api/product-registrations";
        private readonly object iLock = new object();
        private readonly JObject iData = (JObject)Data("registration.json");
        private readonly Dictionary<string, JObject> iRegistrations = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> iOwners = new Dictionary<string, string>();
        private readonly Dictionary<string, DateTime> iReminders = new Dictionary<string, DateTime>();
        private readonly HashSet<string> iClaimedOffers = new HashSet<string>();

        public override IEnumerable<string> Hosts => new[] { "www.vendor.example" };

        public override WebReply Handle(WebRequest aRequest)
        {
            if (!aRequest.Path.StartsWith(kPrefix))
            {
                return null;
            }
            var page = aRequest.Path.Substring(kPrefix.Length).Trim('/');
            lock (iLock)
            {
                switch (aRequest.Method + " " + page)
                {
                    case "POST ":
                        return Contact(aRequest.Json as JObject);
                    case "POST remind-me-later":
                        return RemindMeLater(aRequest.Json as JObject);
                    case "GET register":
                        return RegisterPage(aRequest["id"]);
                    case "POST register":
                        return Register(aRequest);
                    case "GET thanks":
                    case "GET maybe-later":
                    case "GET close":
                        return Page(page == "maybe-later" ? "We will remind you later." : page == "close" ? "You can close this page." : "Thank you for registering.", true);
                }
                if (aRequest.Method == "GET" && iData["offers"].Any(o => (string)o.First()["thanksPage"] == page))
                {
                    return Page("Thank you for registering. Your offer is on its way.", true);
                }
            }
            return WebReply.Status(404, "no such page");
        }

        private int Days(string aName) => (int)iData[aName];

        private WebReply Contact(JObject aContact)
        {
            var installId = (string)aContact?["installId"];
            if (string.IsNullOrEmpty(installId))
            {
                return WebReply.Json(new JObject { ["error"] = "installId is required" }, 400);
            }
            var devices = (aContact["devices"] as JArray ?? new JArray()).Cast<JObject>().ToList();
            var unregistered = devices.Where(d => !iOwners.ContainsKey((string)d["udn"] ?? string.Empty)).ToList();
            var reminded = iReminders.TryGetValue(installId, out var until) && until > DateTime.UtcNow;
            var offerName = (string)aContact["offer"];
            var offer = offerName == null ? null : iData["offers"][offerName] as JObject;
            var reply = new JObject();
            if (offer != null)
            {
                var models = offer["models"].Select(m => (string)m).ToList();
                if (!iClaimedOffers.Contains(installId + "/" + offerName) && devices.Any(d => models.Count == 0 || models.Contains((string)d["model"])))
                {
                    reply["id"] = NewRegistration(aContact, devices, offerName);
                    reply["bannerUrl"] = offer["bannerUrl"];
                }
            }
            else if ((bool?)aContact["forcedContact"] == true || (unregistered.Count > 0 && !reminded))
            {
                reply["id"] = NewRegistration(aContact, unregistered.Count > 0 ? unregistered : devices, null);
            }
            var next = reminded && reply["id"] == null ? until : DateTime.UtcNow.AddDays(Days(unregistered.Count > 0 ? "remindDays" : "contactDays"));
            reply["nextContact"] = next.ToString("o");
            return WebReply.Json(reply);
        }

        private string NewRegistration(JObject aContact, List<JObject> aDevices, string aOffer)
        {
            var id = Guid.NewGuid().ToString("N");
            iRegistrations[id] = new JObject
            {
                ["installId"] = aContact["installId"],
                ["app"] = aContact["app"],
                ["offer"] = aOffer,
                ["devices"] = new JArray(aDevices),
            };
            return id;
        }

        private WebReply RemindMeLater(JObject aRequest)
        {
            var installId = (string)aRequest?["installId"];
            if (string.IsNullOrEmpty(installId))
            {
                return WebReply.Json(new JObject { ["error"] = "installId is required" }, 400);
            }
            iReminders[installId] = DateTime.UtcNow.AddDays(Days("remindDays"));
            return WebReply.Json(new JObject { ["success"] = true });
        }

        private WebReply RegisterPage(string aId)
        {
            if (aId == null || !iRegistrations.TryGetValue(aId, out var registration))
            {
                return WebReply.Status(404, "no such registration");
            }
            var products = string.Concat(registration["devices"].Select(d => "<li>" + WebUtility.HtmlEncode((string)d["room"] + ": " + (string)d["model"] + " (" + (string)d["name"] + ")") + "</li>"));
            return Page("<h1>Register your products</h1><ul>" + products + "</ul>"
                + "<form method=\"post\" action=\"register\"><input type=\"hidden\" name=\"id\" value=\"" + aId + "\"/>"
                + "<p>Name <input name=\"name\"/></p><p>E-mail <input name=\"email\"/></p>"
                + "<button name=\"action\" value=\"register\">Register</button> <button name=\"action\" value=\"later\">Maybe later</button></form>", false);
        }

        private WebReply Register(WebRequest aRequest)
        {
            var id = aRequest["id"];
            if (id == null || !iRegistrations.TryGetValue(id, out var registration))
            {
                return WebReply.Status(404, "no such registration");
            }
            var installId = (string)registration["installId"];
            if (aRequest["action"] == "later")
            {
                iReminders[installId] = DateTime.UtcNow.AddDays(Days("remindDays"));
                return WebReply.Redirect("maybe-later");
            }
            var email = aRequest["email"] ?? string.Empty;
            if (!email.Contains("@"))
            {
                return RegisterPage(id);
            }
            foreach (var device in registration["devices"])
            {
                iOwners[(string)device["udn"]] = email;
            }
            iReminders.Remove(installId);
            iRegistrations.Remove(id);
            var offer = (string)registration["offer"];
            if (offer != null)
            {
                iClaimedOffers.Add(installId + "/" + offer);
                return WebReply.Redirect((string)iData["offers"][offer]["thanksPage"]);
            }
            return WebReply.Redirect("thanks");
        }

        private static WebReply Page(string aBody, bool aClose)
        {
            var close = aClose ? "<p><a href=\"close\">Close</a></p>" : string.Empty;
            return WebReply.Text("<!DOCTYPE html><html><body>" + aBody + close + "</body></html>", "text/html");
        }
    }
}
