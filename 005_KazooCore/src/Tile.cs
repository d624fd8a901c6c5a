/*
 * Abstract base for tiles that stores fixed identity values and exposes the title and subtitle as
 * watchable strings bound to the supplied watchable thread. Disposal follows the standard pattern:
 * the public Dispose calls the virtual overload with true, which disposes both watchables, and
 * subclasses can override that overload to release their own state.
 */
using System;

using ohLog;

using MvvmCross.Core.ViewModels;

using CyreTro.Os.App;

namespace Kazoo.Core
{
    public abstract class Tile : MvxNotifyPropertyChanged, ITile
    {
        protected readonly IWatchableThread iThread;
        protected readonly ILog iLog;

        protected readonly Watchable<string> iTitle;
        protected readonly Watchable<string> iSubTitle;

        private bool disposed;

        public Tile(IWatchableThread aThread, string aId, string aSettingsId, string aTitle, string aSubTitle, ETileType aType, ILog aLog)
        {
            iThread = aThread;
            iLog = aLog;

            Id = aId;
            SettingsId = aSettingsId;
            Type = aType;

            iTitle = new Watchable<string>(aThread, "Tile.Title", aTitle);
            iSubTitle = new Watchable<string>(aThread, "Tile.SubTitle", aSubTitle);
        }

        public string Id { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposed flag makes repeated Dispose calls no-ops, so the watchables are
            // disposed at most once.
            if (disposing & !disposed)
            {
                disposed = true;

                iTitle.Dispose();
                iSubTitle.Dispose();
            }
        }

        public string SettingsId { get; private set; }
        /// <summary>
        /// The protected setter lets subclasses change the type after construction.
        /// </summary>
        public ETileType Type { get; protected set; }

        public IWatchable<string> SubTitle
        {
            get { return iSubTitle; }
        }


        public IWatchable<string> Title
        {
            get { return iTitle; }
        }
    }
}
