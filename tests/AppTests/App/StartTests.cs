/*
 * Runs the app twice over one temporary data folder that is seeded with a legacy options file. The
 * first run must migrate that file into its settings, hold back a mocked player arrival while the
 * host is suspended, and deliver it on resume. The second run must read back the settings the
 * first run saved. Each run is disposed before the files it wrote are checked, and the folder is
 * deleted in the finally block even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Kazoo.Core;
using Xunit;

namespace AppTests.App
{
    public class StartTests
    {
        /// <summary>
        /// The legacy dictionary holds a full user name and a room; the first run's forename is
        /// expected to be the stored name without its last word, and the room is expected as
        /// stored.
        /// </summary>
        private const string kLegacyOptions = "<Dictionary><Entry><Key>ohOsRunner.username</Key><Value>Ann Marie Smith</Value></Entry>"
            + "<Entry><Key>kazoo.room</Key><Value>Kitchen</Value></Entry></Dictionary>";

        // A1: the first start migrates the legacy options and writes settings and the log in the data
        // folder and shows the main screen; suspended, the network holds back a player's arrival until
        // resumed; a second start reads the settings the first one wrote.
        [Fact]
        public void StartsSuspendsResumesStopsAndStartsAgain()
        {
            // The "N" GUID format gives 32 hex digits without hyphens, so each test run gets a
            // folder of its own.
            var folder = Path.Combine(Path.GetTempPath(), "kazoo-a1-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "Options.xml"), kLegacyOptions);
            try
            {
                string installId;
                using (var run = new AppRun(folder))
                {
                    run.Shown<KazooViewModel>();
                    Assert.Contains("shown KazooViewModel", run.Output);
                    installId = run.On(() => run.Model.Settings.InstallId);
                    Assert.Equal("Ann Marie", run.On(() => run.Model.Settings.UserForename));
                    Assert.Equal("Kitchen", run.On(() => run.Model.Settings.Room));

                    run.Host.Suspend();
                    run.Mock("network add player p1 Kitchen Kazoo");
                    // The fixed 300 ms wait gives the mocked arrival time to reach the model, so
                    // an empty room list here shows the suspension held it back.
                    Thread.Sleep(300);
                    Assert.Empty(run.On(() => run.Model.House.Rooms.Values.ToList()));
                    run.Host.Resume();
                    // Until polls after Resume because the held arrival is delivered
                    // asynchronously.
                    run.Until(() => run.Model.House.Rooms.Values.Any(r => r.Name == "Kitchen"), "Kitchen after resume");
                }
                // These files are checked after the first run is disposed, so they must have been
                // written by then.
                Assert.True(File.Exists(Path.Combine(folder, "Settings.json")));
                Assert.True(File.Exists(Path.Combine(folder, "UserLog.txt")));

                using (var run = new AppRun(folder))
                {
                    run.Shown<KazooViewModel>();
                    // An equal install id shows the second run read the saved settings rather than
                    // creating new ones.
                    Assert.Equal(installId, run.On(() => run.Model.Settings.InstallId));
                    Assert.Equal("Ann Marie", run.On(() => run.Model.Settings.UserForename));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
