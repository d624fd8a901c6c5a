/*
 * Connects media server choice across the app settings, an endpoint manager and the standard media
 * model. It watches the model's ordered list of music endpoints, mirrors it in iEndpoints and
 * keeps one selection entry per server in iSelectedEndpoints, which is written back to settings
 * after changes; servers marked selected also get a watchable in SelectedMusicEndpoints. When the
 * model's active music endpoint changes, SetEndpoint re-registers it with the endpoint manager,
 * saves it as the selected server and makes it local in the model. A messenger request for a
 * server calls SetLocal on the model and asks for the My Music tile.
 */
using CyreTro.Os.App;
using System;
using MvvmCross.Platform;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os;
using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core
{
    /// <summary>
    /// The parameterless form stands for no endpoint: Enabled false and Endpoint null.
    /// </summary>
    class MusicEndpoint : IMusicEndpoint
    {
        private bool iEnabled;
        private IProxyMediaEndpoint iEndpoint;

        public MusicEndpoint()
        {
            iEnabled = false;
            iEndpoint = null;
        }

        public MusicEndpoint(IProxyMediaEndpoint aEndpoint)
        {
            iEnabled = true;
            iEndpoint = aEndpoint;
        }

        public bool Enabled { get { return iEnabled; } }

        public IProxyMediaEndpoint Endpoint { get { return iEndpoint; } }
    }

    //
    // This provides the external interface for source apps, and also
    // provides the glue between the messaging-based selection of media server
    // and the CyreTro Media Model available media endpoints.
    //
    public class ModelStandardMedia : IModelStandardMedia, IOrderedWatcher<IProxyMediaEndpoint>
    {
        private readonly IAppSettings iSettings;
        private readonly IMediaEndpointManager iMediaEndpointManager;
        private readonly IStandardMedia iMedia;
        private readonly IDisposable iMusicEndpointWatcher;
        private IProxyMediaEndpoint iPendingEndpoint;
        private readonly MvxSubscriptionToken iMessageTokenServer;
        /// <summary>
        /// Changes together with the id-keyed lookup below in SelectEndpoint, UnselectEndpoint and
        /// OrderedRemove, so the lookup both finds a watchable to remove and stops one id from
        /// being added twice.
        /// </summary>
        private readonly WatchableUnordered<Watchable<IMusicEndpoint>> iWatchableSelectedMusicEndpoints;
        private readonly IDictionary<string, Watchable<IMusicEndpoint>> iWatchableSelectedMusicEndpointsLookup;
        private IList<IProxyMediaEndpoint> iEndpoints;
        /// <summary>
        /// One setting per known server, including servers loaded from settings that are not
        /// present now; its Selected flags are what gets saved.
        /// </summary>
        private IList<MediaServerSetting> iSelectedEndpoints; 
        private IWatchableThread iThread;

        public ModelStandardMedia(IWatchableThread aThread, IAppSettings aSettings, IMediaEndpointManager aMediaEndpointManager, IStandardMedia aMedia)
        {
            iThread = aThread;
            iSettings = aSettings;
            iMediaEndpointManager = aMediaEndpointManager;
            iMedia = aMedia;
            iEndpoints = new List<IProxyMediaEndpoint>();

            iMusicEndpointWatcher = iMedia.MusicEndpoint.CreateWatcher(SetMusicEndpoint);

            iWatchableSelectedMusicEndpoints = new WatchableUnordered<Watchable<IMusicEndpoint>>(iThread);
            iWatchableSelectedMusicEndpointsLookup = new Dictionary<string, Watchable<IMusicEndpoint>>();

            // The saved list is loaded only when a selected server was also saved; otherwise the
            // list starts empty and is rebuilt as endpoints arrive in OrderedAdd.
            if (iSettings.SelectedMediaServer != null)
            {
                iSelectedEndpoints = iSettings.SelectedMediaServers != null ? iSettings.SelectedMediaServers.ToList() : new List<MediaServerSetting>();
            }
            else
            {
                iSelectedEndpoints = new List<MediaServerSetting>();
            }
            



            // Runs on the main thread; the token is disposed in Dispose, which ends the
            // subscription.
            iMessageTokenServer = Mvx.Resolve<IMvxMessenger>().SubscribeOnMainThread<MessageRequestMediaServer>(message =>
                {
                    SetLocal(message.Server);
                });

            // Becoming a watcher is scheduled on iThread; from then on the model reports its
            // endpoints through the Ordered methods below.
            iThread.Schedule(() => iMedia.MusicEndpoints.AddWatcher(this));
        }

        /// <summary>
        /// First throws InvalidOperationException when no present endpoint has this id.
        /// </summary>
        public void SetMusicEndpoint(string aId)
        {
            SetEndpoint(iEndpoints.First(x => x.Id == aId));
        }

        /// <summary>
        /// Called by the MusicEndpoint watcher; a disabled MusicEndpoint has a null Endpoint, which
        /// SetEndpoint treats as unregister only.
        /// </summary>
        void SetMusicEndpoint(IMusicEndpoint aMusicEndpoint)
        {
            SetEndpoint(aMusicEndpoint.Endpoint);
        }

        /// <summary>
        /// The previous endpoint is unregistered under both keys before the new one is registered,
        /// so the manager does not keep it under either key. A null endpoint only unregisters and
        /// leaves iPendingEndpoint unchanged.
        /// </summary>
        void SetEndpoint(IProxyMediaEndpoint aEndpoint)
        {
            if (iPendingEndpoint != null)
            {
                iMediaEndpointManager.UnRegister("music");
                iMediaEndpointManager.UnRegister(iPendingEndpoint.Id);
            }

            if (aEndpoint != null)
            {
                iPendingEndpoint = aEndpoint;

                SelectedMediaServerSetting selectedServer = iSettings.SelectedMediaServer;

                // Settings are rewritten only when the saved server differs by id or name, so
                // repeating the same endpoint writes nothing.
                if (selectedServer == null || selectedServer.Id != aEndpoint.Id || selectedServer.Name != aEndpoint.Name)
                {
                    iSettings.SelectedMediaServer = new SelectedMediaServerSetting(aEndpoint);
                }

                // The active endpoint is registered under the fixed key "music" and under its own
                // id, before SetLocal, whose change can come straight back here.
                iMediaEndpointManager.Register("music", aEndpoint);
                iMediaEndpointManager.Register(aEndpoint.Id, aEndpoint);

                iMedia.SetLocal(aEndpoint.Id);
            }
        }



        public IWatchable<IMusicEndpoint> MusicEndpoint { get { return iMedia.MusicEndpoint; } }

        public IWatchableUnordered<Watchable<IMusicEndpoint>> SelectedMusicEndpoints
        {
            get
            {
                return iWatchableSelectedMusicEndpoints;
            }
        }

        public IWatchableOrdered<IProxyMediaEndpoint> MusicEndpoints { get { return iMedia.MusicEndpoints; } }

        public IList<MediaServerSetting> SelectedEndpoints
        {
            get { return iSelectedEndpoints; }
        }

        /// <summary>
        /// The id must belong to a present endpoint, since First throws otherwise; the whole
        /// selection list is then saved.
        /// </summary>
        public void AddSelected(string aId)
        {
            if (iEndpoints != null)
            {
                SelectEndpoint(iEndpoints.First(x => x.Id == aId));

                iSettings.SelectedMediaServers = iSelectedEndpoints.ToList();
            }
        }

        /// <summary>
        /// A present endpoint is unselected as usual; an id with no present endpoint is deleted
        /// outright from both the in-memory list and the saved list, which is how a server that is
        /// gone can be forgotten.
        /// </summary>
        public void RemoveSelected(string aId)
        {
            if (iEndpoints != null)
            {
                var endpoint = iEndpoints.FirstOrDefault(x => x.Id == aId);

                if (endpoint != null)
                {
                    UnselectEndpoint(endpoint);

                    iSettings.SelectedMediaServers = iSelectedEndpoints.ToList();
                }
                else
                {
                    var savedServers = iSettings.SelectedMediaServers;
                    iSelectedEndpoints.Remove(iSelectedEndpoints.First(x => x.Id == aId));
                    savedServers.Remove(savedServers.First(x => x.Id == aId));
                    iSettings.SelectedMediaServers = savedServers;
                }
            }
        }

        /// <summary>
        /// Does nothing for an id already in the lookup, so repeated matches in OrderedAdd add one
        /// watchable only. Otherwise the id must already have an entry in iSelectedEndpoints.
        /// </summary>
        private void SelectEndpoint(IProxyMediaEndpoint aEndpoint)
        {
            if (!iWatchableSelectedMusicEndpointsLookup.ContainsKey(aEndpoint.Id))
            {
                iSelectedEndpoints.First(x => x.Id == aEndpoint.Id).Selected = true;

                var watchable = new Watchable<IMusicEndpoint>(iThread, "MusicEndpoint", new MusicEndpoint(aEndpoint));

                iWatchableSelectedMusicEndpoints.Add(watchable);
                iWatchableSelectedMusicEndpointsLookup.Add(aEndpoint.Id, watchable);
            }
        }

        /// <summary>
        /// Reverses SelectEndpoint and disposes the watchable once it is out of both collections.
        /// </summary>
        private void UnselectEndpoint(IProxyMediaEndpoint aEndpoint)
        {
            if (iWatchableSelectedMusicEndpointsLookup.ContainsKey(aEndpoint.Id))
            {
                iSelectedEndpoints.First(x => x.Id == aEndpoint.Id).Selected = false;

                var watchable = iWatchableSelectedMusicEndpointsLookup[aEndpoint.Id];

                iWatchableSelectedMusicEndpoints.Remove(watchable);
                iWatchableSelectedMusicEndpointsLookup.Remove(aEndpoint.Id);

                watchable.Dispose();
            }
        }

        /// <summary>
        /// Unlike SetEndpoint, it does not touch the endpoint manager or settings itself.
        /// </summary>
        void SetLocal(string aId)
        {
            iMedia.SetLocal(aId);
            Mvx.Resolve<IMvxMessenger>().Publish(new MessageRequestSelectTile(this, "My Music"));
        }

        public void Dispose()
        {
            // Removal goes through iThread, as the add did.
            iThread.Execute(() => iMedia.MusicEndpoints.RemoveWatcher(this));
            iMusicEndpointWatcher.Dispose();
            iMessageTokenServer.Dispose();

            // The watchables are disposed but left in the lookup and the collection.
            foreach (var endpoint in iWatchableSelectedMusicEndpointsLookup)
            {
                endpoint.Value.Dispose();
            }
        }

        /// <summary>
        /// Only adds and removes change state here; open, initialise, move and close are ignored,
        /// so iEndpoints does not follow moves.
        /// </summary>
        public void OrderedOpen()
        {
        }

        public void OrderedInitialised()
        {
        }

        public void OrderedMove(IProxyMediaEndpoint aItem, uint aFrom, uint aTo)
        {
        }

        public void OrderedClose()
        {
        }

        public void OrderedAdd(IProxyMediaEndpoint aItem, uint aIndex)
        {
            // Inserted at the model's index, so before any move it matches the model's order.
            iEndpoints.Insert((int)aIndex, aItem);

            // A server seen for the first time takes Selected from any saved entry with its id and
            // defaults to true, so a new server starts selected while one saved as unselected
            // stays unselected.
            if (!iSelectedEndpoints.Any(x => x.Id == aItem.Id))
            {
                MediaServerSetting previousSetting = null;

                if (iSettings.SelectedMediaServers != null)
                {
                    previousSetting = iSettings.SelectedMediaServers.FirstOrDefault(x => x.Id == aItem.Id);
                }

                iSelectedEndpoints.Add(new MediaServerSetting(aItem, previousSetting?.Selected ?? true, aItem.IsDevice()));
            }

            // Saved after every add, even when nothing new was appended.
            iSettings.SelectedMediaServers = iSelectedEndpoints.ToList();

            if (iSettings.SelectedMediaServers != null)
            {
                // A saved selected entry matches by name or by id; SelectEndpoint's lookup check
                // stops several matches from adding duplicates.
                foreach (var endpoint in iSettings.SelectedMediaServers)
                {
                    if (aItem.Name == endpoint.Name && endpoint.Selected)
                    {
                        SelectEndpoint(aItem);
                    }
                    else if (aItem.Id == endpoint.Id && endpoint.Selected)
                    {
                        SelectEndpoint(aItem);
                    }
                }
            }

            // An arriving endpoint becomes active only when nothing is active or pending. A saved
            // server is matched by name, then by id; with no saved server or saved list, the first
            // endpoint to arrive is selected and made active, after which iPendingEndpoint blocks
            // later ones.
            if (iMedia.MusicEndpoint.Value.Endpoint == null && iPendingEndpoint == null)
            {
                if (iSettings.SelectedMediaServer != null && iSettings.SelectedMediaServers != null)
                {
                    if (aItem.Name == iSettings.SelectedMediaServer.Name)
                    {
                        SetEndpoint(aItem);
                    }
                    else if (aItem.Id == iSettings.SelectedMediaServer.Id)
                    {
                        SetEndpoint(aItem);
                    }
                }
                else
                {
                    AddSelected(aItem.Id);

                    SetEndpoint(aItem);
                }
            }
        }

        public void OrderedRemove(IProxyMediaEndpoint aItem, uint aIndex)
        {
            // Every endpoint leaves iEndpoints, so it keeps mirroring the source; only those in the
            // selected lookup have more to undo.
            iEndpoints.Remove(aItem);
            if (iWatchableSelectedMusicEndpointsLookup.ContainsKey(aItem.Id))
            {
                iWatchableSelectedMusicEndpoints.Remove(iWatchableSelectedMusicEndpointsLookup[aItem.Id]);
                // Disposed only after it has left the collection, then dropped from the lookup.
                iWatchableSelectedMusicEndpointsLookup[aItem.Id].Dispose();
                iWatchableSelectedMusicEndpointsLookup.Remove(aItem.Id);
            }
        }
    }
}
