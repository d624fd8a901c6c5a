// Stand-in for peldevioRegistration: product registration with the vendor's registration web
// service. The products in the house are posted when a contact is due (or asked for); the reply
// gives the registration page to show (a job), an optional offer banner and the next contact date.
// "Remind me later" tells the service and moves the next contact on.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;
using ohLog;

namespace peldevioRegistration
{
    /// <summary>
    /// What registration asks of the app: show the page at Url (with BannerUrl as an offer's
    /// banner). ForcedContact is set when the user asked for the contact.
    /// </summary>
    public class Job
    {
        public static readonly Job Empty = new Job(null, null, false);

        public Job(string aUrl, string aBannerUrl, bool aForcedContact)
        {
            Url = aUrl;
            BannerUrl = aBannerUrl;
            ForcedContact = aForcedContact;
        }

        public string Url { get; }
        public string BannerUrl { get; }
        public bool ForcedContact { get; }
    }

    /// <summary>
    /// Post sends a contact and gives the reply: "url" (absent when there is nothing to show),
    /// "bannerUrl" and "nextContact" (ISO 8601).
    /// </summary>
    public interface IRegistrationEndpoint
    {
        Task<JsonValue> Post(JsonValue aValue);
        bool RemindMeLater(IEnumerable<ITopologyRegistration> aRegistrations, string aInstallId);
    }

    public interface IRegistration
    {
        IWatchable<Job> Action { get; }
        IWatchable<DateTime> NextContact { get; }
        void Refresh(bool aForcedContact, Action<bool> aCallback);
        void RemindMeLater();
    }

    /// <summary>
    /// Contacts the service when NextContact comes (once the house has products), and again at each
    /// next contact the service gives; Refresh contacts at once. Action is the latest job. Everything
    /// runs on the house's thread.
    /// </summary>
    public class Registration : IRegistration, IDisposable
    {
        private static readonly TimeSpan kDefaultInterval = TimeSpan.FromDays(7);
        private static readonly TimeSpan kRetryInterval = TimeSpan.FromHours(1);
        private static readonly TimeSpan kMaxTimer = TimeSpan.FromDays(1);

        private readonly IWatchableThread iThread;
        private readonly IRegistrationEndpoint iEndpoint;
        private readonly string iInstallId;
        private readonly string iOffer;
        private readonly bool iForcedContact;
        private readonly ILog iLog;
        private readonly Watchable<Job> iAction;
        private readonly Watchable<DateTime> iNextContact;
        private readonly WatchableTimer iTimer;
        private readonly WatchableTimer iTimeout;
        private Action<bool> iCallback;
        private HouseProducts iProducts;
        private bool iDue;
        private bool iContacting;
        private bool iDisposed;

        public Registration(IStandardHouse aHouse, IRegistrationEndpoint aEndpoint, DateTime aNextContact, bool aForcedContact, string aInstallId, ILog aLog)
            : this(aHouse, aEndpoint, aNextContact, aForcedContact, aInstallId, aLog, null, null, 0)
        {
        }

        /// <summary>
        /// With an offer, contacts ask for it; with a callback, it is told once whether the first
        /// scheduled contact was answered within the timeout.
        /// </summary>
        protected Registration(IStandardHouse aHouse, IRegistrationEndpoint aEndpoint, DateTime aNextContact, bool aForcedContact, string aInstallId, ILog aLog,
            string aOffer, Action<bool> aCallback, int aTimeoutMs)
        {
            iThread = aHouse.RoomsAvailable;
            iEndpoint = aEndpoint;
            iForcedContact = aForcedContact;
            iInstallId = aInstallId;
            iLog = aLog;
            iOffer = aOffer;
            iAction = new Watchable<Job>(iThread, "Registration.Action", Job.Empty);
            iNextContact = new Watchable<DateTime>(iThread, "Registration.NextContact", aNextContact);
            iTimer = new WatchableTimer(iThread, Arm);
            if (aCallback != null)
            {
                iCallback = aCallback;
                iTimeout = new WatchableTimer(iThread, () => Contacted(false));
                iTimeout.FireIn(TimeSpan.FromMilliseconds(aTimeoutMs));
            }
            iThread.Execute(() =>
            {
                iProducts = new HouseProducts(aHouse, () => TryContact());
                Arm();
            });
        }

        public IWatchable<Job> Action { get { return iAction; } }

        public IWatchable<DateTime> NextContact { get { return iNextContact; } }

        public void Refresh(bool aForcedContact, Action<bool> aCallback)
        {
            iThread.Schedule(() => Contact(aForcedContact, aCallback));
        }

        public void RemindMeLater()
        {
            iThread.Schedule(() =>
            {
                var products = iProducts.Registrations;
                Task.Run(() => iEndpoint.RemindMeLater(products, iInstallId)).ContinueWith(t => iThread.Schedule(() =>
                {
                    if (iDisposed)
                    {
                        return;
                    }
                    if (t.IsFaulted || !t.Result)
                    {
                        iLog.Write("Registration: remind me later failed " + t.Exception?.InnerException?.Message);
                        return;
                    }
                    iAction.Update(Job.Empty);
                    iNextContact.Update(DateTime.Now + kDefaultInterval);
                    Arm();
                }));
            });
        }

        private void Contacted(bool aSucceeded)
        {
            var callback = iCallback;
            iCallback = null;
            iTimeout?.Cancel();
            callback?.Invoke(aSucceeded);
        }

        private void Arm()
        {
            if (iDisposed)
            {
                return;
            }
            var wait = iNextContact.Value - DateTime.Now;
            if (wait <= TimeSpan.Zero)
            {
                iDue = true;
                TryContact();
            }
            else
            {
                iTimer.FireIn(wait < kMaxTimer ? wait : kMaxTimer);
            }
        }

        private void TryContact()
        {
            if (iDue && !iContacting && !iDisposed && iProducts.Registrations.Any())
            {
                iDue = false;
                iContacting = true;
                Contact(iForcedContact, aSucceeded =>
                {
                    iContacting = false;
                    if (!aSucceeded)
                    {
                        iNextContact.Update(DateTime.Now + kRetryInterval);
                    }
                    Arm();
                    Contacted(aSucceeded);
                });
            }
        }

        private void Contact(bool aForcedContact, Action<bool> aCallback)
        {
            var request = new JsonObject();
            request.Add("installId", iInstallId);
            request.Add("forcedContact", new JsonLiteral(aForcedContact ? "true" : "false"));
            if (iOffer != null)
            {
                request.Add("offer", iOffer);
            }
            request.Add("devices", new JsonArray(iProducts.Registrations.Select(r =>
            {
                var device = new JsonObject();
                device.Add("udn", r.Udn);
                device.Add("room", r.Room);
                device.Add("name", r.Name);
                device.Add("model", r.ModelName);
                device.Add("productId", r.ProductId);
                return (JsonValue)device;
            })));
            iEndpoint.Post(request).ContinueWith(t => iThread.Schedule(() =>
            {
                if (iDisposed)
                {
                    return;
                }
                if (t.IsFaulted || !(t.Result is JsonObject))
                {
                    iLog.Write("Registration: contact failed " + t.Exception?.InnerException?.Message);
                    aCallback(false);
                    return;
                }
                var reply = (JsonObject)t.Result;
                var url = Text(reply["url"]);
                var nextContact = Text(reply["nextContact"]);
                iAction.Update(string.IsNullOrEmpty(url) ? Job.Empty : new Job(url, Text(reply["bannerUrl"]), aForcedContact));
                iNextContact.Update(nextContact != null ? DateTime.Parse(nextContact, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToLocalTime() : DateTime.Now + kDefaultInterval);
                aCallback(true);
            }));
        }

        /// <summary>
        /// A string member's text, or null.
        /// </summary>
        private static string Text(JsonValue aValue)
        {
            return (aValue as JsonString)?.Value;
        }

        public void Dispose()
        {
            iThread.Execute(() =>
            {
                iDisposed = true;
                iTimer.Dispose();
                iTimeout?.Dispose();
                iProducts.Dispose();
                iAction.Dispose();
                iNextContact.Dispose();
            });
        }
    }

    /// <summary>
    /// A contact with the TIDAL offer, made at aNextContact; the callback says, once, whether it was
    /// answered within the timeout (Action then holds the offer's page and banner).
    /// </summary>
    public class TidalRegistration : Registration
    {
        public TidalRegistration(IStandardHouse aHouse, IRegistrationEndpoint aEndpoint, DateTime aNextContact, string aInstallId, Action<bool> aCallback, ILog aLog, int aTimeoutMs)
            : base(aHouse, aEndpoint, aNextContact, false, aInstallId, aLog, "tidal", aCallback, aTimeoutMs)
        {
        }
    }

    /// <summary>
    /// The products in the house's rooms, each with its model and product id (read from its product
    /// service), on the house's thread; Changed runs after each change.
    /// </summary>
    internal class HouseProducts : IDisposable
    {
        private readonly System.Action iChanged;
        private readonly IDisposable iRoomsWatcher;
        private readonly Dictionary<IStandardRoom, IDisposable> iGroupWatchers = new Dictionary<IStandardRoom, IDisposable>();
        private readonly Dictionary<IStandardRoom, ITopologyGroup[]> iGroups = new Dictionary<IStandardRoom, ITopologyGroup[]>();
        private readonly Dictionary<string, CancellationTokenSource> iPending = new Dictionary<string, CancellationTokenSource>();
        private readonly Dictionary<string, Product> iProducts = new Dictionary<string, Product>();

        public HouseProducts(IStandardHouse aHouse, System.Action aChanged)
        {
            iChanged = aChanged;
            iRoomsWatcher = aHouse.RoomsAvailable.CreateWatcher(RoomsChanged);
        }

        public IEnumerable<ITopologyRegistration> Registrations { get { return iProducts.Values.ToArray(); } }

        private void RoomsChanged(IEnumerable<IStandardRoom> aRooms)
        {
            foreach (var gone in iGroupWatchers.Keys.Except(aRooms).ToList())
            {
                iGroupWatchers[gone].Dispose();
                iGroupWatchers.Remove(gone);
                iGroups.Remove(gone);
            }
            foreach (var room in aRooms.Except(iGroupWatchers.Keys).ToList())
            {
                iGroupWatchers.Add(room, room.Groups.CreateWatcher(g =>
                {
                    iGroups[room] = g.ToArray();
                    GroupsChanged();
                }));
            }
            GroupsChanged();
        }

        private void GroupsChanged()
        {
            var groups = iGroups.SelectMany(r => r.Value.Select(g => new { Room = r.Key.Name, Group = g })).GroupBy(g => g.Group.Device.Udn).ToDictionary(g => g.Key, g => g.First());
            var changed = false;
            foreach (var gone in iPending.Keys.Except(groups.Keys).ToList())
            {
                iPending[gone].Cancel();
                iPending.Remove(gone);
                changed |= iProducts.Remove(gone);
            }
            foreach (var udn in groups.Keys.Except(iPending.Keys).ToList())
            {
                var entry = groups[udn];
                var cancellation = new CancellationTokenSource();
                iPending.Add(udn, cancellation);
                entry.Group.Device.Create<IProxyProduct>(p =>
                {
                    iProducts[udn] = new Product(udn, entry.Room, entry.Group.Name, p.ModelName, p.ProductId);
                    p.Dispose();
                    iChanged();
                }, cancellation.Token);
            }
            if (changed)
            {
                iChanged();
            }
        }

        public void Dispose()
        {
            iRoomsWatcher.Dispose();
            foreach (var watcher in iGroupWatchers.Values)
            {
                watcher.Dispose();
            }
            foreach (var cancellation in iPending.Values)
            {
                cancellation.Cancel();
            }
        }

        private class Product : ITopologyRegistration
        {
            public Product(string aUdn, string aRoom, string aName, string aModelName, string aProductId)
            {
                Udn = aUdn;
                Room = aRoom;
                Name = aName;
                ModelName = aModelName;
                ProductId = aProductId;
            }

            public string Udn { get; }
            public string Room { get; }
            public string Name { get; }
            public string ModelName { get; }
            public string ProductId { get; }
        }
    }
}
