/*
 * Creates the streaming services for the current room and keeps the model's endpoint list in step
 * with them. Each service publishes its endpoint as an observable; Add subscribes to it and, on
 * the network's thread, swaps the endpoint held for that service's id, calling the remove callback
 * for the old one and the add callback for the new one. Four of the services share one OAuth
 * factory backed by the token registry, and Deezer and the radio service share a playlist manager.
 * Dispose stops the subscriptions, withdraws every held endpoint, then disposes the services
 * before the API and token registry they were built on.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using Ralvivel;
using StreamingService;
using StreamingService.OAuth;
using StreamingService.Ralvivel;
using peldevioSettings;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;

namespace Kazoo.Core
{
    /// <summary>
    /// Builds the six streaming services for the current room and hands each endpoint a service
    /// creates to the model under its media endpoint id, taking back the one it replaces. It owns
    /// the OAuth token store (kept in the secure settings) and the credentials settings.
    /// </summary>
    public class StreamingServiceManager : IDisposable
    {
        private const string kAppName = "Peldevio Kazoo";

        private readonly IWatchableThread iThread;
        private readonly Action<string, IProxyMediaEndpoint> iRemove;
        private readonly StreamingServiceCredentials iCredentials;
        private readonly OAuthTokenRegistry iTokenRegistry;
        private readonly RalvivelRestApi iRalvivelApi;
        private readonly List<IOwnedStreamingService> iServices = new List<IOwnedStreamingService>();
        private readonly List<IDisposable> iEndpointWatchers = new List<IDisposable>();
        /// <summary>
        /// Endpoints currently handed to the model, by media endpoint id; read and changed only in
        /// work run on iThread.
        /// </summary>
        private readonly Dictionary<string, IProxyMediaEndpoint> iEndpoints = new Dictionary<string, IProxyMediaEndpoint>();

        public StreamingServiceManager(ohLog.ILog aLog, ITopologyNetwork aNetwork, ILocalisedTextProvider aTextProvider, IHttpClientFactory aHttpClientFactory,
            bool aVerbose, IWatchable<IModelRoom> aRoom, Action<string, IProxyMediaEndpoint> aAdd, Action<string, IProxyMediaEndpoint> aRemove,
            StreamingServiceCredentials aCredentials, ISecureSettings aSecureSettings, RalvivelDeviceDescription aDeviceDescription)
        {
            // The network serves as the thread on which every endpoint change and the final
            // removal run.
            iThread = aNetwork;
            iRemove = aRemove;
            iCredentials = aCredentials;

            // Each service follows the room as the standard room inside the watched model room.
            IObservable<IStandardRoom> room = aRoom.ToObservable().Select(r => r.Room);

            iTokenRegistry = new OAuthTokenRegistry(new OAuthTokenSecureStorage(aSecureSettings), aLog);
            var oauthFactory = new OAuthFactory(aLog, aNetwork, iTokenRegistry, false);
            // TIDAL signs in through the factory, so its handler is added before the service is made.
            oauthFactory.PopulateWithServices(aHttpClientFactory, aLog);

            var playlistManager = new MediaEndpointPlaylistManager();
            iRalvivelApi = RalvivelRestApiFactory.CreateProductionApi(aLog, aHttpClientFactory, aDeviceDescription);
            // Radio gets one API per device id: the description is copied with that id, and its
            // languages are copied into a new array.
            RalvivelApiFactory radioApiFactory = deviceId => RalvivelRestApiFactory.CreateProductionApi(aLog, aHttpClientFactory,
                new RalvivelDeviceDescription(deviceId, aDeviceDescription.App, aDeviceDescription.Version, new List<string>(aDeviceDescription.Languages).ToArray()));

            Tidal = Add(MediaEndpointManager.kTidal, StreamingServiceTidal.Create(aLog, aNetwork, oauthFactory, aHttpClientFactory, aVerbose,
                languages => new TidalLocalisation(aTextProvider), room, aTextProvider), aAdd);
            Qobuz = Add(MediaEndpointManager.kQobuz, StreamingServiceQobuz.Create(aLog, aNetwork, oauthFactory, aHttpClientFactory, aVerbose,
                languages => new QobuzLocalisation(aTextProvider), room, aTextProvider), aAdd);
            // The room's radio presets follow the TuneIn account signed in, or the default presets.
            TuneIn = Add(MediaEndpointManager.kTuneIn, StreamingServiceTuneIn.Create(aLog, aNetwork, oauthFactory, aHttpClientFactory, aVerbose,
                user => StreamingServiceTuneIn.SetRadioPresetNameOn(aRoom.Value?.Room, true, user),
                user => StreamingServiceTuneIn.SetRadioPresetNameOn(aRoom.Value?.Room, false, user), room, aTextProvider), aAdd);
            CalmRadio = Add(MediaEndpointManager.kCalmRadio, StreamingServiceCalmRadio.Create(aLog, aNetwork, oauthFactory, aHttpClientFactory, aVerbose,
                languages => new CalmRadioLocalisation(), room, aTextProvider), aAdd);
            // Deezer uses the shared Ralvivel API rather than the OAuth factory; on sign-out it
            // only logs the user.
            Deezer = Add(MediaEndpointManager.kDeezer, StreamingServiceDeezer.Create(aLog, aNetwork, iRalvivelApi, playlistManager, aVerbose,
                user => aLog.Write($"Deezer: {user} signed out"), room, aTextProvider), aAdd);
            RalvivelRadio = Add(MediaEndpointManager.kRalvivelRadio, StreamingServiceRalvivelRadio.Create(aLog, aNetwork, radioApiFactory, playlistManager, aVerbose,
                room, aTextProvider), aAdd);
        }

        public IStreamingService Tidal { get; private set; }
        public IStreamingService Qobuz { get; private set; }
        public IStreamingService TuneIn { get; private set; }
        public IStreamingService CalmRadio { get; private set; }
        public IStreamingService Deezer { get; private set; }
        public IStreamingService RalvivelRadio { get; private set; }

        private IStreamingService Add(string aId, IOwnedStreamingService aService, Action<string, IProxyMediaEndpoint> aAdd)
        {
            iServices.Add(aService);
            // Work is scheduled onto iThread so this class touches the dictionary and the model
            // callbacks from that one thread.
            iEndpointWatchers.Add(aService.Endpoint.Subscribe(endpoint => iThread.Schedule(() =>
            {
                IProxyMediaEndpoint previous;
                // The old endpoint is removed before the new one is added, so the model never
                // holds two endpoints under one id; a null emission just withdraws the service's
                // endpoint.
                if (iEndpoints.TryGetValue(aId, out previous))
                {
                    iEndpoints.Remove(aId);
                    iRemove(aId, previous);
                }
                if (endpoint != null)
                {
                    iEndpoints.Add(aId, endpoint);
                    aAdd(aId, endpoint);
                }
            })));
            return aService;
        }

        public void Dispose()
        {
            // Subscriptions stop first so no new endpoint changes are scheduled while the held
            // endpoints are withdrawn.
            foreach (var watcher in iEndpointWatchers)
            {
                watcher.Dispose();
            }
            iThread.Execute(() =>
            {
                foreach (var endpoint in iEndpoints)
                {
                    iRemove(endpoint.Key, endpoint.Value);
                }
                iEndpoints.Clear();
            });
            // Services are disposed before the Ralvivel API and token registry that some of them
            // were created with.
            foreach (var service in iServices)
            {
                service.Dispose();
            }
            iRalvivelApi.Dispose();
            iCredentials.Dispose();
            iTokenRegistry.Dispose();
        }
    }
}
