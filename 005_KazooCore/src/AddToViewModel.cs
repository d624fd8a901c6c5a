/*
 * Lets the user add a set of media items to a playlist, either by appending them to an existing
 * playlist (CommandSet) or by creating a new one named by Name (CommandSave). Init must run before
 * either command: it records and watches the media endpoint and deserializes the items to add.
 * Both commands go through CollectTracks, which marks the view model as saving, expands the items
 * into tracks with a TrackCollector, drops unavailable entries, passes the list to the playlist
 * manager and closes the view. The constructor keeps Playlists current through a watcher, and
 * Dispose releases the watchers and the cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Input;

using Kazoo.Core.ViewModels.Types;

using telreRen;

using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;

using CyreTro.Os.App;
using ICommand = System.Windows.Input.ICommand;

namespace Kazoo.Core
{
    public class AddToViewModel : SuspendableMvxViewModel, IDisposable
    {
        private readonly IModel iModel;
        private readonly ILocalisedTextProvider iLocalisedTextProvider;
        /// <summary>
        /// Subscription to the playlist manager's playlist list. It is created in the constructor
        /// and released only in Dispose.
        /// </summary>
        private readonly IDisposable iWatcher;

        private IEnumerable<IPlaylist> iPlaylists;
        private String iMediaEndpointId;
        /// <summary>
        /// Stays null when Init gets an empty endpoint id; iMediaEndpoint is then never set, and
        /// CollectTracks passes null to the collector.
        /// </summary>
        private IDisposable iEndpointWatcher;
        private IProxyMediaEndpoint iMediaEndpoint;
        private String iName;
        private IList<IMediaDatum> iDatums;
        private Boolean iSaving;
        /// <summary>
        /// One token is shared by every collection this instance starts. It is disposed in Dispose.
        /// </summary>
        private readonly CancellationTokenSource cancellationTokenSource;
        private Boolean disposed;

        public AddToViewModel(IModel aModel)
        {
            this.iModel = aModel;
            this.iName = String.Empty;
            this.iSaving = false;
            this.iLocalisedTextProvider = Mvx.Resolve<ILocalisedTextProvider>();
            this.cancellationTokenSource = new CancellationTokenSource();

            // Each update replaces the stored list and raises Playlists so bound views re-read it.
            this.iWatcher = this.iModel.PlaylistManager.WatchablePlaylists.CreateWatcher(playlists =>
            {
                this.iPlaylists = playlists;
                this.RaisePropertyChanged(() => this.Playlists);
            });           
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs its body at most once because of the disposed flag. A call with disposing false
        /// releases nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !this.disposed)
            {
                disposed = true;
                this.cancellationTokenSource.Dispose();

                if (this.iEndpointWatcher != null)
                {
                    this.iEndpointWatcher.Dispose();
                    this.iEndpointWatcher = null;
                }

                this.iWatcher.Dispose();
            }
        }

        public String Name
        {
            get
            {
                return this.iName;
            }
            set
            {
                this.iName = value;
                // CanSave depends on Name, so the setter raises CanSave; no change notification is
                // raised for Name itself.
                this.RaisePropertyChanged(() => this.CanSave);
            }
        }

        public Boolean CanSave
        {
            get
            {
                // For example, Name "Mix" while idle gives true; an empty or null Name, or a
                // collection in progress, gives false.
                return !String.IsNullOrEmpty(this.Name) && !this.iSaving;
            }
        }

        public bool Saving
        {
            get
            {
                return this.iSaving;
            }
        }

        public IEnumerable<IPlaylist> Playlists
        {
            get
            {
                return this.iPlaylists;
            }
        }

        /// <summary>
        /// Expected to be called with the navigation parameters before any command runs.
        /// aDatumsJson is turned by the tag manager into the items that CollectTracks expands.
        /// </summary>
        public void Init(String aMediaEndpointId, String aDatumsJson)
        {
            this.iMediaEndpointId = aMediaEndpointId;

            if (!String.IsNullOrEmpty(aMediaEndpointId))
            {
                this.iEndpointWatcher = this.iModel.MediaEndpointManager.MediaEndpoint(aMediaEndpointId).CreateWatcher(endpoint =>
                {
                    this.iMediaEndpoint = endpoint.Value;
                });
            }           

            this.iDatums = this.iModel.TagManager.DeserializeDatums(aDatumsJson);
        }
        
        /// <summary>
        /// Builds a new command on every get. The command parameter is the playlist to append to.
        /// </summary>
        public ICommand CommandSet
        {
            get
            {
                return new MvxCommand<IPlaylist>
                (
                    p =>
                    {
                        CollectTracks(tracks =>
                        {
                            // Reads the playlist's title from its metadata for the notification
                            // text. This runs inside aCallback, within CollectTracks' try block,
                            // so a failed cast is caught there and reported as an error.
                            var name = ((IOrderedMetadataStorageItem)p).MediaDatum[this.iModel.TagManager.Playlist.Title].Value;
                            var messenger = Mvx.Resolve<IMvxMessenger>();

                            this.iModel.PlaylistManager.AppendTracks(p, tracks, n =>
                            {
                                // Picks the message by track count: 3 tracks gives the plural
                                // message with 3 and the name, while 1 or 0 tracks gives the
                                // singular message.
                                if (tracks.Count() > 1)
                                {
                                    messenger.Publish(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.AppendPlaylistTracksSuccess, tracks.Count(), name));
                                }
                                else
                                {
                                    messenger.Publish(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.AppendPlaylistTrackSuccess, name));
                                }
                            },
                            exc =>
                            {
                                messenger.Publish(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.CreatePlaylistFailed, exc.Message));
                            });
                        });
                    }
                );
            }
        }

        /// <summary>
        /// Builds a new command on every get. The playlist name is read from iName inside the
        /// callback, after collection has finished.
        /// </summary>
        public ICommand CommandSave
        {
            get
            {
                return new MvxCommand
                (
                    () =>
                    {
                        CollectTracks(tracks =>
                        {
                            var messenger = Mvx.Resolve<IMvxMessenger>();

                            this.iModel.PlaylistManager.CreatePlaylist(tracks, this.iName, p =>
                            {
                                // Same plural and singular choice as CommandSet, but the arguments
                                // go name first and count second.
                                if (tracks.Count() > 1)
                                {
                                    messenger.Publish(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.CreatePlaylistTracksSuccess, this.iName, tracks.Count()));
                                }
                                else
                                {
                                    messenger.Publish(new MessageNotification(this, EMessageNotificationType.Success, EMessageNotification.CreatePlaylistTrackSuccess, this.iName));
                                }
                            },
                            exc =>
                            {
                                messenger.Publish(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.CreatePlaylistFailed, exc.Message));
                            });
                        });
                    }
                );
            }
        }

        public ICommand CommandCancel
        {
            get
            {
                return new MvxCommand
                (
                    () =>
                    {
                        // Closes without collecting anything, and Saving is left as it is.
                        this.Close(this);
                    }
                );
            }
        }

        /// <summary>
        /// Runs the collection and, on success, hands the filtered track list to aCallback. Whether
        /// the collection succeeds or fails, Saving is reset, the view is closed and the collector
        /// is disposed.
        /// </summary>
        private void CollectTracks(Action<IEnumerable<IMediaDatum>> aCallback)
        {
            // Saving is set before the collection starts so that CanSave becomes false while it
            // runs.
            this.iSaving = true;
            this.RaisePropertyChanged(() => this.Saving);
            this.RaisePropertyChanged(() => this.CanSave);

            var results = new List<IMediaDatum>();
            var policy = new StandardTrackCollectorPolicy(new TagManager(), 1000);
            // Each call builds its own policy and collector, and the finally block below disposes
            // the collector.
            var collector = new TrackCollector(this.iModel.WatchableThread, policy);

            // Collects with the current endpoint, the items from Init, the shared token and the UI
            // language as the only language.
            collector.Collect(iMediaEndpoint, iDatums, this.cancellationTokenSource.Token, new String[] { iLocalisedTextProvider.Language }).ContinueWith(t =>
            {
                try
                {
                    // If the collection faulted or was cancelled, t.Result throws. The callback is
                    // then skipped; Saving is reset, an error is published and the view closes.
                    foreach (var datum in t.Result)
                    {
                        // The entry is compared by reference to the placeholder singleton, which
                        // filters out entries the collector marks unavailable. For example, 5
                        // results with 2 placeholders leave 3 tracks.
                        if (datum != UnavailableMediaDatum.Instance)
                        {
                            results.Add(datum);
                        }
                    }

                    // Saving is cleared and the view closed as soon as aCallback returns. The
                    // playlist manager reports its own outcome through the success and error
                    // callbacks passed to it.
                    aCallback(results);             
                    this.iSaving = false;
                    this.RaisePropertyChanged(() => this.Saving);
                    this.RaisePropertyChanged(() => this.CanSave);
                    this.Close(this);
                }
                catch (Exception exc)
                {
                    // A faulted task makes t.Result throw an AggregateException, whose inner
                    // exception carries the collector's failure. An exception without an inner
                    // one, such as one thrown by aCallback, supplies its own message.
                    var error = exc.InnerException ?? exc;
                    this.iSaving = false;
                    this.RaisePropertyChanged(() => this.Saving);
                    this.RaisePropertyChanged(() => this.CanSave);
                    Mvx.Resolve<IMvxMessenger>().Publish(new MessageNotification(this, EMessageNotificationType.Error, EMessageNotification.CreatePlaylistFailed, error.Message));
                    this.Close(this);
                }
                finally
                {
                    collector.Dispose();
                }
            });
        }
    }
}
