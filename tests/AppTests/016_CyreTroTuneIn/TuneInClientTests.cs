using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App.HttpClients;
using CyreTro.TuneIn;
using Internet;
using Xunit;

namespace AppTests.TuneIn
{
    public class TuneInClientTests : IDisposable
    {
        internal const string kUser = "radiofan";
        /// <summary>
        /// The password VerifyCredentials accepts in these tests.
        /// </summary>
        internal const string kPassword = "fm1049";
        private readonly InternetServer iServer = new InternetServer();

        public void Dispose()
        {
            iServer.Dispose();
        }

        internal static TuneInClient Client(InternetServer aServer, string aUsername = null, string aPassword = null)
        {
            var options = new TuneInSessionOptions(string.Empty);
            var api = new RestApi(options.BaseUri, new ohLog.Log(), "TuneIn", new HttpClientFactory(new InternetMessageHandlerFactory(aServer)).CreateClient());
            // Username and password may stay null; the presets test gives only a username.
            return new TuneInClient(new TuneInSession(api, options), options) { Username = aUsername, Password = aPassword };
        }

        private static string[] Read<T>(ISnapshot<T> aSnapshot, Func<T, string> aText)
        {
            // Blocks on Result until every chunk is read.
            return aSnapshot.ReadChunked(50, CancellationToken.None).Result.Select(aText).ToArray();
        }

        [Fact]
        public async Task BrowseFromTheRootIntoASection()
        {
            using (var client = Client(iServer))
            {
                var home = Read(await client.BrowseHome(CancellationToken.None), b => b.Text + " " + b.Link);
                Assert.Equal(new[]
                {
                    "Local Radio http://opml.radiotime.com/Browse.ashx?c=local", "Music http://opml.radiotime.com/Browse.ashx?c=music",
                    "Talk http://opml.radiotime.com/Browse.ashx?c=talk", "Trending on TuneIn http://opml.radiotime.com/Browse.ashx?c=popular"
                }, home);

                // The local section's body has one "Stations" entry with two children, which
                // BrowseWithKey lists next.
                Assert.Equal(new[] { "Stations 2" }, Read(await client.BrowseIntoBody("http://opml.radiotime.com/Browse.ashx?c=local", CancellationToken.None), b => b.Text + " " + b.Children.Count));
                Assert.Equal(new[] { "audio Harbour FM http://opml.radiotime.com/Tune.ashx?id=s1001", "audio Radio Northlight http://opml.radiotime.com/Tune.ashx?id=s1002" },
                    Read(await client.BrowseWithKey("http://opml.radiotime.com/Browse.ashx?c=local", "stations", CancellationToken.None), c => c.Type + " " + c.Text + " " + c.Link));
                // The fourth home entry is Trending; its link follows the last space, since the
                // text itself has spaces.
                Assert.Equal(new[] { "Blue Note Nights", "Harbour FM" }, Read(await client.BrowseIntoBody(home[3].Split(' ').Last(), CancellationToken.None), b => b.Text));
            }
        }

        [Fact]
        public async Task SearchFindsStationsAndShows()
        {
            using (var client = Client(iServer))
            {
                Assert.Equal(new[] { "s1003 Blue Note Nights" }, Read(await client.SearchStations("jazz", CancellationToken.None), b => b.Id + " " + b.Text));
                Assert.Equal(new[] { "Harbour Talk" }, Read(await client.SearchShows("talk", CancellationToken.None), b => b.Text));
                Assert.Equal(new[] { "Harbour FM" }, Read(await client.SearchByArtist("juno", CancellationToken.None), b => b.Text));
                Assert.Empty(Read(await client.SearchStations("nothing like this", CancellationToken.None), b => b.Text));
                // a search given up on ends cancelled
                var search = client.SearchShows("talk", new CancellationToken(true));
                Assert.Same(search, await Task.WhenAny(search, Task.Delay(5000)));
                Assert.True(search.IsCanceled);
            }
        }

        [Fact]
        public async Task PresetsAreListedAndMarked()
        {
            using (var client = Client(iServer, kUser))
            {
                var home = await client.BrowseHome(CancellationToken.None);
                // With a username, the home list gains an entry keyed "presets" whose link lists
                // the user's presets.
                var presets = home.ReadChunked(50, CancellationToken.None).Result.First(b => b.Key == "presets");

                Assert.Equal(new[] { "Radio Northlight True" }, Read(await client.BrowseIntoBody(presets.Link, CancellationToken.None), b => b.Text + " " + b.IsPreset));
                // A station in a normal section is marked IsPreset when it is also one of the
                // user's presets.
                Assert.Equal(new[] { "Harbour FM False", "Radio Northlight True" }, Read(await client.BrowseWithKey("http://opml.radiotime.com/Browse.ashx?c=local", "stations", CancellationToken.None), b => b.Text + " " + b.IsPreset));
            }
        }

        [Fact]
        public async Task PresetIsAddedAndRemovedWithThePassword()
        {
            using (var client = Client(iServer, kUser, kPassword))
            {
                Assert.True(await client.AddUserPreset("s1003", CancellationToken.None));
                Assert.True(await client.RemoveUserPreset("s1002", CancellationToken.None));

                // Adding s1003 and removing s1002 leaves Blue Note Nights as the only preset.
                Assert.Equal(new[] { "Blue Note Nights" }, Read(await client.BrowseIntoBody("http://opml.radiotime.com/Browse.ashx?c=presets", CancellationToken.None), b => b.Text));
                Assert.True(await client.AddFolder("Jazz", CancellationToken.None));
                // The new folder gets the next id after the existing Presets folder.
                Assert.Equal(new[] { "f1 Presets", "f2 Jazz" }, Read(await client.UserFolders(CancellationToken.None), f => f.Id + " " + f.Name));
            }
        }

        [Fact]
        public async Task WrongPasswordIsReported()
        {
            using (var client = Client(iServer, kUser, "wrong"))
            {
                // Changing presets with a wrong password returns false.
                Assert.False(await client.AddUserPreset("s1003", CancellationToken.None));
                Assert.False(await client.VerifyCredentials("wrong"));
                // VerifyCredentials checks the password it is given, not the client's: kPassword
                // passes though the client holds "wrong".
                Assert.True(await client.VerifyCredentials(kPassword));
            }
        }
    }
}
