// Stand-in for peldevioNewsfeed: the vendor's newsfeed (a JSON document of campaigns, each with
// adverts aimed at targets and messages in several languages) read over HTTP at a set interval, and
// the targets this app matches (its platform and the models of the products on the network).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Xen;
using Newtonsoft.Json.Linq;
using ohLog;

namespace peldevioNewsfeed
{
    public interface INewsfeedEndpoint
    {
        Task<string> Fetch(CancellationToken aCancellationToken);
    }

    public interface INewsfeedTargets
    {
        IWatchable<IEnumerable<string>> Current { get; }
    }

    public class NewsfeedEndpoint : INewsfeedEndpoint
    {
        private readonly string iUrl;
        private readonly IHttpClientFactory iHttpClientFactory;

        public NewsfeedEndpoint(string aUrl, IHttpClientFactory aHttpClientFactory)
        {
            iUrl = aUrl;
            iHttpClientFactory = aHttpClientFactory;
        }

        public async Task<string> Fetch(CancellationToken aCancellationToken)
        {
            using (var client = iHttpClientFactory.CreateClient())
            using (var response = await client.GetAsync(iUrl, aCancellationToken))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync(aCancellationToken);
            }
        }
    }

    /// <summary>
    /// An advert points at a page; it is for the targets it names (any one of them), or for
    /// everyone when it names none. Its message is a key into its campaign's messages.
    /// </summary>
    public class Advert
    {
        private readonly string[] iTargets;

        internal Advert(JToken aJson)
        {
            Uri = (string)aJson["uri"];
            MessageKey = (string)aJson["message"];
            iTargets = aJson["targets"]?.Select(t => (string)t).ToArray() ?? new string[0];
        }

        public string Uri { get; }

        internal string MessageKey { get; }

        public bool Matches(IEnumerable<string> aTargets)
        {
            return iTargets.Length == 0 || iTargets.Intersect(aTargets, StringComparer.OrdinalIgnoreCase).Any();
        }
    }

    public class Campaign
    {
        private readonly JObject iMessages;

        internal Campaign(JToken aJson)
        {
            CampaignId = (uint)aJson["id"];
            Active = (bool?)aJson["active"] ?? false;
            Adverts = aJson["adverts"]?.Select(a => new Advert(a)).ToList() ?? new List<Advert>();
            iMessages = aJson["messages"] as JObject ?? new JObject();
        }

        public uint CampaignId { get; }
        public bool Active { get; }
        public IEnumerable<Advert> Adverts { get; }

        /// <summary>
        /// The advert's message in the user's language, else in English, else in the first language
        /// given; empty when there is none.
        /// </summary>
        public string GetLocalisedMessage(Advert aAdvert)
        {
            var texts = iMessages[aAdvert.MessageKey ?? string.Empty] as JObject;
            if (texts == null)
            {
                return string.Empty;
            }
            var text = texts[CultureInfo.CurrentUICulture.TwoLetterISOLanguageName] ?? texts["en"] ?? texts.Properties().FirstOrDefault()?.Value;
            return (string)text ?? string.Empty;
        }
    }

    /// <summary>
    /// Once started, reads the feed at once and then at each interval, and hands the campaigns this
    /// client's feed version can show to the callback on the watchable thread. A failed read is
    /// logged and tried again at the next interval.
    /// </summary>
    public class NewsfeedChecker : IDisposable
    {
        private readonly IWatchableThread iThread;
        private readonly INewsfeedEndpoint iEndpoint;
        private readonly TimeSpan iInterval;
        private readonly uint iVersion;
        private readonly ILog iLog;
        private readonly Action<IEnumerable<Campaign>> iCallback;
        private readonly CancellationTokenSource iCancellation = new CancellationTokenSource();
        private readonly Timer iTimer;
        private bool iDisposed;

        public NewsfeedChecker(IWatchableThread aThread, INewsfeedEndpoint aEndpoint, TimeSpan aInterval, uint aVersion, ILog aLog, Action<IEnumerable<Campaign>> aCallback)
        {
            iThread = aThread;
            iEndpoint = aEndpoint;
            iInterval = aInterval;
            iVersion = aVersion;
            iLog = aLog;
            iCallback = aCallback;
            iTimer = new Timer(_ => Check());
        }

        public void Start()
        {
            iTimer.Change(TimeSpan.Zero, iInterval);
        }

        private async void Check()
        {
            List<Campaign> campaigns;
            try
            {
                var feed = JObject.Parse(await iEndpoint.Fetch(iCancellation.Token));
                campaigns = feed["campaigns"].Where(c => ((uint?)c["version"] ?? 1) <= iVersion).Select(c => new Campaign(c)).ToList();
            }
            catch (Exception e)
            {
                if (!iCancellation.IsCancellationRequested)
                {
                    iLog.Write("Newsfeed: check failed: " + e.Message);
                }
                return;
            }
            iThread.Schedule(() =>
            {
                if (!iDisposed)
                {
                    iCallback(campaigns);
                }
            });
        }

        public void Dispose()
        {
            iDisposed = true;
            iCancellation.Cancel();
            iTimer.Dispose();
        }
    }

    /// <summary>
    /// The targets this app answers to: "platform:&lt;platform&gt;" and "product:&lt;model name&gt;" for
    /// each product on the network, kept up to date on the network's thread.
    /// </summary>
    public class NewsfeedTargets : INewsfeedTargets, IDisposable
    {
        private readonly ITopologyNetwork iNetwork;
        private readonly string iPlatform;
        private readonly Watchable<IEnumerable<string>> iCurrent;
        private readonly Dictionary<IDevice, CancellationTokenSource> iDevices = new Dictionary<IDevice, CancellationTokenSource>();
        private readonly Dictionary<IDevice, string> iModels = new Dictionary<IDevice, string>();
        private IDisposable iWatcher;

        public NewsfeedTargets(ITopologyNetwork aNetwork, IStandardHouse aHouse, ISystemInfo aSystemInfo, ILog aLog)
        {
            iNetwork = aNetwork;
            iPlatform = "platform:" + aSystemInfo.Platform;
            iCurrent = new Watchable<IEnumerable<string>>(aNetwork, "NewsfeedTargets", new[] { iPlatform });
            aNetwork.Execute(() => iWatcher = aNetwork.Create<IProxyProduct>().CreateWatcher(DevicesChanged));
        }

        public IWatchable<IEnumerable<string>> Current { get { return iCurrent; } }

        private void DevicesChanged(IEnumerable<IDevice> aDevices)
        {
            foreach (var gone in iDevices.Keys.Except(aDevices).ToList())
            {
                iDevices[gone].Cancel();
                iDevices.Remove(gone);
                iModels.Remove(gone);
            }
            foreach (var device in aDevices.Except(iDevices.Keys).ToList())
            {
                var cancellation = new CancellationTokenSource();
                iDevices.Add(device, cancellation);
                device.Create<IProxyProduct>(p =>
                {
                    iModels[device] = p.ModelName;
                    p.Dispose();
                    Publish();
                }, cancellation.Token);
            }
            Publish();
        }

        private void Publish()
        {
            iCurrent.Update(new[] { iPlatform }.Concat(iModels.Values.Where(m => !string.IsNullOrEmpty(m)).Distinct().OrderBy(m => m).Select(m => "product:" + m)).ToArray());
        }

        public void Dispose()
        {
            iNetwork.Execute(() =>
            {
                iWatcher?.Dispose();
                foreach (var cancellation in iDevices.Values)
                {
                    cancellation.Cancel();
                }
                iDevices.Clear();
                iCurrent.Dispose();
            });
        }
    }
}
