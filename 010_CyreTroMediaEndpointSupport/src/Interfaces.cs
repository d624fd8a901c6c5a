/*
 * Declares the contracts that media endpoints share: paged snapshots and their fragments, passing
 * an owner after deserialization, OAuth login by redirect or by a limited-input device flow,
 * streaming-service login and sessions, and credential checks. WatchableSnapshot is the one
 * concrete type. It adapts an ISnapshot<T> into a watchable snapshot of media data: on each read
 * it maps every item through a factory. The error and modified callbacks are fixed at construction
 * and shared by all reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    public interface IFragment<T>
    {
        /// <summary>
        /// WatchableSnapshot passes Index unchanged into the fragment it builds.
        /// </summary>
        uint Index { get; }
        IEnumerable<T> Data { get; }
    }

    /// <summary>
    /// A fixed list of Total items read a range at a time; each read ends in exactly one of the
    /// callbacks: the fragment, an error, or "the source changed".
    /// </summary>
    public interface ISnapshot<T>
    {
        uint Total { get; }
        void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IFragment<T>> aCallback, Action<Exception> aErrorCallback, Action aModifiedCallback);
    }

    /// <summary>
    /// An object that is handed its owner (e.g. the client that loaded it) after deserialization.
    /// </summary>
    public interface IDeserializable<T>
    {
        void Deserialize(T aOwner);
    }

    /// <summary>
    /// Shows an ISnapshot as a watchable snapshot of media data, each item made by aFactory; errors
    /// and "modified" go to the given callbacks.
    /// </summary>
    public class WatchableSnapshot<T> : IWatchableSnapshot<IMediaDatum>
    {
        private readonly ISnapshot<T> iSnapshot;
        private readonly Func<T, IMediaDatum> iFactory;
        private readonly Action<Exception> iErrorCallback;
        private readonly Action iModifiedCallback;

        public WatchableSnapshot(IWatchableThread aThread, ISnapshot<T> aSnapshot, Func<T, IMediaDatum> aFactory, Action<Exception> aErrorCallback, Action aModifiedCallback)
        {
            iSnapshot = aSnapshot;
            iFactory = aFactory;
            iErrorCallback = aErrorCallback;
            iModifiedCallback = aModifiedCallback;
        }

        public uint Total => iSnapshot.Total;

        /// <summary>
        /// Returns null, so readers of this snapshot get no Alpha values.
        /// </summary>
        public IEnumerable<uint> Alpha => null;

        public void Read(uint aIndex, uint aCount, CancellationToken aCancellationToken, Action<IWatchableFragment<IMediaDatum>> aCallback)
        {
            // Select is deferred, so the factory runs for each item when the WatchableFragment's
            // data is enumerated. The error and modified callbacks are the ones given to the
            // constructor, not per read.
            iSnapshot.Read(aIndex, aCount, aCancellationToken,
                aFragment => aCallback(new WatchableFragment<IMediaDatum>(aFragment.Index, aFragment.Data.Select(iFactory))),
                iErrorCallback,
                iModifiedCallback);
        }
    }

    public interface IOAuthLoginHandler
    {
        IEnumerable<string> CookieDomains { get; }
        string GetLoginUrl();
        /// <summary>
        /// Follows the Try pattern: false when the uri is not a usable redirect, otherwise the code
        /// is returned through loginCode.
        /// </summary>
        bool TryParseRedirectUrl(Uri uri, out string loginCode);
        Task<OAuthToken> GetInitialToken(string loginCode, CancellationToken cancellationToken);
        Task<OAuthToken> FetchAccessToken(string refreshToken, CancellationToken cancellationToken);
        Task<string> GetUsernameForToken(string accessToken, CancellationToken cancellationToken);
        Task<ILimitedInputFlowResponse> BeginLimitedInputFlow(CancellationToken cancellationToken);
        /// <summary>
        /// Each poll returns an instruction together with a token, so the caller learns whether to
        /// keep polling or has been given the token.
        /// </summary>
        Task<(OAuth.EPollingInstruction instruction, OAuthToken token)> PollForToken(string deviceCode, CancellationToken cancellationToken);
    }

    public interface ILimitedInputFlowResponse
    {
        string DeviceCode { get; }
        string UserAuthCode { get; }
        string VerificationUrl { get; }
        string VerificationUrlWithAutoComplete { get; }
        /// <summary>
        /// Units of these two values are not defined here, so callers must agree on them with the
        /// implementation.
        /// </summary>
        uint ExpiresIn { get; }
        uint SuggestedPollFrequency { get; }
    }

    public interface IStreamingServiceCredentials
    {
        bool IsAuthenticated { get; set; }
    }

    public interface IStreamingServiceAuthenticator<T>
    {
        Task<T> Login(CancellationToken aCancellationToken);
        Task Logout(IStreamingServiceCredentials aCredentials, CancellationToken aCancellationToken);
    }

    public interface IStreamingServiceSession
    {
        bool IsAuthenticated { get; }
        Task<IRestResponse<T>> Execute<T>(IRestRequest aRequest, CancellationToken aCancellationToken);
        Task<IRestResponse> Execute(IRestRequest aRequest, CancellationToken aCancellationToken);
    }

    /// <summary>
    /// Implementations are disposable, so whoever creates a verifier must dispose it.
    /// </summary>
    public interface ICredentialsVerifier : IDisposable
    {
        Task<bool> Verify(string aUsername, string aPassword);
    }
}
