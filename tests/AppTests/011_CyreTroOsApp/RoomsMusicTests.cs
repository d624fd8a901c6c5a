using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;
using Xunit;

namespace AppTests.Rooms
{
    /// <summary>
    /// Play queue, playing from a media server, radio, inputs, pins and browsing, over a stand-in
    /// player and a stand-in media server.
    /// </summary>
    public class RoomsMusicTests
    {
        /// <summary>
        /// Shared script: one player in a room named Kitchen and one media server, then a wait
        /// until both devices settle.
        /// </summary>
        private const string kPlayerAndServer = @"network add player kitchen Kitchen DS
network add server nas ""Stand-in NAS""
wait";

        private static Task<IMediaEndpointSession> Session(RoomsNetwork aNet, IProxyMediaEndpoint aEndpoint)
        {
            // The session arrives through a callback, so a completion source turns it into a task;
            // CreateSession itself runs on the watchable thread through Do.
            var tcs = new TaskCompletionSource<IMediaEndpointSession>();
            aNet.Do(() => aEndpoint.CreateSession("test", s => tcs.SetResult(s), new[] { "en" }));
            return tcs.Task;
        }

        private static async Task<List<IMediaDatum>> Query(RoomsNetwork aNet, IMediaEndpointSession aSession, Action<IMediaEndpointSession, Action> aQuery)
        {
            var done = new TaskCompletionSource<bool>();
            // The query runs on the watchable thread and signals through its completion callback;
            // the session's snapshot is read only after that, so it holds this query's results.
            aNet.Do(() => aQuery(aSession, () => done.SetResult(true)));
            await done.Task;
            return await aNet.ReadAll(aSession.Snapshot);
        }

        private static IProxyMediaEndpoint Endpoint(RoomsNetwork aNet)
        {
            // The server's endpoint appears some time after the script, so wait for at least one
            // before taking the first.
            aNet.Until(() => aNet.Media.MusicEndpoints.Values.Any());
            return aNet.Read(() => aNet.Media.MusicEndpoints.Values.First());
        }

        private static StandardRoomWatcherMusic Music(RoomsNetwork aNet)
        {
            var music = aNet.Read(() => new StandardRoomWatcherMusic(aNet.Room("Kitchen"), aNet.Log));
            // Callers use the playlist writer and snapshot only after Enabled has turned true.
            aNet.Until(() => music.Enabled.Value);
            return music;
        }

        private static async Task<string[]> Titles(RoomsNetwork aNet, IWatchableSnapshot<IMediaPreset> aSnapshot)
        {
            return (await aNet.ReadAll(aSnapshot)).Select(p => p[aNet.Tags.Audio.Title].Value).ToArray();
        }

        private static async Task<IEnumerable<IMediaDatum>> Album(RoomsNetwork aNet, IProxyMediaEndpoint aEndpoint, string aTitle)
        {
            var session = await Session(aNet, aEndpoint);
            // Single fails the test unless exactly one album matches the title.
            var album = (await Query(aNet, session, (s, c) => s.Match(aNet.Tags.Audio.Album, aTitle, c))).Single();
            // The collector is disposed once Collect has completed; the tracks it returned are
            // still used by the caller.
            using (var collector = new TrackCollector(aNet.Thread, new StandardTrackCollectorPolicy(aNet.Tags, 1000)))
            {
                return await collector.Collect(aEndpoint, album, CancellationToken.None, new[] { "en" });
            }
        }

        [Fact]
        public async Task PlayNowNextAndLaterFromAMediaServer()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run(kPlayerAndServer);
                var endpoint = Endpoint(net);
                var music = Music(net);

                await music.PlaylistWriter.Play(await Album(net, endpoint, "Low Tide"));
                // Waits for the first album's three tracks with the first one playing, so PlayNext
                // has a current track to insert after.
                net.Until(() => music.Snapshot.Value.Total == 3 && music.InfoCurrentIndex.Value == 0);
                await music.PlaylistWriter.PlayNext(await Album(net, endpoint, "Northern Quay"));
                await music.PlaylistWriter.PlayLater(await Album(net, endpoint, "Four Winds"));

                net.Until(() => music.Snapshot.Value.Total == 8);
                // Low Tide is Breakwater, Salt Air and Lantern Row. PlayNext puts Northern Quay's
                // two tracks after the playing index 0, and PlayLater appends Four Winds' three at
                // the end: 3 + 2 + 3 = 8.
                Assert.Equal(new[] { "Breakwater", "Gulls", "Fog Horn", "Salt Air", "Lantern Row", "North", "East", "South" }, await Titles(net, net.Read(() => music.Snapshot.Value)));
                // Playing through the writer has switched the room to its Playlist source.
                Assert.Equal("Playlist", net.Read(() => net.Room("Kitchen").Source.Value.Type));
                net.Do(music.Dispose);
            }
        }

        [Fact]
        public async Task ATrackIsDeletedAndAnotherMovedFirst()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run(@"network add player kitchen Kitchen DS
network kitchen playlist add http://127.0.0.1/a.flac A
network kitchen playlist add http://127.0.0.1/b.flac B
network kitchen playlist add http://127.0.0.1/c.flac C
wait");
                var music = Music(net);
                // The snapshot is taken before the edits and holds A, B, C; the writer identifies
                // tracks by these preset objects.
                var presets = await net.ReadAll(net.Read(() => music.Snapshot.Value));

                await music.PlaylistWriter.Delete(presets[1]);
                // Reorder with null as the target puts C ahead of everything; with B already
                // deleted the playlist becomes C, A.
                await music.PlaylistWriter.Reorder(null, presets[2]);

                net.Until(() => music.Snapshot.Value.Total == 2);
                Assert.Equal(new[] { "C", "A" }, await Titles(net, net.Read(() => music.Snapshot.Value)));
                net.Do(music.Dispose);
            }
        }

        [Fact]
        public async Task AFullPlaylistMakesRoomAndTheInsertGoesThrough()
        {
            using (var net = new RoomsNetwork())
            {
                // The player's playlist holds at most 3 tracks and is already full with A, B and
                // C.
                net.Run(kPlayerAndServer + @"
network kitchen playlist max 3
network kitchen playlist add http://127.0.0.1/a.flac A
network kitchen playlist add http://127.0.0.1/b.flac B
network kitchen playlist add http://127.0.0.1/c.flac C
wait");
                var endpoint = Endpoint(net);
                var music = Music(net);

                await music.PlaylistWriter.PlayLater((await Album(net, endpoint, "Northern Quay")).ToList());

                // To fit the album's two tracks, the first two, A and B, give way: 3 - 2 + 2 = 3
                // tracks, leaving C, Gulls, Fog Horn.
                Assert.Equal(new[] { "C", "Gulls", "Fog Horn" }, await Titles(net, net.Read(() => music.Snapshot.Value)));
                net.Do(music.Dispose);
            }
        }

        [Fact]
        public async Task ARadioPresetPlays()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run(@"network add player kitchen Kitchen DS
network kitchen preset 0 http://127.0.0.1/one ""Radio One""
network kitchen preset 2 http://127.0.0.1/two ""Radio Two""
wait");
                var kitchen = net.Room("Kitchen");
                var radio = net.Read(() => new StandardRoomWatcherRadio(kitchen, net.Log, null));
                // The presets sit in slots 0 and 2, and the snapshot lists only the two filled
                // slots.
                net.Until(() => radio.Enabled.Value && radio.Snapshot.Value.Total == 2);
                var presets = await net.ReadAll(net.Read(() => radio.Snapshot.Value));
                // Index keeps the slot number, not the position in the list.
                Assert.Equal(new uint[] { 0, 2 }, presets.Select(p => p.Index));

                // presets[1] is slot 2, Radio Two.
                await presets[1].Play();

                var info = net.Read(() => kitchen.CreateInfoController());
                // Radio Two's title on the info controller, together with the room's Radio source,
                // shows that the preset really played.
                net.Until(() => info.Metadata.Value.Metadata[net.Tags.Audio.Title]?.Value == "Radio Two" && kitchen.Source.Value.Type == "Radio");
                Assert.True((await net.ReadAll(net.Read(() => radio.Snapshot.Value)))[1].Playing);
                Assert.Equal("TuneIn", net.Read(() => radio.ProviderName.Value));
                net.Do(info.Dispose);
                net.Do(radio.Dispose);
            }
        }

        [Fact]
        public async Task AnInputIsListedAndSelected()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run(@"network add player kitchen Kitchen DS
network kitchen sources Playlist:Playlist Radio:Radio Phono:Analog Optical:Digital:hidden
wait");
                var kitchen = net.Room("Kitchen");
                // The script declared Playlist, Radio, Phono as analog and Optical as digital and
                // hidden.
                var inputs = net.Read(() => new StandardRoomWatcherExternalWithDiscNetAuxAndUpnpAv(kitchen, net.Log));
                net.Until(() => inputs.Enabled.Value);
                // Unconfigured lists Phono and Optical but neither the Playlist nor the Radio
                // source.
                Assert.Equal(new[] { "Phono", "Optical" }, net.Read(() => inputs.Unconfigured.Value.Select(s => s.Name).ToArray()));
                // Only Phono is configured; Optical, marked hidden in the script, is not.
                var phono = net.Read(() => inputs.Configured.Value.Single());

                // Selection goes through the input's group by its source index; the room's source
                // name then changes to Phono.
                await phono.Group.SetSourceIndex(phono.Index);

                net.Until(() => kitchen.Source.Value.Name == "Phono");
                net.Do(inputs.Dispose);
            }
        }

        [Fact]
        public async Task APinIsSetInvokedSwappedAndDeleted()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run("network add player kitchen Kitchen DS\nnetwork kitchen preset 0 http://127.0.0.1/one One\nwait");
                var kitchen = net.Room("Kitchen");
                var pins = net.Read(() => new StandardRoomWatcherPins(kitchen, net.Log));
                net.Until(() => pins.Enabled.Value && pins.Active.Value);
                Assert.Equal(6u, pins.DeviceMaxCount);

                // Sets pin slot 1 to a radio source; the sparse snapshot lists only filled slots,
                // so it then holds this one pin.
                await pins.Set(1, "source", "radio", "source://radio?id=1&version=1", "My Radio", string.Empty, false, string.Empty);
                net.Until(() => pins.DevicePinCountSparse.Value == 1);
                var pin = (await net.ReadAll(net.Read(() => pins.SnapshotSparse.Value))).Single();
                Assert.Equal(1u, pin.Index);
                Assert.Equal("My Radio", pin[net.Tags.Pins.Title].Value);

                await pin.Play();
                net.Until(() => kitchen.Source.Value.Type == "Radio");

                // The pin's identifier is a number; Swap and Delete take this id rather than the
                // slot index.
                var id = uint.Parse(pin.CreateIdentifier().Id);
                // An id that does not match the pin in slot 1 is refused with
                // InvalidOperationException.
                await Assert.ThrowsAsync<InvalidOperationException>(() => pins.Swap(1, id + 1, 3, 0));
                // Slot 3 holds no pin, and 0 is passed for it; after the swap the one pin sits in
                // slot 3.
                await pins.Swap(1, id, 3, 0);
                net.Until(() => pins.SnapshotSparse.Value.Total == 1);
                Assert.Equal(3u, (await net.ReadAll(net.Read(() => pins.SnapshotSparse.Value))).Single().Index);

                await pins.Delete(id);
                net.Until(() => pins.DevicePinCountSparse.Value == 0);
                net.Do(pins.Dispose);
            }
        }

        [Fact]
        public async Task AMediaServerIsBrowsedToAnAlbumsTracksAndSearched()
        {
            using (var net = new RoomsNetwork())
            {
                net.Run(kPlayerAndServer);
                var endpoint = Endpoint(net);
                // Making the server local makes it the MusicEndpoint the app watches, whose
                // Enabled the next line checks.
                net.Do(() => net.Media.SetLocal(endpoint.Id));
                Assert.True(net.Read(() => net.Media.MusicEndpoint.Value.Enabled));
                var session = await Session(net, endpoint);
                var tags = net.Tags;

                // Each Query awaits its callback and reads the snapshot before the next query
                // replaces it on the same session.
                var artists = await Query(net, session, (s, c) => s.List(tags.Audio.Artist, c));
                // Browsing the artist gives that artist's albums; the next Browse uses Single, so
                // there must be exactly one.
                var albums = await Query(net, session, (s, c) => s.Browse(artists.Single(a => a[tags.Audio.Artist].Value == "Mira Okafor"), c));
                var tracks = await Query(net, session, (s, c) => s.Browse(albums.Single(), c));
                var found = await Query(net, session, (s, c) => s.Search("harbour song", c));
                var composers = await Query(net, session, (s, c) => s.List(tags.Audio.Composer, c));

                // The server lists three artists and four composers; the album has four tracks,
                // and the search matches exactly one.
                Assert.Equal(3, artists.Count);
                Assert.Equal(new[] { "Morning Glass", "Paper Boats", "Stairwell", "Harbour Song" }, tracks.Select(t => t[tags.Audio.Title].Value));
                Assert.Equal("Harbour Song", found.Single()[tags.Audio.Title].Value);
                Assert.Equal(4, composers.Count);

                // Removing the server disables the watched endpoint; the session is still disposed
                // afterwards on the watchable thread.
                net.Run("network remove nas\nwait");
                Assert.False(net.Read(() => net.Media.MusicEndpoint.Value.Enabled));
                net.Do(session.Dispose);
            }
        }
    }
}
