/*
 * Drives the app's now-playing, transport, volume and play-queue view models against a scripted
 * mock network. Actions are issued through the run's On, and expected states are given to Until
 * with a label for each. Start gives every test a run whose current room is Kitchen, with three
 * queued tracks of which two share an album. The Title and Rows helpers turn metadata and queue
 * items into strings, so expectations compare plain titles. Each test disposes its run through
 * using.
 */
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;
using Kazoo.Core;
using Kazoo.Core.Playlists;
using MvvmCross.Core.ViewModels;
using Xunit;

namespace AppTests.App
{
    /// <summary>
    /// Now playing, transport, volume and the play queue of the current room, through the footer,
    /// full-screen and queue screens.
    /// </summary>
    public class PlaybackTests
    {
        /// <summary>
        /// Song One and Song Two share Album X, so the queue groups them under an album header,
        /// while Song Three is alone in Album Y and lists as a single; the last number on each
        /// track line is the duration the footer reports, 200 for Song One.
        /// </summary>
        private const string kKitchen = "network add player kitchen Kitchen \"Kitchen DS\"\n"
            + "network kitchen playlist add http://127.0.0.1/1.flac \"Song One\" Artist \"Album X\" 200\n"
            + "network kitchen playlist add http://127.0.0.1/2.flac \"Song Two\" Artist \"Album X\" 180\n"
            + "network kitchen playlist add http://127.0.0.1/3.flac \"Song Three\" Other \"Album Y\" 150\n"
            + "wait";

        // The view layer loads the footers (and the main screen the rest) through the app's navigation.
        private static T Show<T>(AppRun aRun) where T : class, IMvxViewModel
        {
            aRun.On(() => aRun.Model.NavigationController.ShowViewModel<T>());
            return aRun.Shown<T>();
        }

        /// <summary>
        /// The rooms tests share this and pass their own script. Any failure before the caption
        /// reads Kitchen disposes the run and rethrows; on success the caller owns the run and must
        /// dispose it.
        /// </summary>
        internal static AppRun Start(string aScript = kKitchen)
        {
            var run = new AppRun();
            try
            {
                var main = run.Shown<KazooViewModel>();
                run.Mock(aScript);
                // Kitchen is the only player in the default script, so it is the room expected to
                // become current, and the caption carries no listener count.
                run.Until(() => main.RoomNameAndListenerCount == "Kitchen", "Kitchen current");
                return run;
            }
            catch
            {
                run.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Every step is null-conditional, so the result is null while the footer has no metadata
        /// yet, and Until conditions that use it stay false instead of throwing.
        /// </summary>
        private static string Title(IInfoMetadata aMetadata)
        {
            return aMetadata?.Metadata?[new TagManager().Audio.Title]?.Value;
        }

        // A5: what the room plays shows in the footer: track, artwork, time, the next track and the
        // stream's details; the footer opens the full screen, and the queue its track's information.
        [Fact]
        public void NowPlayingShowsTheTrackItsTimeTheNextTrackAndDetails()
        {
            using (var run = Start())
            {
                var footer = Show<NowPlayingFooterViewModel>(run);
                var transport = Show<TransportControlsFooterViewModel>(run);
                run.Until(() => transport.ShowPlay && transport.HasSourceControl, "play offered");
                run.On(() => transport.CommandPlayback.Execute(null));

                // 200 is Song One's duration from the script, so matching both title and duration
                // shows the footer took the playing track's metadata.
                run.Until(() => Title(footer.Metadata) == "Song One" && footer.Duration == 200, "Song One playing");
                run.Until(() => footer.HasMetadataNext && Title(footer.MetadataNext) == "Song Two", "Song Two next");

                // A second script moves the position to 42 seconds, reports the stream's codec and
                // replaces the track's metadata with one titled Live that has artwork.
                run.Mock("network kitchen seconds 42\nnetwork kitchen details FLAC 44100 16 1411 true\n"
                    + "network kitchen track Live Band Concert http://127.0.0.1/art.jpg\nwait");
                run.Until(() => footer.Seconds == 42 && footer.Details?.CodecName == "FLAC" && Title(footer.Metadata) == "Live", "time, details and track");
                var artwork = run.On(() => footer.Metadata.Metadata[new TagManager().Audio.Artwork].Value);
                Assert.Equal("http://127.0.0.1/art.jpg", artwork);

                run.On(() => footer.CommandSet.Execute(null));
                var fullscreen = run.Shown<NowPlayingFullscreenViewModel>();
                run.Until(() => Title(fullscreen.Metadata) == "Live" && fullscreen.Seconds == 42, "full screen shows the track");

                var queue = Show<PlaylistViewModel>(run);
                run.Until(() => !queue.IsEmpty && queue.Snapshot.Count > 0, "queue listed");
                // Track numbers start at 1, so Track 1 is Song One, the first queued track, even
                // though the playing track's metadata was replaced by Live.
                var first = run.On(() => queue.Snapshot.OfType<PlaylistMediaPresetItem>().First(i => i.Track == 1));
                run.On(() => queue.CommandTrackInformation.Execute(first));
                var information = run.Shown<TrackInformationViewModel>();
                // The information screen is expected to show the queued title, not the replaced
                // one, so it reads the queue item's own metadata.
                run.Until(() => information.TrackDetails != null && information.TrackDetails.Any(d => d.Value == "Song One"), "track information");
            }
        }

        // A6: the transport controls play, pause, skip forward and back and stop (while it
        // buffers); now playing skips, seeks and sets shuffle and repeat.
        [Fact]
        public void TheTransportControlsPlayPauseSkipSeekStopShuffleAndRepeat()
        {
            using (var run = Start())
            {
                var playing = Show<NowPlayingFooterViewModel>(run);
                var transport = Show<TransportControlsFooterViewModel>(run);
                run.Until(() => transport.ShowPlay && transport.HasSourceControl, "play offered");

                // CommandPlayback is one command whose effect follows the state: from stopped it
                // plays, while playing it pauses, while paused it plays again, and while buffering
                // it stops.
                run.On(() => transport.CommandPlayback.Execute(null));
                run.Until(() => transport.ShowPause && Title(playing.Metadata) == "Song One", "Song One playing");
                run.On(() => transport.CommandPlayback.Execute(null));
                run.Until(() => transport.TransportState == "Paused" && transport.ShowPlay, "paused");
                run.On(() => transport.CommandPlayback.Execute(null));
                // With three tracks queued and Song One playing, there is a next track, so CanNext
                // must be true before skipping.
                run.Until(() => transport.TransportState == "Playing" && transport.CanNext, "playing again");

                run.On(() => transport.CommandNext.Execute(null));
                run.Until(() => Title(playing.Metadata) == "Song Two" && transport.CanPrev, "Song Two");
                run.On(() => transport.CommandPrevious.Execute(null));
                run.Until(() => Title(playing.Metadata) == "Song One", "back to Song One");
                // The now-playing footer has its own next command, which is expected to move from
                // Song One to Song Two just as the transport's did.
                run.On(() => playing.CommandNext.Execute(null));
                run.Until(() => Title(playing.Metadata) == "Song Two" && playing.CanSeek, "Song Two again");

                // 90 is passed as a uint and lies within Song Two's 180 seconds, so the position
                // is expected to read exactly 90.
                run.On(() => playing.CommandSeekSeconds.Execute(90u));
                run.On(() => playing.CommandSetShuffle.Execute(true));
                run.On(() => playing.CommandSetRepeat.Execute(true));
                run.Until(() => playing.Seconds == 90 && playing.Shuffle && playing.Repeat, "seeked, shuffle and repeat on");

                // Stop is offered only while the script holds the room in buffering; the same
                // playback command then stops instead of pausing.
                run.Mock("network kitchen transport Buffering\nwait");
                run.Until(() => transport.ShowStop, "stop offered while buffering");
                run.On(() => transport.CommandPlayback.Execute(null));
                run.Until(() => transport.TransportState == "Stopped" && transport.ShowPlay, "stopped");
            }
        }

        // A7: the footer's volume opens the volume screen, which turns the room up and down to its
        // limit and mutes it; grouped, it lists the group, the room and the listener, and each
        // room's volume is set on its own.
        [Fact]
        public void TheVolumeScreenTurnsUpDownToTheLimitMutesAndSetsEachRoomOfAGroup()
        {
            // Both rooms start ungrouped at volume 30, and only Kitchen gets a limit, 32, two
            // steps above its starting volume.
            using (var run = Start("network add player kitchen Kitchen \"Kitchen DS\"\nnetwork add player lounge Lounge \"Lounge DS\"\nnetwork kitchen limit 32\nwait"))
            {
                var footer = Show<VolumeControlFooterViewModel>(run);
                run.Until(() => footer.HasVolume && footer.Volume == 30 && footer.VolumeState == EVolumeState.EVS_Available, "volume 30");
                run.On(() => footer.CommandOpen.Execute(null));
                var volume = run.Shown<VolumeViewModel>();
                // Not multiroom yet, because Lounge has not joined Kitchen.
                run.Until(() => volume.HasVolume && volume.VolumeLimit == 32 && !volume.IsMultiroom, "volume screen for Kitchen");

                run.On(() => volume.CommandIncrement.Execute(null));
                run.Until(() => volume.Volume == 31 && footer.Volume == 31, "up");
                run.On(() => volume.CommandDecrement.Execute(null));
                run.Until(() => volume.Volume == 30, "down");
                // Three steps from 30 would reach 33, but the limit is 32, so the third step is
                // held at the limit.
                for (var i = 0; i < 3; i++)
                {
                    run.On(() => volume.CommandIncrement.Execute(null));
                }
                run.Until(() => volume.Volume == 32, "up to the limit");
                // Muting is expected to leave the volume at 32 rather than zero it.
                run.On(() => volume.CommandMute.Execute(true));
                run.Until(() => volume.Mute && footer.VolumeState == EVolumeState.EVS_Mute, "muted");
                Assert.Equal(32u, run.On(() => volume.Volume));

                // Once Lounge listens to Kitchen, the screen lists three rows: the group's master
                // row plus one row per room.
                run.Mock("network lounge listen kitchen\nwait");
                run.Until(() => volume.IsMultiroom && volume.RoomVolumeItems.Count == 3, "group, Kitchen and Lounge");
                var lounge = run.On(() => volume.RoomVolumeItems.Single(r => r.RoomVolumeName.Name == "Lounge"));
                run.Until(() => lounge.HasVolume && lounge.Volume == 30, "Lounge at 30");
                run.On(() => lounge.CommandIncrement.Execute(null));
                run.Until(() => lounge.Volume == 31, "Lounge up");
                // Selecting Lounge points the screen's own volume, decrement and mute at Lounge,
                // so Lounge's 31 shows as the screen's volume.
                run.On(() => volume.CommandSelect.Execute(lounge));
                run.Until(() => volume.RoomVolumeName.Name == "Lounge" && lounge.IsSelected && volume.Volume == 31, "Lounge chosen");
                // Decrement now acts on Lounge, taking it from 31 back to 30.
                run.On(() => volume.CommandDecrement.Execute(null));
                run.On(() => lounge.CommandMute.Execute(true));
                run.Until(() => lounge.Volume == 30 && lounge.Mute && volume.Mute, "Lounge down and muted");
                // Filtering on IsMaster keeps the group's master row from being taken for
                // Kitchen's own; Kitchen still reads 32, which shows that Lounge's changes stayed
                // on Lounge.
                var kitchen = run.On(() => volume.RoomVolumeItems.Single(r => r.RoomVolumeName.Name == "Kitchen" && !r.RoomVolumeName.IsMaster));
                Assert.Equal(32u, run.On(() => kitchen.Volume));
            }
        }

        // The queue's rows as the list shows them: album headers, their tracks and single tracks.
        private static string[] Rows(PlaylistViewModel aQueue)
        {
            // Each item becomes a kind prefix plus a text: the album header's GroupHeader, or the
            // title of any other item, which must be a PlaylistMediaPresetItem for the cast to
            // hold. The album test comes first because album items are also media items, as the
            // filter in Row shows.
            return aQueue.Snapshot.Select(i => (i is PlaylistPresetAlbum ? "album " : i is PlaylistPresetSingleTrack ? "single " : "track ")
                + (i is PlaylistPresetAlbum a ? a.GroupHeader : Title(((PlaylistMediaPresetItem)i).Metadata))).ToArray();
        }

        /// <summary>
        /// Unlike the other overload, the metadata itself is not null-checked; only a missing title
        /// yields null.
        /// </summary>
        private static string Title(IMediaMetadata aMetadata)
        {
            return aMetadata[new TagManager().Audio.Title]?.Value;
        }

        private static PlaylistMediaPresetItem Row(PlaylistViewModel aQueue, string aTitle)
        {
            // Album rows are skipped because they are also media items. First throws if no track
            // has the title, so callers must name only titles known to be queued.
            return aQueue.Snapshot.OfType<PlaylistMediaPresetItem>().First(i => !(i is PlaylistPresetAlbum) && Title(i.Metadata) == aTitle);
        }

        // A8: the play queue lists the room's tracks by album; a track plays from the list; tracks
        // are moved and deleted, the queue is saved as a playlist, and emptied.
        [Fact]
        public void ThePlayQueueListsByAlbumPlaysReordersDeletesSavesAndEmpties()
        {
            using (var run = Start())
            {
                var main = run.Shown<KazooViewModel>();
                run.On(() => main.CommandPlaylist.Execute(null));
                var queue = run.Shown<PlaylistViewModel>();
                // Song One and Song Two share Album X and sit under its header; Song Three, alone
                // in its album, shows as a single.
                var rows = new[] { "album Album X", "track Song One", "track Song Two", "single Song Three" };
                run.Until(() => Rows(queue).SequenceEqual(rows), "queue by album");
                // There is one header per group, and the single's group has none, hence the null.
                Assert.Equal(new[] { "Album X", null }, run.On(() => queue.GroupHeaders));

                run.On(() => queue.CommandSet.Execute(Row(queue, "Song Two")));
                // The index counts the album header: the header is 0, Song One is 1 and Song Two
                // is 2.
                run.Until(() => queue.SelectedIndex == 2, "Song Two playing");

                // The map moves Song Three, identified by its track number, in front of the album
                // item, so the single comes first and the album follows whole.
                run.On(() => queue.CommandReorder.Execute(new ReorderMap(queue.Snapshot.OfType<PlaylistPresetAlbum>().Single(), new List<uint> { Row(queue, "Song Three").Track })));
                // Waiting for IsBusy to clear lets the delete start from the finished order.
                run.Until(() => Rows(queue).SequenceEqual(new[] { "single Song Three", "album Album X", "track Song One", "track Song Two" }) && !queue.IsBusy, "Song Three moved first");

                run.On(() => queue.CommandDelete.Execute(new List<IPlaylistItem> { Row(queue, "Song One") }));
                // With Song One gone, Album X holds one track, so Song Two is listed as a single
                // instead of under a header.
                run.Until(() => Rows(queue).SequenceEqual(new[] { "single Song Three", "single Song Two" }) && !queue.IsBusy, "Song One deleted");

                run.On(() => queue.CommandToggleSaveDialog.Execute(null));
                run.On(() => queue.PlaylistName = "Evening");
                Assert.True(run.On(() => queue.CanSave));
                run.On(() => queue.CommandSave.Execute(null));
                // The saved playlist is found in the playlist manager by its title, holding the
                // two tracks left in the queue.
                run.Until(() => run.Model.PlaylistManager.WatchablePlaylists.Value.Any(p => p.MediaDatum[new TagManager().Playlist.Title]?.Value == "Evening" && p.Tracks.Count() == 2), "saved as Evening");
                Assert.False(run.On(() => queue.ShowSaveDialog));

                run.On(() => queue.CommandDeleteAll.Execute(null));
                run.Until(() => queue.IsEmpty && !queue.IsBusy, "queue empty");
            }
        }
    }
}
