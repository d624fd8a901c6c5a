using System;
using System.Threading;
using System.Threading.Tasks;

using ohLog;

using CyreTro.Os.App;

using Ralvivel;
using Ralvivel.MediaEndpoint;
using CyreTro.MediaEndpoint.Support;
using StreamingService.Ralvivel;

namespace StreamingService
{
    /// <summary>
    /// Factory for the Deezer entry. The service is reached through Ralvivel, so two ids are kept:
    /// kServiceId is the public id used for lookups and display, kRalvivelServiceId is the id
    /// Ralvivel uses.
    /// </summary>
    public static class StreamingServiceDeezer
    {
        /// <summary>
        /// Returned by StreamingServiceHelpers.GetSupportedFirmwareForServiceId for this service
        /// id.
        /// </summary>
        public const string kSupportedFirmware = "Davaar 82";
        public const string kServiceId = "deezer.com";
        public const string kServiceName = "Deezer";
        private const string kRalvivelServiceId = "deezer";

        /// <summary>
        /// Builds a username/password service backed by Ralvivel. onServiceLoggedOut is given the
        /// user name after each successful logout; textProvider may be null, which leaves the
        /// English status strings.
        /// </summary>
        public static IOwnedStreamingService Create
        (
            ILog                        log,
            IWatchableThread            thread,
            RalvivelRestApi              ralvivelApi,
            IMediaEndpointPlaylistManager    playlistManager,
            bool                        verboseHttpLogging,
            Action<string>                onServiceLoggedOut,
            IObservable<IStandardRoom>        observableRoom,
            ILocalisedTextProvider      textProvider = null
        )
        {
            IRalvivelClient              ralvivelClient       = new RalvivelClient(kRalvivelServiceId, ralvivelApi, log);
            // A playlist source is required (PlaylistSourceRequired), so the service can only be
            // used in rooms that offer one.
            DeviceCapabilityWatcher     deviceCapabilitiesWatcher = new RalvivelDeviceCapabilityWatcher(
                                                                                log, observableRoom,
                                                                                SourceSelectionPolicies.PlaylistSourceRequired,
                                                                                kRalvivelServiceId);
            // The credentials and subscription passed to the endpoint factory are discarded,
            // because the Ralvivel client already holds the session and the endpoint is built from
            // it alone.
            var desc = new RalvivelBackedStreamingServiceConstructionParams(kServiceId, new DefaultStreamingServiceStatusLocalisation(textProvider))
            {
                ServiceLoginMethod          = EPreferredLoginMethod.UsernamePassword,
                UsernamePasswordBackedEndpointFactory = (IPasswordCredentials _, ICredentialsServiceSubscription __,
                                                         CancellationToken ct, Action<IProxyMediaEndpoint> sc,
                                                         Action<Exception> fc) =>
                        CreateEndpoint(log, thread, ralvivelClient, verboseHttpLogging, ct, sc, fc),
                LoginHandlerFactory         = (client, factory) => new DeezerLoginHandler(client, factory, log),
                OnSuccessfulLogout          = (string u) => { onServiceLoggedOut(u); return Task.CompletedTask; },
            };

            return new RalvivelBackedStreamingService(kServiceId, kRalvivelServiceId, log, thread,
                                                     playlistManager, desc, ralvivelClient, deviceCapabilitiesWatcher);
        }

        /// <summary>
        /// Never throws. Success and failure are both reported by scheduling the callback on the
        /// watchable thread, so callers always get the result on that thread.
        /// </summary>
        private static void CreateEndpoint(ILog log, IWatchableThread thread, IRalvivelClient ralvivelClient,
                                           bool verboseHttpLogging, CancellationToken cancellationToken,
                                           Action<IProxyMediaEndpoint> successCallback,
                                           Action<Exception> failureCallback)
        {
            try
            {
                var endpoint = new RalvivelMediaEndpoint(log, kServiceId, kServiceName, thread, ralvivelClient,
                                                        ERalvivelEndpointOptions.None);

                thread.Schedule(() => successCallback(endpoint));
            }
            catch (Exception e)
            {
                thread.Schedule(() => failureCallback(e));
            }
        }
    }
}
