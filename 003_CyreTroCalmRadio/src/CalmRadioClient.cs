using CyreTro.MediaEndpoint.Support;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CyreTro.CalmRadio
{
    /// <summary>
    /// This is the error payload shape, a flat map of string keys to string values.
    /// </summary>
    internal class ErrorResponse : Dictionary<string, string>
    {

    }

    /// <summary>
    /// The categories endpoint returns a top-level array of groups, each holding its own list of
    /// categories. GetCategories flattens these groups.
    /// </summary>
    internal class CategoriesResult : List<CategoryList>
    {

    }

    /// <summary>
    /// The channels endpoint returns a top-level array of groups, one per category id, each holding
    /// its channels.
    /// </summary>
    internal class ChannelsResult : List<ChannelList>
    {

    }

    internal class CategoryList
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Image { get; set; }

        public List<Category> Categories { get; set; }
    }

    internal class Category : ICategory
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Image { get; set; }
    }

    internal class ChannelList
    {
        /// <summary>
        /// This is compared with the category id passed to GetChannels to pick which groups are
        /// kept.
        /// </summary>
        public string Category { get; set; }

        public List<Channel> Channels { get; set; }
    }

    internal class Channel : IChannel
    {
        public string Id { get; set; }

        public string Title { get; set; }

        public string Description { get; set; }

        public string Image { get; set; }

        public bool Active { get; set; }

        /// <summary>
        /// The keys and values are taken as the service sends them. This client never reads them.
        /// </summary>
        public Dictionary<string, string> RecentTrackFeeds { get; set; }

        public Dictionary<string, string> Streams { get; set; }
    }

    /// <summary>
    /// A request/response client that interacts with the Calm Radio REST API.
    /// </summary>
    public class CalmRadioClient : IDisposable
    {
        /// <summary>
        /// The credentials to use when connecting to Calm Radio.
        /// These are shared amongst other interactors in the library.
        /// Therefore, it can be used by non-interactors, such as sign in dialogs, in order to manipulate the credentials state.
        /// </summary>
        private readonly CalmRadioCredentials iCredentials;
        /// <summary>
        /// A cancellation token source used to signal that any long running operations should stop gracefully.
        /// </summary>
        private readonly CancellationTokenSource iCancellationTokenSource;
        /// <summary>
        /// A rest request service that's used to execute all requests that the client makes.
        /// </summary>
        private readonly IRestApi iRestApi;

        /// <summary>
        /// A rest request service that's used to execute all requests that the client makes for handling favourites.
        /// </summary>
        private readonly IRestApi iRestApiFavourites;

        /// <summary>
        /// The server name for requesting artwork images.
        /// </summary>
        private readonly string iArtworkServer;

        /// <summary>
        /// Creates an instance of the <see cref="CalmRadioClient"/> class.
        /// </summary>
        /// <param name="aCredentials">The credentails to use when authenticating with the Calm Radio API.</param>
        /// <param name="aRestApi">The rest service for handling non-routines requests.</param>
        /// <param name="aRestApiFavourites">The rest service for handling favourites requests.</param>
        /// <param name="aArtworkServer">The server name for requesting artwork images.</param>
        public CalmRadioClient(
            CalmRadioCredentials aCredentials,
            IRestApi aRestApi,
            IRestApi aRestApiFavourites,
            string aArtworkServer)
        {
            // The credentials object is kept by reference. Sign-in changes made elsewhere through
            // Credentials apply to the next request without rebuilding the client.
            iCredentials = aCredentials;
            // This source belongs to the client and is linked into every request, so Dispose can
            // stop all outstanding calls at once.
            iCancellationTokenSource = new CancellationTokenSource();
            iRestApi = aRestApi;
            iRestApiFavourites = aRestApiFavourites;
            iArtworkServer = aArtworkServer;
        }

        /// <summary>
        /// The server name for requesting artwork images.
        /// </summary>
        public string ArtworkServer
        {
            get { return iArtworkServer; }
        }

        /// <summary>
        /// The credentials to use when connecting to Calm Radio.
        /// These are shared amongst other interactors in the library.
        /// Therefore, it can be used by non-interactors, such as sign in dialogs, in order to manipulate the credentials state.
        /// </summary>
        public CalmRadioCredentials Credentials
        {
            get { return iCredentials; }
        }

        /// <summary>
        /// Gets a snapshot of all Calm Radio channels that are categorised by <paramref name="aCategoryId"/>. Ordered by Title.
        /// </summary>
        /// <param name="aCategoryId">The category id to fetch.</param>
        /// <param name="aCancellationToken">Cancellation reqeust to asynchrnously cancel the task.</param>
        /// <description>https://rest.calmradio.com/channels.json</description>
        /// <returns>A task that, when complete, will contain an array of channels.</returns>
        public async Task<ISnapshot<IChannel>> GetChannels(string aCategoryId, CancellationToken aCancellationToken)
        {
            var lRequest = RestRequest.Get()
                .WithUrl("channels.json");

            using (CreateLinkedSourceForRequest(aCancellationToken))
            {
                var lToken = CancellationTokenSource.CreateLinkedTokenSource(
                    iCancellationTokenSource.Token,
                    aCancellationToken).Token;

                // checkResponseStatus is true, so a failed request raises instead of returning empty Data
                // that would look like "no channels".
                var lResult = await iRestApi.Execute<ChannelsResult>(lRequest, lToken, true);

                // The category id is matched by exact, case-sensitive string equality against each
                // group's Category. An unknown id yields an empty snapshot, not an error.
                return new
                    ListSnapshot<IChannel>(
                        lResult.Data
                            .Where(r => r.Category == aCategoryId)
                            .SelectMany(r => r.Channels)
                            .OfType<IChannel>()
                            .OrderBy(c => c.Title)
                            .ToList());
            }
        }

        /// <summary>
        /// Gets a snapshot of all Calm Radio categories. Ordered by Name.
        /// </summary>
        /// <param name="aCancellationToken">Cancellation reqeust to asynchrnously cancel the task.</param>
        /// <description>https://rest.calmradio.com/categories.json</description>
        /// <returns>A task that, when complete, will contain an array of categories.</returns>
        public async Task<ISnapshot<ICategory>> GetCategories(CancellationToken aCancellationToken)
        {
            var lRequest = RestRequest.Get()
                .WithUrl("categories.json");

            using (var tokenSource = CreateLinkedSourceForRequest(aCancellationToken))
            {
                var lResult = await iRestApi.Execute<CategoriesResult>(lRequest, tokenSource.Token, true);

                // A category appearing in more than one group is not de-duplicated. Null entries
                // are dropped by OfType before sorting.
                return new
                    ListSnapshot<ICategory>(
                        lResult.Data
                            .SelectMany(r => r.Categories)
                            .OfType<ICategory>()
                            .OrderBy(c => c.Name)
                            .ToList());
            }
        }

        /// <summary>
        /// Gets a snapshot of the Calm Radio user favourite channels. Note the returned list will be empty (with a successful result),
        /// if the user is authenticated and has no favourites. Ordered by Title.
        /// </summary>
        /// <param name="aCancellationToken">Cancellation reqeust to asynchrnously cancel the task.</param>
        public async Task<ISnapshot<IChannel>> GetFavouriteChannels(CancellationToken aCancellationToken)
        {
            using (var tokenSource = CreateLinkedSourceForRequest(aCancellationToken))
            {
                // Favourites are fetched first, so an unauthenticated session throws
                // UnauthenticatedSessionException before the full channel list is downloaded.
                var favs = await GetFavourites(tokenSource.Token);

                // The output keeps the Title order from GetAllChannels, not the order of the
                // favourite ids. Ids with no matching channel are dropped. A channel listed under
                // several categories will appear once per category.
                return new
                    ListSnapshot<IChannel>(
                        (await GetAllChannels(tokenSource.Token))
                            .Where(c => favs.Contains(c.Id))
                            .ToList());
            }
        }

        private async Task<IEnumerable<IChannel>> GetAllChannels(CancellationToken aCancellationToken)
        {
            var lRequest = RestRequest.Get()
                .WithUrl("channels.json");

            using (var tokenSource = CreateLinkedSourceForRequest(aCancellationToken))
            {
                var lResult = await iRestApi.Execute<ChannelsResult>(lRequest, tokenSource.Token, checkResponseStatus: true);

                // This returns a deferred query, but it runs over data already fetched, so
                // enumerating it after the token source is disposed is fine. OfType drops null
                // entries, since every Channel is already an IChannel.
                return lResult.Data
                    .SelectMany(r => r.Channels)
                    .OfType<IChannel>()
                    .OrderBy(c => c.Title);
            }
        }

        /// <summary>
        /// Gets a list of channel IDs that the user has flagged as favourites.
        /// </summary>
        /// <param name="aCancellationToken">A cancellation token.</param>
        /// <returns>A list of channel IDs.</returns>
        /// <description>https://rest.calmradio.com/favorites.php?action=list&login=<userid>&token=<authToken></description>
        public async Task<IEnumerable<string>> GetFavourites(CancellationToken aCancellationToken)
        {
            // The check runs before the request is built, so no call goes out with an unset user
            // id or session id. IsAuthenticated is only a flag here and is not compared with the
            // ids.
            if (!iCredentials.IsAuthenticated)
            {
                throw new UnauthenticatedSessionException();
            }

            // The session id is sent in the query string with each favourites call. The separate
            // favourites rest service is used because these calls go to favorites.php rather than
            // the JSON endpoints.
            var lRequest = RestRequest.Get()
              .WithUrl("favorites.php")
                .AddQueryString("action", "list")
                .AddQueryString("login", Credentials.UserId)
                .AddQueryString("token", Credentials.SessionId);

            using (var tokenSource = CreateLinkedSourceForRequest(aCancellationToken))
            {
                // The body is expected to deserialise straight into a list of channel id strings.
                // These are compared with IChannel.Id in GetFavouriteChannels.
                var lResult = await iRestApiFavourites.Execute<List<string>>(lRequest, tokenSource.Token, checkResponseStatus: true);

                return lResult.Data;
            }
        }

        /// <summary>
        /// Adds the specified channel ID to the user's favourites list.
        /// </summary>
        /// <param name="aChannelId">The ID of thechannel to add.</param>
        /// <param name="aCancellationToken">A cancellation token.</param>
        /// <returns>True if successful; otherwise false.</returns>
        /// <description>https://rest.calmradio.com/favorites.php?action=add&id=<channelid>&login=<userid>&token=<token></description>
        public async Task<bool> AddUserFavouriteChannel(string aChannelId, CancellationToken aCancellationToken)
        {
            // Like GetFavourites, this refuses to send a request unless the shared credentials are
            // flagged as authenticated.
            if (!iCredentials.IsAuthenticated)
            {
                throw new UnauthenticatedSessionException();
            }

            // aChannelId is passed through unchecked. A null or unknown id is left for the server
            // to handle.
            var r = RestRequest.Get()
                .WithUrl("favorites.php")
                .AddQueryString("action", "add")
                .AddQueryString("id", aChannelId)
                .AddQueryString("login", Credentials.UserId)
                .AddQueryString("token", Credentials.SessionId);

            using (var tokenSource = CreateLinkedSourceForRequest(aCancellationToken))
            {
                var lResult = await iRestApiFavourites.Execute(r, tokenSource.Token, checkResponseStatus: true);

                return lResult.WasSuccess;
            }
        }

        /// <summary>
        /// Removes the channel ID from the user's favourites list.
        /// </summary>
        /// <param name="aChannelId">The ID of thechannel to remove.</param>
        /// <param name="aCancellationToken">A cancellation token.</param>
        /// <returns>True if successful; otherwise false.</returns>
        /// <description>https://rest.calmradio.com/favorites.php?action=remove&id=<channelid>&login=<userid>&token=<token></description>
        public async Task<bool> DeleteUserFavouriteChannel(string aChannelId, CancellationToken aCancellationToken)
        {
            // Like GetFavourites, this refuses to send a request unless the shared credentials are
            // flagged as authenticated.
            if (!iCredentials.IsAuthenticated)
            {
                throw new UnauthenticatedSessionException();
            }

            var r = RestRequest.Get()
                .WithUrl("favorites.php")
                .AddQueryString("action", "remove")
                .AddQueryString("id", aChannelId)
                .AddQueryString("login", Credentials.UserId)
                .AddQueryString("token", Credentials.SessionId);

            using (var tokenSource = CreateLinkedSourceForRequest(aCancellationToken))
            {
                var lResult = await iRestApiFavourites.Execute(r, tokenSource.Token, checkResponseStatus: true);

                return lResult.WasSuccess;
            }
        }

        /// <summary>
        /// Creates a linked token source for a request.
        /// If the request token or this has had cancelled called, the token will be cancelled.
        /// </summary>
        /// <param name="providedToken"></param>
        private CancellationTokenSource CreateLinkedSourceForRequest(CancellationToken providedToken)
        {
            // Reading Token from a disposed source throws, so once Dispose has run (which cancels
            // first) a fresh pre-cancelled token is linked instead. Any request started after
            // disposal then starts already cancelled rather than failing on the dead source.
            return CancellationTokenSource.CreateLinkedTokenSource(iCancellationTokenSource.IsCancellationRequested
                ? new CancellationToken(true)
                : iCancellationTokenSource.Token, providedToken);
        }

        /// <summary>
        /// Disposes and releases resources consumed by this instance.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // Dispose(true) already released everything, so finalisation is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes and releases resources consumed by this instance, if <paramref name="disposing"/> is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Cancel comes before Dispose so requests in flight see cancellation through their
                // linked tokens. It also leaves IsCancellationRequested true, which
                // CreateLinkedSourceForRequest relies on for calls made after disposal.
                iCancellationTokenSource.Cancel();
                iCancellationTokenSource.Dispose();
                // The client takes ownership of both rest services passed to the constructor and
                // disposes them with itself, so callers must not share them with another live
                // client.
                iRestApi.Dispose();
                iRestApiFavourites.Dispose();
            }
        }
    }

    /// <summary>
    /// An exception that occurs when a method is clled that requires the user to be authenticated.
    /// </summary>
    public class UnauthenticatedSessionException : Exception
    {
    }
}
