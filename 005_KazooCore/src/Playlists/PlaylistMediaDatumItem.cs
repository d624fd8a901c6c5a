/*
 * Wraps a media datum item as a playlist entry that keeps its own selection state and a cached
 * favourite flag for binding. The constructor reads the current flag from the playlist view
 * model's favourites manager and subscribes to its change event, and Dispose removes that handler,
 * so each instance needs disposing to drop the subscription. The favourite command flips the
 * cached flag, hands it to the manager, and in the completion callback publishes a notification
 * and raises IsFavourited. Changes made elsewhere come back through OnFavouritesChanged, which
 * re-reads the flag. Playback, preset and active state are fixed answers.
 */
using System;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using CyreTro.Os.App;

using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core.Playlists
{
    public abstract class PlaylistMediaDatumItem : MediaDatumItem, IPlaylistItem
    {
        /// <summary>
        /// Passes the wrapped item's datum and index to the base, so at construction the base index
        /// matches Track, which reads the wrapped item's Index.
        /// </summary>
        public PlaylistMediaDatumItem(IPlaylistViewModel aPlaylistViewModel, IMediaDatumItem aMediaDatumItem, int aGroupIndex, uint aPosition)
            : base(aMediaDatumItem.MediaDatum, aMediaDatumItem.Index)
        {
            iPlaylistViewModel = aPlaylistViewModel;

            MediaDatumItem = aMediaDatumItem;
            GroupIndex = aGroupIndex;
            Position = aPosition;

            iIsFavourited = iPlaylistViewModel.MediaEndpointFavouritesManager.IsFavourited(MediaDatumItem.Metadata);
            iPlaylistViewModel.MediaEndpointFavouritesManager.EventFavouritesChanged += OnFavouritesChanged;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // The disposed flag makes a repeated Dispose(true) skip the unsubscribe, so the
            // handler is removed at most once, while base disposal still runs on every call.
            if (disposing && !disposed)
            {
                disposed = true;

                iPlaylistViewModel.MediaEndpointFavouritesManager.EventFavouritesChanged -= OnFavouritesChanged;
            }
        }

        public IMediaDatumItem MediaDatumItem { get; set; }
        public int GroupIndex { get; set; }
        public bool IsCompilation { get; set; }
        public uint Track { get { return MediaDatumItem.Index; } }
        public uint Position { get; set; }

        public ICommand CommandFavourite
        {
            get
            {
                return new MvxCommand(() =>
                {
                    // The flag is flipped before the manager call, so the new value is what gets
                    // stored, but IsFavourited is only announced once the completion callback
                    // runs.
                    iIsFavourited = !iIsFavourited;

                    iPlaylistViewModel.MediaEndpointFavouritesManager.SetFavourited(Metadata, iIsFavourited, () =>
                    {
                        Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Success,
                            iIsFavourited ? EMessageNotification.AddedToFavourites : EMessageNotification.RemovedFromFavourites));

                        RaisePropertyChanged(() => IsFavourited);
                    });
                });
            }
        }

        public bool IsFavourited { get { return iIsFavourited; }}

        private void OnFavouritesChanged(object sender, EventArgs e)
        {
            // The event arguments are ignored; the flag and favourite eligibility are re-queried
            // from the manager for this item's metadata.
            iIsFavourited = iPlaylistViewModel.MediaEndpointFavouritesManager.IsFavourited(Metadata);
            
            RaisePropertyChanged(() => IsFavourited);
            RaisePropertyChanged(() => CanFavourite);
        }

        public override bool CanFavourite { get { return iPlaylistViewModel.MediaEndpointFavouritesManager.CanFavourite(Metadata); } }
        /// <summary>
        /// Fixed answers: no preset, and never playing, buffering, last selected or active.
        /// </summary>
        public IMediaPreset MediaPreset { get { return null; } }
        public bool Playing { get { return false; } }
        public bool Buffering { get { return false; } }
        public bool LastSelected { get { return false; } }
        public bool IsActive { get { return false; } }

        public bool Selected
        {
            get
            {
                return iChecked;
            }

            set
            {
                // Holds the previous value; the notice fires only when the new value differs, so
                // setting true over true raises nothing.
                bool lChanged = iChecked;

                iChecked = value;

                if (lChanged != value)
                {
                    RaisePropertyChanged(() => Selected);
                }
            }
        }

        protected readonly IPlaylistViewModel iPlaylistViewModel;

        private bool iChecked;
        private bool iIsFavourited;
        private bool disposed;
    }
}
