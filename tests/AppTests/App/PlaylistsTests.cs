/*
 * Makes a playlist from two browsed albums, edits it on its own screen, then checks that a second
 * app run on the same folder reads back the edited playlist before deleting it. The folder handed
 * to each AppRun is where the playlists persist between runs, so the test makes a unique one and
 * removes it whatever the outcome. AddTo drives the add-to screen, MyPlaylists opens the playlists
 * tile, and Title and Tracks turn metadata into plain titles for comparisons.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core;
using Kazoo.Core.Playlists;
using Xunit;

namespace AppTests.App
{
    public class PlaylistsTests
    {
        private static MyPlaylistsListViewModel MyPlaylists(AppRun aRun)
        {
            var main = aRun.Shown<KazooViewModel>();
            // The tile is waited for before it is chosen, since First would throw while tiles are
            // still arriving.
            aRun.Until(() => main.Tiles.Any(t => t.Tile.Type == ETileType.EMyPlaylists), "My Playlists tile");
            aRun.On(() => main.CommandSet.Execute(main.Tiles.First(t => t.Tile.Type == ETileType.EMyPlaylists)));
            return BrowseTests.Screen<MyPlaylistsListViewModel>(aRun);
        }

        private static string Title(AppRun aRun, IMediaMetadata aMetadata)
        {
            // Tracks carry an audio title and playlists a playlist title, so the audio tag is
            // tried first and the playlist tag is used when the audio title is absent.
            return aMetadata[aRun.Model.TagManager.Audio.Title]?.Value ?? aMetadata[aRun.Model.TagManager.Playlist.Title]?.Value;
        }

        private static string[] Tracks(AppRun aRun, EditPlaylistViewModel aPlaylist)
        {
            return aRun.On(() => aPlaylist.Snapshot.OfType<PlaylistDatumTrack>().Select(t => Title(aRun, t.MediaDatumItem.MediaDatum)).ToArray());
        }

        private static void AddTo(AppRun aRun, MediaEndpointViewModel<Kazoo.Core.Models.MediaEndpointTabbedNavigationParameters> aList, IMediaDatum aDatum, Action<AddToViewModel> aChoose)
        {
            // Add-to screens already shown are noted first, so the screen found afterwards is the
            // one this call opened.
            var before = aRun.Host.Presenter.Shown.OfType<AddToViewModel>().ToList();
            aRun.On(() => aList.CommandAddto.Execute(new List<IMediaDatum> { aDatum }));
            var addTo = BrowseTests.Screen<AddToViewModel>(aRun, v => !before.Contains(v));
            aRun.Until(() => addTo.Playlists != null, "playlists listed");
            aRun.On(() => aChoose(addTo));
            // The add-to screen leaving the presenter's shown list is taken as the sign that the
            // choice was carried out.
            aRun.Until(() => !aRun.Host.Presenter.Shown.Contains(addTo), "tracks added");
        }

        // A16: an album is saved as a new playlist and another added to it; My Playlists lists
        // it and opens it; a track is moved and one deleted, the playlist renamed; the next start
        // finds it so in its files; deleted, it is gone.
        [Fact]
        public void LocalPlaylistsAreMadeEditedKeptInFilesAndDeleted()
        {
            // A GUID in the name keeps test runs apart; the same folder is handed to both app
            // runs.
            var folder = Path.Combine(Path.GetTempPath(), "kazoo-a16-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                using (var run = new AppRun(folder))
                {
                    var albums = BrowseTests.Tab(run, BrowseTests.MyMusic(run), "Albums");
                    var items = BrowseTests.Items(run, albums, 4);
                    AddTo(run, albums, BrowseTests.Find(items, "Quiet Rooms"), a =>
                    {
                        a.Name = "Evening";
                        a.CommandSave.Execute(null);
                    });
                    // One playlist must exist before the second album is added, because that
                    // choice takes the only playlist listed with Single.
                    run.Until(() => run.Model.PlaylistManager.WatchablePlaylists.Value.Count() == 1, "playlist made");
                    AddTo(run, albums, BrowseTests.Find(items, "Four Winds"), a => a.CommandSet.Execute(a.Playlists.Single()));

                    var lists = MyPlaylists(run);
                    var evening = BrowseTests.Items(run, lists, 1).Single();
                    Assert.Equal("Evening", Title(run, evening));
                    run.On(() => lists.CommandSet.Execute(evening));
                    var playlist = BrowseTests.Screen<EditPlaylistViewModel>(run);
                    // Seven tracks are the two albums together.
                    run.Until(() => Tracks(run, playlist).Length == 7, "7 tracks");

                    // the first track after the second, the last deleted
                    run.On(() => playlist.CommandReorder.Execute(new ReorderMap(playlist.Snapshot.OfType<PlaylistDatumTrack>().Single(t => t.Track == 2), new List<uint> { 1 })));
                    run.Until(() => Tracks(run, playlist).First() == "Paper Boats", "moved");
                    run.On(() => playlist.CommandTrackDelete.Execute(new List<IPlaylistItem> { playlist.Snapshot.OfType<PlaylistDatumTrack>().Single(t => t.Track == 7) }));
                    // Deleting track 7, the last, leaves 6.
                    run.Until(() => Tracks(run, playlist).Length == 6, "deleted");
                    run.On(() => playlist.CommandPlaylistRename.Execute("Late"));
                    run.Until(() => Title(run, run.Model.PlaylistManager.WatchablePlaylists.Value.Single().MediaDatum) == "Late", "renamed");
                }

                // A new run on the same folder has to find the playlist in its files, with the
                // rename, move and delete already in place.
                using (var run = new AppRun(folder))
                {
                    BrowseTests.Screen<KazooViewModel>(run);
                    run.Mock(BrowseTests.kPlayerAndServer);
                    var lists = MyPlaylists(run);
                    var late = BrowseTests.Items(run, lists, 1).Single();
                    Assert.Equal("Late", Title(run, late));
                    run.On(() => lists.CommandSet.Execute(late));
                    var playlist = BrowseTests.Screen<EditPlaylistViewModel>(run);
                    run.Until(() => Tracks(run, playlist).Length == 6, "6 tracks");
                    // Paper Boats comes first because of the move made in the first run.
                    Assert.Equal(new[] { "Paper Boats", "Morning Glass", "Stairwell", "Harbour Song", "North", "East" }, Tracks(run, playlist));

                    run.On(() => playlist.CommandPlaylistDelete.Execute(null));
                    run.Until(() => lists.Snapshot != null && lists.Snapshot.Count == 0, "no playlists");
                    Assert.Empty(run.On(() => run.Model.PlaylistManager.WatchablePlaylists.Value));
                }
            }
            finally
            {
                // The recursive delete removes whatever the runs wrote, even when an assertion
                // failed.
                Directory.Delete(folder, true);
            }
        }
    }
}
