/*
 * Chooses the news item to show: the first active, unacknowledged campaign from the latest feed
 * check, and within it the first advert that matches the current targets. Campaigns come from a
 * NewsfeedChecker that is rebuilt whenever the watched endpoint changes, and targets come from a
 * second watcher. These two watchers, Acknowledge and the startup timer all call Update, which
 * publishes either the item or an empty value. Update does nothing until the optional startup
 * delay has fired, so no item is published early.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using peldevioNewsfeed;
using ohLog;
using CyreTro.Os.App;

namespace Kazoo.Core.Models.Newsfeed
{
    public class ModelNewsfeed : IModelNewsfeed, IDisposable
    {
        private static uint kCurrentVersion = 1;

        private NewsfeedChecker iChecker;
        private readonly Watchable<INullableValue<IModelNewsItem>> iWatchableCurrentItem;
        private readonly IDisposable iTargetsWatcher;
        private readonly INewsfeedStorage iStorage;
        private readonly WatchableTimer iStartupDelayTimer;
        private readonly IDisposable endpointWatcher;
        private Campaign iCurrentCampaign;
        private IEnumerable<string> iCurrentTargets;
        private bool iEnabled;
        private bool disposed;

        public ModelNewsfeed(IWatchableThread aWatchableThread, INewsfeedTargets aTargets, IWatchable<INewsfeedEndpoint> endpoint, INewsfeedStorage aStorage, System.TimeSpan aUpdateInterval, System.TimeSpan aStartupDelay, ILog aLog)
        {
            iStorage = aStorage;
            // TimeSpan.MinValue means no delay: updates are enabled at once and no timer is
            // created.
            if (aStartupDelay != System.TimeSpan.MinValue)
            {
                iStartupDelayTimer = new WatchableTimer(aWatchableThread, () => { iEnabled = true; Update(); });
                iStartupDelayTimer.FireIn(aStartupDelay);
            }
            else
            {
                iEnabled = true;
            }
            iWatchableCurrentItem = new Watchable<INullableValue<IModelNewsItem>>(aWatchableThread, "WatchableCurrentItem", new NullableValue<IModelNewsItem>());
            this.endpointWatcher = endpoint.CreateWatcher(ep =>
            {
                if (!this.disposed)
                {
                    // The old checker is disposed before one is built for the new endpoint. After
                    // disposal, an endpoint change builds no checker at all.
                    this.iChecker?.Dispose();
                    this.iChecker = new NewsfeedChecker(aWatchableThread,
                            ep,
                            aUpdateInterval,
                            kCurrentVersion,
                            aLog,
                            campaigns =>
                            {
                                // The acknowledged filter is applied only when the checker
                                // delivers campaigns, so an acknowledged campaign stays current
                                // until the next delivery.
                                iCurrentCampaign = campaigns.Where(c => c.Active && !iStorage.IsAcknowledged(c.CampaignId)).FirstOrDefault();
                                Update();
                            });
                            this.iChecker.Start();
                        }
                    });
            this.iTargetsWatcher = aTargets.Current.CreateWatcher(targets => { iCurrentTargets = targets; Update(); });
        }

        internal bool Test_TimerWasFired { get { return iStartupDelayTimer != null && iEnabled; } }

        #region IModelNewsfeed Members

        /// <summary>
        /// The current campaign does not change here. If it is the one acknowledged, the same item
        /// is published again, now with IsAcknowledged true.
        /// </summary>
        public void Acknowledge(IModelNewsItem aNewsItem)
        {
            iStorage.Acknowledge(aNewsItem.CampaignId);
            Update();
        }

        public IWatchable<INullableValue<IModelNewsItem>> Current { get { return iWatchableCurrentItem; } }

        #endregion

        private void Update()
        {
            if (!iEnabled)
            {
                return;
            }
            // A campaign and targets are both required. If either is missing, or no advert
            // matches, an empty value is published, which clears any earlier item.
            if (iCurrentCampaign != null && iCurrentTargets != null)
            {
                Advert ad = iCurrentCampaign.Adverts.Where(a => a.Matches(iCurrentTargets)).FirstOrDefault();
                if (ad != null)
                {
                    iWatchableCurrentItem.Update(new NullableValue<IModelNewsItem>(new ModelNewsItem(iCurrentCampaign, ad, iStorage.IsAcknowledged(iCurrentCampaign.CampaignId))));
                }
                else
                {
                    iWatchableCurrentItem.Update(new NullableValue<IModelNewsItem>());
                }
            }
            else
            {
                iWatchableCurrentItem.Update(new NullableValue<IModelNewsItem>());
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Set first, so that an endpoint change arriving during teardown does not start a new
            // checker.
            this.disposed = true;
            if (iStartupDelayTimer != null)
            {
                iStartupDelayTimer.Cancel();
                iStartupDelayTimer.Dispose();
            }
            iTargetsWatcher.Dispose();
            this.iChecker?.Dispose();
            this.iChecker = null;
            endpointWatcher.Dispose();
            iWatchableCurrentItem.Dispose();
        }

        #endregion
    }

    /// <summary>
    /// Snapshot of one campaign and advert; the localised message is resolved once, at
    /// construction.
    /// </summary>
    class ModelNewsItem : IModelNewsItem
    {
        public ModelNewsItem()
        {
        }

        public ModelNewsItem(Campaign aCampaign, Advert aAdvert, bool aIsAcknowledged)
        {
            LocalisedMessage = aCampaign.GetLocalisedMessage(aAdvert);
            Uri = aAdvert.Uri;
            CampaignId = aCampaign.CampaignId;
            IsAcknowledged = aIsAcknowledged;
        }

        public string LocalisedMessage { get; set; }
        public string Uri { get; set; }
        public uint CampaignId { get; set; }
        public bool IsAcknowledged { get; set; }
    }
}
