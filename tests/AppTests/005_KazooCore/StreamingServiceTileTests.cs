/*
 * Drives a TidalTile through the combined states of a fake streaming service and checks how its
 * busy state, enabled flag, logout flags and search tabs follow. The constructor gives each test a
 * fresh MvvmCross IoC container that holds a text provider, and creates a WatchableThread whose
 * errors are collected. Dispose tears both down again. Every read of the tile and every command on
 * it goes through the watchable thread, and the test ends by asserting that no error reached that
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using Kazoo.Core;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;
using StreamingService;
using Xunit;

namespace AppTests.KazooCore
{
    public class StreamingServiceTileTests : IDisposable
    {
        /// <summary>
        /// Text returns the fallback unchanged, so any localised string the tile asks for equals
        /// its fallback.
        /// </summary>
        private class Texts : ILocalisedTextProvider
        {
            public string Language => "en";
            public string Text(string aKey, string aFallback) => aFallback;
        }

        // The service as the tile sees it: its combined state and endpoint.
        private class Service : IStreamingService
        {
            /// <summary>
            /// The subject starts at Unknown with an empty text and replays its latest value to
            /// each new subscriber. CombinedState hands it out as it is, so each OnNext in the test
            /// reaches the tile as a new combined state.
            /// </summary>
            public readonly BehaviorSubject<StreamingServiceStateCollection> State = new BehaviorSubject<StreamingServiceStateCollection>(new StreamingServiceStateCollection(EStreamingServiceState.Unknown, string.Empty));
            /// <summary>
            /// Counts Logout calls, so the test can see that tile.Logout reached the service.
            /// </summary>
            public int Logouts;
            public string ServiceId => "tidalhifi.com";
            public IObservable<bool> SupportsOAuthLogin => Observable.Return(true);
            public IObservable<bool> SupportsUsernamePasswordLogin => Observable.Return(false);
            /// <summary>
            /// Never observables emit nothing, so the tile gets no value at all for these four
            /// streams.
            /// </summary>
            public IObservable<EPreferredLoginMethod> PreferredLoginMethod => Observable.Never<EPreferredLoginMethod>();
            public IObservable<EDeviceSupportState> DeviceSupportState => Observable.Never<EDeviceSupportState>();
            public IObservable<EOAuthLoginState> OAuthLoginState => Observable.Never<EOAuthLoginState>();
            public IObservable<EUsernamePasswordLoginState> UsernamePasswordLoginState => Observable.Never<EUsernamePasswordLoginState>();
            public IOAuthStreamingServiceHandler OAuthHandler => null;
            public IUsernamePasswordStreamingServiceHandler UsernamePasswordHandler => null;
            public IObservable<string> CurrentUsername => Observable.Return("user");
            public IObservable<IProxyMediaEndpoint> Endpoint => Observable.Return<IProxyMediaEndpoint>(null);
            public IObservable<StreamingServiceStateCollection> CombinedState => State;
            public Task Logout() { Logouts++; return Task.CompletedTask; }
        }

        /// <summary>
        /// Filled by the thread's error callback; the test's final assertion needs it to be empty.
        /// </summary>
        private readonly List<Exception> iErrors = new List<Exception>();
        private readonly WatchableThread iThread;

        public StreamingServiceTileTests()
        {
            // Resetting the container before registering Texts means no singleton from another
            // test is found here.
            MvxSimpleIoCContainer.Initialize();
            Mvx.RegisterSingleton<ILocalisedTextProvider>(new Texts());
            iThread = new WatchableThread(e => iErrors.Add(e));
        }

        public void Dispose()
        {
            iThread.Dispose();
            // Resets the container again so the Texts registration does not carry over into later
            // tests.
            MvxSimpleIoCContainer.Initialize();
        }

        /// <summary>
        /// Reads every tile value in one delegate on iThread and formats them as one line. For
        /// example, the Busy state gives "Loading enabled:True logout:True/False search:none". The
        /// search part joins the tab titles with commas when the profile is Available, and is
        /// "none" otherwise. The returned string is the one set inside the delegate, so this relies
        /// on Execute having run it by the time Execute returns.
        /// </summary>
        private string Look(TidalTile aTile)
        {
            string look = null;
            iThread.Execute(() => look = string.Format("{0} enabled:{1} logout:{2}/{3} search:{4}", aTile.BusyState.Value, aTile.Enabled.Value,
                aTile.HasLogout.Value, aTile.LogoutEnabled.Value, aTile.SearchProfile.Value.Available ? string.Join(",", aTile.SearchProfile.Value.Tabs.Select(t => t.Title)) : "none"));
            return look;
        }

        [Fact]
        public void TheTidalTileIsOfferedInEveryKnownServiceStateAndSearchesOnlyWhenTheServiceRuns()
        {
            var service = new Service();
            var hasRoom = new Watchable<bool>(iThread, "room", true);
            var playlist = new Watchable<bool>(iThread, "playlist", true);
            TidalTile tile = null;
            // The tile is built on iThread, with both the room and the playlist watchables
            // starting true.
            iThread.Execute(() => tile = new TidalTile(iThread, "TIDAL", service, hasRoom, playlist, new TagManager(), new ohLog.Log()));

            // In the initial Unknown state the tile is unavailable and disabled, and it offers no
            // logout.
            Assert.Equal("StreamingServiceUnavailable enabled:False logout:False/False search:none", Look(tile));

            // OAuthLogin enables the tile and its logout, but still offers no search.
            service.State.OnNext(new StreamingServiceStateCollection(EStreamingServiceState.OAuthLogin, "Not logged in"));
            Assert.Equal("StreamingServiceUnavailable enabled:True logout:True/True search:none", Look(tile));

            // Busy shows Loading, and logout is present but disabled.
            service.State.OnNext(new StreamingServiceStateCollection(EStreamingServiceState.Busy, "Logging in"));
            Assert.Equal("Loading enabled:True logout:True/False search:none", Look(tile));

            // Available clears the busy state and offers four search tabs in this order.
            service.State.OnNext(new StreamingServiceStateCollection(EStreamingServiceState.Available, "user"));
            Assert.Equal("None enabled:True logout:True/True search:Artists,Tracks,Albums,Playlists", Look(tile));

            // Losing the room disables the tile and removes search, while logout stays offered and
            // enabled.
            iThread.Execute(() => hasRoom.Update(false));
            Assert.Equal("SelectedRoomUnavailable enabled:False logout:True/True search:none", Look(tile));

            // A logout on the tile must reach the service exactly once.
            iThread.Execute(() => tile.Logout());
            Assert.Equal(1, service.Logouts);
            iThread.Execute(() => tile.Dispose());
            Assert.Empty(iErrors);
        }
    }
}
