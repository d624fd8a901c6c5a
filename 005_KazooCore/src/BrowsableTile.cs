/*
 * Keeps a tile's browse state as watchables (selected, enabled, busy state, logout availability
 * and enablement, search profile), all created on the thread passed in. Outside code reads them
 * through the interface properties. Subclasses change them through protected setters, while
 * SetSelected is public. Each setter except SetProfile logs the tile Id and the new value before
 * updating its watchable. Dispose runs the base dispose first and then disposes the six
 * watchables.
 */
using System;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public abstract class BrowsableTile : Tile, IBrowsableTile
    {
        /// <summary>
        /// Protected so subclasses can read the busy state directly. It starts as Loading, so a new
        /// tile reports itself busy until a subclass calls SetBusyState.
        /// </summary>
        protected readonly Watchable<EBusyState> iWatchableBusyState; 
        private readonly Watchable<Boolean> iWatchableEnabled; 
        private readonly Watchable<Boolean> iWatchableSelected;
        private readonly Watchable<Boolean> iWatchableHasLogout;
        private readonly Watchable<Boolean> iWatchableLogoutEnabled;
        private readonly Watchable<ISearchProfile> iWatchableSearchProfile;
        private bool disposed;

        protected BrowsableTile(IWatchableThread aThread, String aId, string aSettingsId, String aTitle, String aSubTitle, ETileType aType, ohLog.ILog aLog)
            : base(aThread, aId, aSettingsId, aTitle, aSubTitle, aType, aLog)
        {
            iWatchableSelected = new Watchable<Boolean>(aThread, "selected", false);
            iWatchableEnabled = new Watchable<Boolean>(aThread, "enabled", false);
            iWatchableBusyState = new Watchable<EBusyState>(aThread, "busystate", EBusyState.Loading);
            iWatchableLogoutEnabled = new Watchable<Boolean>(aThread, "logoutenabled", false);
            iWatchableHasLogout = new Watchable<Boolean>(aThread, "haslogout", false);
            // The search profile starts as an UnavailableSearchProfile rather than null, so
            // watchers always receive a profile object.
            iWatchableSearchProfile = new Watchable<ISearchProfile>(aThread, "searchprofile", new UnavailableSearchProfile(aThread));
        }

        protected override void Dispose(bool disposing)
        {
            // The base dispose runs on every call, before the guard below is checked.
            base.Dispose(disposing);

            // The disposed flag makes a second Dispose(true) skip the watchables, so each one is
            // disposed at most once.
            if (disposing && !disposed)
            {
                disposed = true;
                iWatchableSelected.Dispose();
                iWatchableEnabled.Dispose();
                iWatchableBusyState.Dispose();
                iWatchableLogoutEnabled.Dispose();
                iWatchableHasLogout.Dispose();
                iWatchableSearchProfile.Dispose();
            }
        }

        public IWatchable<Boolean> Selected
        {
            get { return iWatchableSelected; }
        }

        public IWatchable<EBusyState> BusyState
        {
            get { return iWatchableBusyState; }
        }

        public IWatchable<Boolean> Enabled
        {
            get { return iWatchableEnabled; }
        }

        public IWatchable<Boolean> LogoutEnabled
        {
            get { return iWatchableLogoutEnabled; }
        }

        public IWatchable<Boolean> HasLogout
        {
            get { return iWatchableHasLogout; }
        }

        public IWatchable<ISearchProfile> SearchProfile
        {
            get { return iWatchableSearchProfile; }
        }

        /// <summary>
        /// This is the only public setter, so code outside the class hierarchy can mark the tile as
        /// selected or deselected.
        /// </summary>
        public void SetSelected(Boolean aValue)
        {
            iLog.Write("{0} Tile Selected={1}", Id, aValue);
            iWatchableSelected.Update(aValue);
        }

        protected void SetBusyState(EBusyState aValue)
        {
            iLog.Write("{0} Tile BusyState={1}", Id, aValue);
            iWatchableBusyState.Update(aValue);
        }

        protected void SetEnabled(Boolean aValue)
        {
            iLog.Write("{0} Tile Enabled={1}", Id, aValue);
            iWatchableEnabled.Update(aValue);
        }

        protected void SetLogoutEnabled(Boolean aValue)
        {
            iLog.Write("{0} Tile LogoutEnabled={1}", Id, aValue);
            iWatchableLogoutEnabled.Update(aValue);
        }

        protected void SetHasLogout(Boolean aValue)
        {
            iLog.Write("{0} Tile HasLogout={1}", Id, aValue);
            iWatchableHasLogout.Update(aValue);
        }

        /// <summary>
        /// Unlike the other setters, this one writes no log line.
        /// </summary>
        protected void SetProfile(ISearchProfile aValue)
        {
            iWatchableSearchProfile.Update(aValue);
        }

        /// <summary>
        /// Does nothing by default. Subclasses that support logout override it.
        /// </summary>
        public virtual void Logout()
        {
        }
    }
}
