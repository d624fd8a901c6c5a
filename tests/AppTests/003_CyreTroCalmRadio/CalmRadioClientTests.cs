/*
 * Runs CalmRadioClient against two RestApi objects whose base URLs come from iServer, one for the
 * API host and one for its player path. The test and the client share iCredentials, so LogIn,
 * which asks get_token for a token itself and writes it there, is what makes the favourite calls
 * succeed. Snapshots are read whole in chunks of 100 and mapped to titles.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.CalmRadio;
using CyreTro.MediaEndpoint.Support;
using Internet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AppTests.CalmRadio
{
    public class CalmRadioClientTests : IDisposable
    {
        private readonly InternetServer iServer = new InternetServer();
        /// <summary>
        /// Handed to iClient and filled in by LogIn.
        /// </summary>
        private readonly CalmRadioCredentials iCredentials = new CalmRadioCredentials();
        private readonly CalmRadioClient iClient;

        public CalmRadioClientTests()
        {
            iClient = new CalmRadioClient(iCredentials, Api(iServer.Url("api.calmradio.com")), Api(iServer.Url("calmradio.com") + "player/"), "https://arts.calmradio.com");
        }

        public void Dispose()
        {
            iClient.Dispose();
            iServer.Dispose();
        }

        private static RestApi Api(string aBaseUrl)
        {
            return new RestApi(aBaseUrl, new ohLog.Log(), "CalmRadio", new HttpClient());
        }

        private static string[] Titles<T>(ISnapshot<T> aSnapshot, Func<T, string> aTitle)
        {
            // Blocks on the read's Result, fetching up to 100 items a chunk.
            return aSnapshot.ReadChunked(100, CancellationToken.None).Result.Select(aTitle).ToArray();
        }

        // The log-in the service's authenticator makes: the user id and the token it hands out.
        private async Task LogIn(string aUser, string aPassword)
        {
            using (var api = Api(iServer.Url("api.calmradio.com")))
            {
                var reply = await api.Execute<JObject>(RestRequest.Get().WithUrl("get_token").AddQueryString("user", aUser).AddQueryString("pass", aPassword), CancellationToken.None);
                iCredentials.UserId = aUser;
                iCredentials.SessionId = (string)reply.Data["token"];
                // UserId and SessionId are set before the flag that marks the session
                // authenticated.
                iCredentials.IsAuthenticated = true;
            }
        }

        [Fact]
        public async Task CategoriesAreListedByName()
        {
            var categories = await iClient.GetCategories(CancellationToken.None);

            Assert.Equal(new[] { "Ambient", "Baroque", "Nature", "Piano" }, Titles(categories, c => c.Name));
        }

        [Fact]
        public async Task ChannelsOfACategoryAreListedByTitle()
        {
            var channels = await iClient.GetChannels("11", CancellationToken.None);
            var none = await iClient.GetChannels("99", CancellationToken.None);

            Assert.Equal(new[] { "Bach", "Handel", "Vivaldi" }, Titles(channels, c => c.Title));
            // An unknown category id yields an empty snapshot rather than an error.
            Assert.Equal(0u, none.Total);
        }

        [Fact]
        public async Task FavouritesAreAddedAndRemovedAfterLogIn()
        {
            // Before LogIn the credentials are not authenticated, and favourites throw.
            await Assert.ThrowsAsync<UnauthenticatedSessionException>(() => iClient.GetFavourites(CancellationToken.None));
            await LogIn("calmlistener", "serenity");

            Assert.True(await iClient.AddUserFavouriteChannel("2101", CancellationToken.None));
            Assert.Equal(new[] { "Bach", "Rainforest" }, Titles(await iClient.GetFavouriteChannels(CancellationToken.None), c => c.Title));

            // The favourites begin as 1102, Bach; adding 2101 gives Bach and Rainforest, and
            // deleting 1102 leaves only 2101.
            Assert.True(await iClient.DeleteUserFavouriteChannel("1102", CancellationToken.None));
            Assert.Equal(new[] { "2101" }, await iClient.GetFavourites(CancellationToken.None));
        }
    }
}
