/*
 * Holds one media preset as a playlist entry with a group index, selection state and a cached
 * favourite flag. The constructor reads the flag from the playlist view model's favourites manager
 * and subscribes to its change event, and Dispose removes that handler. The favourite command
 * toggles the cached flag, hands it to the manager, and on completion publishes a success
 * notification and raises IsFavourited. Changes made elsewhere refresh the flag through
 * OnFavouritesChanged.
 */
using System;
using System.Windows.Input;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using CyreTro.Os.App;
using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core.Playlists
{
    public abstract class PlaylistMediaPresetItem : MediaPresetItem, IPlaylistItem
    {
        public PlaylistMediaPresetItem(IPlaylistViewModel aPlaylistViewModel, IMediaPreset aMediaPreset, int aGroupIndex)
            : base(aMediaPreset)
        {
            iPlaylistViewModel = aPlaylistViewModel;
            GroupIndex = aGroupIndex;

            iIsFavourited = iPlaylistViewModel.MediaEndpointFavouritesManager.IsFavourited(Metadata);
            iPlaylistViewModel.MediaEndpointFavouritesManager.EventFavouritesChanged += OnFavouritesChanged;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            // Base disposal runs on every call, but the guard lets the unsubscribe happen at most
            // once.
            if (disposing && !disposed)
            {
                disposed = true;

                iPlaylistViewModel.MediaEndpointFavouritesManager.EventFavouritesChanged -= OnFavouritesChanged;
            }
        }

        public int GroupIndex { get; set; }
        public bool IsCompilation { get; set; }
        /// <summary>
        /// Reports the preset's own Index from the base class.
        /// </summary>
        public uint Track { get { return Index; } }
        public uint Position { get; set; }

        /// <summary>
        /// Replaces the base selection with a local field, and the notice fires only when the value
        /// actually changes.
        /// </summary>
        public override bool Selected
        {
            get
            {
                return iChecked;
            }

            set
            {
                bool lChanged = iChecked;

                iChecked = value;

                if (lChanged != value)
                {
                    RaisePropertyChanged(() => Selected);
                }
            }
        }

        public bool IsFavourited { get { return iIsFavourited; } }

        public ICommand CommandFavourite
        {
            get
            {
                // A new command object is built on every read of this property.
                return new MvxCommand(() =>
                {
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

        public bool CanFavourite { get { return iPlaylistViewModel.MediaEndpointFavouritesManager.CanFavourite(Metadata); } }

        private void OnFavouritesChanged(object sender, EventArgs e)
        {
            // Ignores the event arguments and re-queries the manager for this preset's metadata,
            // then raises both the flag and eligibility.
            iIsFavourited = iPlaylistViewModel.MediaEndpointFavouritesManager.IsFavourited(Metadata);

            RaisePropertyChanged(() => IsFavourited);
            RaisePropertyChanged(() => CanFavourite);
        }

        protected readonly IPlaylistViewModel iPlaylistViewModel;

        private bool iChecked;
        private bool iIsFavourited;

        private bool disposed;
    }
}
