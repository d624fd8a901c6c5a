/*
 * Builds the username-and-password streaming service for kServiceId by wiring a credentials
 * verifier factory and an endpoint factory into generic construction params. The service calls
 * into CreateEndpoint with the stored credentials, the credentials subscription and success and
 * failure callbacks. CreateEndpoint then assembles the REST clients, the authenticator and the
 * media endpoint factory, which deliver the endpoint through those callbacks.
 */
namespace StreamingService
{
    using System;

    using CyreTro.CalmRadio.MediaEndpoint;
    using CyreTro.Os.App;
    using CyreTro.Os.App.HttpClients;
    using CyreTro.MediaEndpoint.Support;
    using StreamingService.OAuth;

    public static class StreamingServiceCalmRadio
    {
        #region Fields

        // Note that this is the version number retrieved from the appliance, not a schema version number
        public const string kSupportedFirmware = "Davaar 58";
        
        public const string kServiceId = "calmradio.com";
        public const string kServiceName = "CalmRadio";
        private const string kBaseUri = "https://api.calmradio.com/";
        private const string kBaseArtworkUri = "https://arts.calmradio.com";
        private const string kBaseFavouritesUri = "https://calmradio.com/player/";

        #endregion

        #region Factory

        /// <summary>
        /// textProvider may be null and is handed as-is to the default status localisation.
        /// </summary>
        public static IOwnedStreamingService Create(
            ohLog.ILog log,
            IWatchableThread thread,
            IOAuthFactory oauthFactory,
            IHttpClientFactory httpClientFactory,
            bool verboseHttpLogging,
            Func<string[], CyreTro.CalmRadio.MediaEndpoint.ILocalisation> calmRadioLocalisation,
            IObservable<IStandardRoom> observableRoom,
            ILocalisedTextProvider textProvider = null)
        {
            // Both are factories, so each invocation builds a new verifier or endpoint. The five
            // lambda arguments map in order onto the credentials, subscription, cancellation
            // token, success callback and failure callback parameters of CreateEndpoint.
            var credentialVerifierFactory = new Func<ICredentialsVerifier>(() => CreateCredentialsVerifier(log, httpClientFactory));
            var endpointFactory = new UsernamePasswordBackedEndpointFactory(
                (c, s, ct, sc, fc) => CreateEndpoint(log, thread, httpClientFactory, calmRadioLocalisation, verboseHttpLogging, c, s, ct, sc, fc));
            var config = new UsernamePasswordBackedStreamingServiceConstructionParams(
                kServiceId,
                new DefaultStreamingServiceStatusLocalisation(textProvider))
            {
                CredentialsVerifierFactory = credentialVerifierFactory,
                EndpointFactory = endpointFactory
            };
            return new UsernamePasswordBackedStreamingService(
                log,
                observableRoom,
                new SourceSelectionPolicyDelegate(SourceSelectionPolicies.RadioSourceRequired),
                config);
        }

        #endregion

        #region Support methods

        #region Factories

        private static ICredentialsVerifier CreateCredentialsVerifier(
            ohLog.ILog log,
            IHttpClientFactory httpClientFactory)
        {
            return new CalmRadioCredentialsVerifier(
                httpClientFactory,
                kBaseUri,
                log
                );
        }

        /// <summary>
        /// Returns nothing. The endpoint, or the error, reaches the caller only through
        /// successCallback or failureCallback, driven by endpointFactory.Create with the same
        /// token.
        /// </summary>
        public static void CreateEndpoint(
            ohLog.ILog log,
            IWatchableThread thread,
            IHttpClientFactory httpClientFactory,
            Func<string[], CyreTro.CalmRadio.MediaEndpoint.ILocalisation> calmRadioLocalisation,
            bool verboseHttpLogging,
            IPasswordCredentials credentials,
            ICredentialsServiceSubscription subscription,
            System.Threading.CancellationToken cancellationToken,
            Action<IProxyMediaEndpoint> successCallback,
            Action<Exception> failureCallback)
        {
            // Two separate REST clients are built, each with its own HTTP client from the factory:
            // one on the main API base and one on the favourites base. Both share the verbose
            // logging switch.
            var restApi = new RestApi(
                kBaseUri,
                log,
                kServiceName,
                httpClientFactory.CreateClient());

            restApi.LoggingEnabled = verboseHttpLogging;

            var restApiFavourites = new RestApi(
                kBaseFavouritesUri,
                log,
                kServiceName,
                httpClientFactory.CreateClient());

            restApiFavourites.LoggingEnabled = verboseHttpLogging;

            // Only credentials.Username is passed on here. The password is not used anywhere in
            // this method.
            var authenticator = new CalmRadioCredentialsServiceAuthenticator(
                thread,
                subscription,
                credentials.Username);
            var endpointFactory = new CalmRadioMediaEndpointFactory(
                authenticator,
                new TagManager(),
                thread,
                calmRadioLocalisation,
                log,
                restApi,
                restApiFavourites,
                kBaseArtworkUri);
            // The token passed in is forwarded unchanged, so cancelling it is the only way to stop
            // this endpoint creation.
            endpointFactory.Create(cancellationToken, successCallback, failureCallback);
        }

        #endregion

        private class Localisation : CyreTro.CalmRadio.MediaEndpoint.ILocalisation
        {
            public Localisation()
            {
            }
        }

        #endregion
    }
}
