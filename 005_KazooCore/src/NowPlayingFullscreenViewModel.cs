/*
 * Now-playing view model variant that adds favourite state and commands for the current Metadata,
 * passing each query and change to the model's FavouritesManager. It subscribes to that manager's
 * change event in the constructor and unsubscribes once in Dispose, so both metadata changes and
 * favourites changes refresh CanFavourite and IsFavourited through OnMetadataChanged.
 * SeekedEventArgs carries an integer seek value.
 */
using MvvmCross.Plugins.Messenger;
using MvvmCross.Core.ViewModels;
using System;
using System.Windows.Input;

namespace Kazoo.Core
{
    public class NowPlayingFullscreenViewModel : NowPlayingViewModel
    {
        public NowPlayingFullscreenViewModel(IModel aModel) : base(aModel)
        {
            iModel.FavouritesManager.EventFavouritesChanged += FavouritesChanged;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing && !disposed)
            {
                disposed = true;
                // Unsubscribing stops the manager from calling back into a disposed view model.
                iModel.FavouritesManager.EventFavouritesChanged -= FavouritesChanged;
            }
        }

        public bool CanFavourite
        {
            get
            {
                // Null or disabled metadata yields false without consulting the favourites
                // manager.
                return Metadata != null ? Metadata.Enabled && iModel.FavouritesManager.CanFavourite(Metadata.Metadata) : false;
            }
        }

        public bool IsFavourited
        {
            get
            {
                return Metadata != null ? Metadata.Enabled && iModel.FavouritesManager.IsFavourited(Metadata.Metadata) : false;
            }
        }

        public ICommand CommandFavourite
        {
            get
            {
                return new MvxCommand(() =>
                {
                    if (Metadata != null && Metadata.Enabled)
                    {
                        // The completion callback does nothing; the bound properties refresh only
                        // when the manager raises EventFavouritesChanged or the metadata changes.
                        iModel.FavouritesManager.SetFavourited(Metadata.Metadata, true, () => { });
                    }
                });
            }
        }

        public ICommand CommandUnFavourite
        {
            get
            {
                return new MvxCommand(() =>
                {
                    if (Metadata != null && Metadata.Enabled)
                    {
                        iModel.FavouritesManager.SetFavourited(Metadata.Metadata, false, () => { });
                    }
                });
            }
        }

        public ICommand CommandToggleFavourited
        {
            get
            {
                return new MvxCommand(() =>
                {
                    if (Metadata != null && Metadata.Enabled)
                    {
                        // IsFavourited is read when the command executes, so a currently
                        // favourited item is unfavourited and any other is favourited.
                        iModel.FavouritesManager.SetFavourited(Metadata.Metadata, !IsFavourited, () => { });
                    }
                });
            }
        }

        protected override void OnMetadataChanged()
        {
            // Both properties are raised because each depends on Metadata and on the manager's
            // favourites.
            RaisePropertyChanged(() => CanFavourite);
            RaisePropertyChanged(() => IsFavourited);
        }

        private void FavouritesChanged(object sender, EventArgs e)
        {
            OnMetadataChanged();
        }



        public override bool IsRoot
        {
            get
            {
                return false;
            }
        }

        private bool disposed;
    }

    public class SeekedEventArgs : EventArgs
    {
        public int SeekedValue { get; private set; }

        /// <summary>
        /// The private parameterless constructor means callers must supply a seek value.
        /// </summary>
        private SeekedEventArgs() { }

        public SeekedEventArgs(int aSeekedValue)
        {
            SeekedValue = aSeekedValue;
        }
    }
}
