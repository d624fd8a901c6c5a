/*
 * Wires TuneIn in as a username and password service. Create sets up an endpoint factory, a
 * verifier factory, masking of the partner id in credential data, and the login and logout hooks
 * the caller supplies. CreateEndpoint builds the REST client and media endpoint factory, then
 * copies the username onto a TuneIn endpoint before passing it on. SetRadioPresetNameOn points a
 * room's radio presets at the user or at a worldwide default account.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ohLog;
using StreamingService.OAuth;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.TuneIn;
using CyreTro.TuneIn.MediaEndpoint;

namespace StreamingService
{
    public static class StreamingServiceTuneIn
    {
        public const string kSupportedFirmware = "Davaar 33";
        public const string kServiceId = "tunein.com";
        public const string kServiceName = "TuneIn";
        private const string kPartnerId = "YOUR_TUNEIN_PARTNER_ID";
        private const string kVerificationApi = "Account.ashx";
        private const string kWorldwideDefaultPresetsUser = "defaultpresetsuser";

        public static IOwnedStreamingService Create(
            ILog log, 
            IWatchableThread thread, 
            IOAuthFactory oauthFactory,
            IHttpClientFactory httpClientFactory,
            bool verboseHttpLogging,
            Func<string, Task> onSuccessfulLogin,
            Func<string, Task> onSuccessfulLogout,
            IObservable<IStandardRoom> observableRoom,
            ILocalisedTextProvider textProvider = null)
        {
            var parameters = new UsernamePasswordBackedStreamingServiceConstructionParams(kServiceId, new DefaultStreamingServiceStatusLocalisation(textProvider))
            {
                EndpointFactory = new UsernamePasswordBackedEndpointFactory((credentials, subscription, cancellationToken, successCallback, failureCallback) =>
                {
                    CreateEndpoint(log, thread, httpClientFactory, verboseHttpLogging, credentials, subscription, cancellationToken, successCallback, failureCallback);
                }),

                DSCredentialDataObfuscator = ObfuscateDSCredentialData,
                CredentialsVerifierFactory = () => { return CreateCredentialsVerifier(log, httpClientFactory); },
                OnSuccessfulLogin = onSuccessfulLogin,
                OnSuccessfulLogout = onSuccessfulLogout
            };

            return new UsernamePasswordBackedStreamingService(log, observableRoom, new SourceSelectionPolicyDelegate(SourceSelectionPolicies.PlaylistSourceRequired), parameters);
        }

        private static ICredentialsVerifier CreateCredentialsVerifier(ohLog.ILog log, IHttpClientFactory httpClientFactory)
        {
            return new TuneInCredentialsVerifier(httpClientFactory, kPartnerId, log);
        }

        private static void CreateEndpoint(ohLog.ILog log, IWatchableThread thread, IHttpClientFactory httpClientFactory, bool verboseHttpLogging, IPasswordCredentials credentials, ICredentialsServiceSubscription subscription, System.Threading.CancellationToken cancellationToken, Action<IProxyMediaEndpoint> successCallback, Action<Exception> failureCallback)
        {
            var opts = new TuneInSessionOptions(string.Empty);
            // verboseHttpLogging affects only this endpoint's new client.
            var api = new RestApi(opts.BaseUri, log, kServiceName, httpClientFactory.CreateClient()) {LoggingEnabled = verboseHttpLogging};
            var authenticator = new TuneInCredentialsServiceAuthenticator(thread, subscription);
            var mediaEndpointFactory = new TuneInMediaEndpointFactory(authenticator, new TagManager(), thread, log, api, opts);
            // Wraps successCallback so the username is set on the endpoint before the caller
            // receives it.
            mediaEndpointFactory.Create(cancellationToken, ep => { 
                if (ep != null)
                {
                    var tuneInEp = ep as ITuneInEndpoint;
                    // A TuneIn endpoint must also implement
                    // IFavouritingRequiresAuthenticationEndpoint, or the cast below throws. With
                    // no credentials the username is empty.
                    if (tuneInEp != null)
                    {
                        ((IFavouritingRequiresAuthenticationEndpoint)tuneInEp).Username = credentials?.Username ?? string.Empty;
                    }
                }
                // Called for every result, null included.
                successCallback(ep); 
            }, failureCallback);
        }

        private static string ObfuscateDSCredentialData(string data)
        {
            // Null or empty input is returned unchanged. The greedy .* runs to the last quote on
            // the line, so "partnerId": "abc", "x": "y" becomes "partnerId": "********".
            return string.IsNullOrEmpty(data) ? data : Regex.Replace(data, @"partnerId"": "".*""", @"partnerId"": ""********""");
        }
        
        public static Task SetRadioPresetNameOn(IStandardRoom room, bool login, string username)
        {
            // Login selects the given username and logout selects the default presets user. A null
            // room yields a completed task.
            return login ? (room?.SetRadioPresetAccount(username) ?? Task.CompletedTask) : (room?.SetRadioPresetAccount(kWorldwideDefaultPresetsUser) ?? Task.CompletedTask);
        }
    }
}
