/*
 * Builds the Ralvivel radio streaming service. It creates a capability watcher that needs a radio
 * source, a client adapter over that watcher, and construction params whose endpoint factory
 * ignores credentials and subscription and always builds a RalvivelMediaEndpoint. The watcher and
 * client instances are shared by the factory lambda and the returned service. The outcome of each
 * endpoint creation reaches the caller only through a callback scheduled on the given thread.
 */
using System;
using System.Threading;

using ohLog;
using CyreTro.Os.App;

using Ralvivel;
using Ralvivel.MediaEndpoint;
using StreamingService.Ralvivel;

namespace StreamingService
{
    public static class StreamingServiceRalvivelRadio
    {
        public const string kSupportedFirmware = "Davaar ??";

        /// <summary>
        /// kServiceId identifies the service and its endpoint. kRalvivelServiceId, a different
        /// string, is passed to the capability watcher and to the backed service.
        /// </summary>
        public const string kServiceId = "ralvivel.radio";
        public const string kServiceName = "ralvivel Radio";

        internal const string kRalvivelServiceId = "ralvivel.radios";
        internal const string kRalvivelServiceEndpoint = "ralvivel/radios";

        internal const ERalvivelEndpointOptions kEndpointOptions = ERalvivelEndpointOptions.eWaitForTracksInTransportState;

        public static IOwnedStreamingService Create(ILog log,
                                                    IWatchableThread thread,
                                                    RalvivelApiFactory ralvivelApiFactory,
                                                    IMediaEndpointPlaylistManager playlistManager,
                                                    bool verboseHttpLogging,
                                                    IObservable<IStandardRoom> observableRoom,
                                                    ILocalisedTextProvider textProvider = null)
        {
            RalvivelRadioDeviceCapabilityWatcher deviceCapabilityWatcher = new RalvivelRadioDeviceCapabilityWatcher(log, thread, observableRoom, SourceSelectionPolicies.RadioSourceRequired, kRalvivelServiceId);
            IRalvivelClient ralvivelClient = new RalvivelRadioClientAdapter(log, thread, ralvivelApiFactory, deviceCapabilityWatcher);

            // A null textProvider, the default, is passed as given to
            // DefaultStreamingServiceStatusLocalisation.
            RalvivelBackedStreamingServiceConstructionParams constructionParams = new RalvivelBackedStreamingServiceConstructionParams(kServiceId, new DefaultStreamingServiceStatusLocalisation(textProvider))
            {
                ServiceLoginMethod = EPreferredLoginMethod.None,
                UsernamePasswordBackedEndpointFactory = (credentials, serviceSubscription, ct, sc, fc) =>
                {
                    // The credentials and subscription arguments are not used, consistent with
                    // ServiceLoginMethod being None. The remaining three arguments are forwarded
                    // as the token and the two callbacks.
                    CreateEndpoint(log, thread, ralvivelClient, verboseHttpLogging, ct, sc, fc);
                }
            };

            return new RalvivelBackedStreamingService(kServiceId, kRalvivelServiceId, log, thread, playlistManager, constructionParams, ralvivelClient, deviceCapabilityWatcher);
        }

        private static void CreateEndpoint(ILog log, IWatchableThread thread, IRalvivelClient ralvivelClient, bool verboseHttpLogging, CancellationToken cancellationToken, Action<IProxyMediaEndpoint> successCallback, Action<Exception> failureCallback)
        {
            try
            {
                // The endpoint is constructed synchronously on the calling thread; only the
                // callbacks are scheduled.
                RalvivelMediaEndpoint endpoint = new RalvivelMediaEndpoint(
                    log,
                    kServiceId,
                    kServiceName,
                    thread,
                    ralvivelClient,
                    kEndpointOptions);

                thread.Schedule(() => { successCallback(endpoint); });
            }
            catch (Exception ex)
            {
                // A constructor exception is caught and passed to the failure callback instead of
                // being thrown to the caller.
                thread.Schedule(() => { failureCallback(ex); });
            }
        }
    }
}
