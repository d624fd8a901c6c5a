/*
 * Tests PlaylistManager, which keeps playlists as files under a temporary root and serves them
 * through its media endpoint. Manager commands report through success and error callbacks, and
 * Wait turns each one into a blocking result. Open and Query create endpoint sessions, run Browse
 * or List, and read the whole snapshot when the query reports, so a session left open shows later
 * edits. The first test edits a playlist, lists and browses it, then builds a second manager over
 * the same files to check what was stored. The second test checks the errors for a playlist that
 * has been deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;
using CyreTro.Xen;
using telreRen;
using Xunit;

namespace AppTests.telreRen
{
    public class PlaylistManagerTests : IDisposable
    {
        /// <summary>
        /// Errors raised on this thread are dropped.
        /// </summary>
        private readonly WatchableThread iThread = new WatchableThread(e => { });
        private readonly ITagManager iTags = new TagManager();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own playlist root.
        /// </summary>
        private readonly string iRoot = Path.Combine(Path.GetTempPath(), "h6-playlists-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            iThread.Dispose();
        }

        // As the app builds it: no folder watcher.
        private PlaylistManager NewManager()
        {
            // Playlists are stored under Data/vendor.example.kazoo/Playlists below the temporary
            // root.
            return new PlaylistManager(iThread, iTags, null, new FileSystem(iRoot), Path.Combine("Data", "vendor.example.kazoo", "Playlists"), new ohLog.Log());
        }

        /// <summary>
        /// Builds a track whose id and URI are derived from its title; Titles later reads that
        /// title back.
        /// </summary>
        private IMediaDatum Song(string aTitle)
        {
            var datum = new MediaDatum("server://tracks/" + aTitle);
            datum.Add(iTags.Audio.Title, aTitle);
            datum.Add(iTags.Audio.Uri, "http://127.0.0.1/" + aTitle + ".flac");
            return datum;
        }

        /// <summary>
        /// Completes a TaskCompletionSource from whichever callback fires first; TrySet ignores any
        /// later call. Result rethrows a failure wrapped in an AggregateException, which the error
        /// test unwraps. A command that never calls back fails the five-second assertion.
        /// </summary>
        private static T Wait<T>(Action<Action<T>, Action<Exception>> aCommand)
        {
            var done = new TaskCompletionSource<T>();
            aCommand(r => done.TrySetResult(r), e => done.TrySetException(e));
            Assert.True(done.Task.Wait(5000));
            return done.Task.Result;
        }

        private IPlaylist Retitle(IPlaylist aPlaylist, string aTitle)
        {
            // Copies the datum with the same id and types and adds the new playlist title. The
            // result is wrapped in a copy of the playlist so that UpdatePlaylist receives it.
            var datum = new MediaDatum(aPlaylist.MediaDatum, aPlaylist.MediaDatum.Id, aPlaylist.MediaDatum.Type.ToArray());
            datum.Add(iTags.Playlist.Title, aTitle);
            return new Playlist(aPlaylist) { MediaDatum = datum };
        }

        private string[] Titles(IEnumerable<IMediaDatum> aDatums)
        {
            // Prefers the playlist title and falls back to the track title, so it reads both list
            // and browse results.
            return aDatums.Select(d => (d[iTags.Playlist.Title] ?? d[iTags.Audio.Title]).Value).ToArray();
        }

        // Opens a session, runs the query and hands each snapshot it delivers, read in full, to aSnapshot.
        private IMediaEndpointSession Open(IProxyMediaEndpoint aEndpoint, Action<IMediaEndpointSession, Action> aQuery, Action<List<IMediaDatum>> aSnapshot)
        {
            var opened = new TaskCompletionSource<IMediaEndpointSession>();
            aEndpoint.CreateSession("test", session =>
            {
                aQuery(session, () => session.Snapshot.Read(0, session.Snapshot.Total, f => aSnapshot(f.Data.ToList())));
                opened.SetResult(session);
            }, new string[0]);
            // The session is returned once the endpoint has handed it over and the query has been
            // started on it.
            Assert.True(opened.Task.Wait(5000));
            return opened.Task.Result;
        }

        /// <summary>
        /// Only the first snapshot counts; TrySetResult ignores later ones. The session is then
        /// disposed on iThread.
        /// </summary>
        private List<IMediaDatum> Query(IProxyMediaEndpoint aEndpoint, Action<IMediaEndpointSession, Action> aQuery)
        {
            var read = new TaskCompletionSource<List<IMediaDatum>>();
            var session = Open(aEndpoint, aQuery, d => read.TrySetResult(d));
            Assert.True(read.Task.Wait(5000));
            iThread.Execute(session.Dispose);
            return read.Task.Result;
        }

        [Fact]
        public void PlaylistsAreMadeEditedListedAndKeptInFiles()
        {
            var manager = NewManager();
            var road = Wait<IPlaylist>((c, e) => manager.CreatePlaylist(new[] { Song("a"), Song("b") }, "Road", c, e));
            var views = new List<List<IMediaDatum>>();
            // Every snapshot of the open browse is kept. Reads and writes of views are locked
            // because the snapshot callback and the test may run on different threads.
            var browse = Open(manager.MediaEndpoint, (s, c) => s.Browse(road.MediaDatum, c), d => { lock (views) views.Add(d); });

            // Tracks go from a,b to a,b,c.
            road = Wait<IPlaylist>((c, e) => manager.AppendTracks(road, new[] { Song("c") }, c, e));
            // Moving the last track with a null target gives c,a,b, as the later assertions bear
            // out.
            road = Wait<IPlaylist>((c, e) => manager.MoveTracks(road, new[] { road.Tracks.Last() }, null, c, e));
            // Deleting the second track, a, leaves c,b.
            road = Wait<IPlaylist>((c, e) => manager.DeleteTracks(road, new[] { road.Tracks.ElementAt(1) }, c, e));
            road = Wait<IPlaylist>((c, e) => manager.UpdatePlaylist(Retitle(road, "Trip"), c, e));
            var later = Wait<IPlaylist>((c, e) => manager.CreatePlaylist(new[] { Song("d") }, "Later", c, e));

            // Two tracks remain after the append, move and delete.
            Assert.Equal("2", road.MediaDatum[iTags.Audio.Tracks].Value);
            var listed = Query(manager.MediaEndpoint, (s, c) => s.List(iTags.Playlist.Playlist, c));
            Assert.Equal(new[] { "Later", "Trip" }, Titles(listed));
            Assert.Equal(new[] { "c", "b" }, Titles(Query(manager.MediaEndpoint, (s, c) => s.Browse(listed[1], c))));
            // The open view, first "a", "b", followed the changes of its playlist.
            Assert.True(SpinWait.SpinUntil(() => { lock (views) return Titles(views.Last()).SequenceEqual(new[] { "c", "b" }); }, 5000));
            iThread.Execute(browse.Dispose);

            // DeletePlaylist's success callback takes no value, so it is adapted to c(true).
            Wait<bool>((c, e) => manager.DeletePlaylist(later, () => c(true), e));

            // A new manager over the same root reads only the stored files, and only the renamed
            // playlist is left there.
            var second = NewManager();
            Assert.Equal(new[] { road.Id }, second.WatchablePlaylists.Value.Select(p => p.Id));
            var kept = second.GetPlaylist(listed[1]);
            Assert.Equal("Trip", kept.MediaDatum[iTags.Playlist.Title].Value);
            // Tracks are ordered by Position because the stored order is checked, not the
            // enumeration order.
            Assert.Equal(new[] { "c", "b" }, kept.Tracks.OrderBy(t => t.Position).Select(t => t.MediaDatum[iTags.Audio.Title].Value));
            manager.Dispose();
            second.Dispose();
        }

        [Fact]
        public void CommandOnAMissingPlaylistReportsAnError()
        {
            var manager = NewManager();
            var gone = Wait<IPlaylist>((c, e) => manager.CreatePlaylist(new[] { Song("a") }, "Gone", c, e));
            Wait<bool>((c, e) => manager.DeletePlaylist(gone, () => c(true), e));

            // Appending to a deleted playlist reports ItemNotFoundException through the error
            // callback, and it surfaces as the inner exception.
            var append = Assert.Throws<AggregateException>(() => Wait<IPlaylist>((c, e) => manager.AppendTracks(gone, new[] { Song("b") }, c, e)));
            Assert.IsType<ItemNotFoundException<IPlaylist>>(append.InnerException);
            // Deleting the same playlist a second time fails the same way.
            var delete = Assert.Throws<AggregateException>(() => Wait<bool>((c, e) => manager.DeletePlaylist(gone, () => c(true), e)));
            Assert.IsType<ItemNotFoundException<IPlaylist>>(delete.InnerException);
            Assert.Empty(manager.WatchablePlaylists.Value);
            manager.Dispose();
        }
    }
}
