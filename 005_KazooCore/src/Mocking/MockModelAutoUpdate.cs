/*
 * Stands in for the auto-update model, with state driven by text commands. Execute runs on the
 * watchable thread and takes the first token, lowercased, as the command: available, canapply,
 * shouldsucceed, beta or currentapplicationquality. Each command reads its value from the next
 * token. The stored info, flags and beta setting are then what the IModelAutoUpdate members
 * report. They must therefore be set before update checks or applies run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ohAutoUpdate;
using CyreTro.Os.App;
using CyreTro.Xen;

namespace Kazoo.Core.Mocking
{
    public class MockModelAutoUpdate : IModelAutoUpdate, IMockable
    {
        private readonly IWatchableThread iThread;
        private readonly Watchable<bool> iWatchableAvailable;
        private readonly MockWatchableSetting<bool> iBetaSetting;
        private AutoUpdateInfo iInfo;
        private bool iCanApplyUpdate;
        private bool iShouldSucceed;
        private EReleaseQuality iCurrentApplicationQuality;

        /// <summary>
        /// Starts with no update available, beta false and release quality.
        /// </summary>
        public MockModelAutoUpdate(IWatchableThread aThread)
        {
            iThread = aThread;
            iWatchableAvailable = new Watchable<bool>(aThread, "MockModelAutoUpdate.Available", false);
            iBetaSetting = new MockWatchableSetting<bool>(aThread);
            iCurrentApplicationQuality = EReleaseQuality.eRelease;
        }

        public void Execute(IEnumerable<string> aValue)
        {
            iThread.Execute(() =>
            {
                // First() throws on an empty command, and Single() throws when the value token is
                // missing. bool.Parse accepts true or false in any case.
                string accepted = aValue.First().ToLowerInvariant();
                if (accepted == "available")
                {
                    bool available = bool.Parse(aValue.Skip(1).Take(1).Single());

                    if (available)
                    {
                        // Optional tokens after "available true" are name, version, quality and a
                        // flag, in that order. For example "available true" alone gives "Kazoo",
                        // "0.0.0", eRelease, false.
                        iInfo = new AutoUpdateInfo(GetValue(aValue, 2, "Kazoo"), GetValue(aValue, 3, "0.0.0"), new Uri("http://localhost"), new Uri("http://localhost"), (EReleaseQuality) Enum.Parse(typeof (EReleaseQuality), GetValue(aValue, 4, EReleaseQuality.eRelease.ToString())), bool.Parse(GetValue(aValue, 5, "false")), new string[] {"Note 1", "Note2"});
                    }
                    else
                    {
                        // Clearing the info makes CheckForUpdates and AvailableUpdateDetails
                        // report null.
                        iInfo = null;
                    }

                    // Updated after iInfo, so a watcher reacting to true already sees the new
                    // details.
                    iWatchableAvailable.Update(available);
                }
                else if (accepted == "canapply")
                {
                    iCanApplyUpdate = bool.Parse(aValue.Skip(1).Take(1).Single());
                }
                else if (accepted == "shouldsucceed")
                {
                    iShouldSucceed = bool.Parse(aValue.Skip(1).Take(1).Single());
                }
                else if (accepted == "beta")
                {
                    iBetaSetting.Set(bool.Parse(aValue.Skip(1).Take(1).Single()));
                }
                else if (accepted == "currentapplicationquality")
                {
                    // Unlike the quality token of available, which Enum.Parse reads
                    // case-sensitively, this token is matched ignoring case.
                    Do.Assert(Enum.TryParse(aValue.Skip(1).Take(1).Single(), true, out iCurrentApplicationQuality));
                }
                else
                {
                    throw new NotSupportedException();
                }
            });
        }

        public void SetCurrentApplicationQuality(EReleaseQuality aQuality)
        {
            iCurrentApplicationQuality = aQuality;
        }

        /// <summary>
        /// Returns the token at a zero-based position or the default. For example, with tokens
        /// available, true, Player, position 2 gives Player and position 3 gives the default.
        /// </summary>
        private string GetValue(IEnumerable<string> aValue, int aPosition, string aDefault)
        {
            if (aValue.Count() > aPosition)
            {
                return aValue.Skip(aPosition).Take(1).Single();
            }
            return aDefault;
        }

        public EReleaseQuality CurrentApplicationQuality
        {
            get { return iCurrentApplicationQuality; }
        }

        public IWatchableSetting<bool> BetaUpdates
        {
            get { return iBetaSetting; }
        }

        /// <summary>
        /// Queued on the watchable thread, the callback receives whatever iInfo holds when it runs.
        /// </summary>
        public void CheckForUpdates(Action<AutoUpdateInfo> aCallback)
        {
            iThread.Schedule(() =>
            {
                aCallback(iInfo);
            });
        }

        public IWatchable<bool> UpdateAvailable
        {
            get { return iWatchableAvailable; }
        }

        public AutoUpdateInfo AvailableUpdateDetails
        {
            get { return iInfo; }
        }

        public bool CanApplyUpdate(AutoUpdateInfo aUpdateInfo)
        {
            return iCanApplyUpdate;
        }

        /// <summary>
        /// Runs synchronously on the caller's thread. It asserts canapply was set, reports progress
        /// 10, 20, 30, 50 and 100, then passes the shouldsucceed flag as the outcome.
        /// </summary>
        public void ApplyUpdate(AutoUpdateInfo aUpdateInfo, Action<uint> aProgress, Action<bool> aCallback)
        {
            Do.Assert(iCanApplyUpdate);

            aProgress(10);
            aProgress(20);
            aProgress(30);
            aProgress(50);
            aProgress(100);
            aCallback(iShouldSucceed);
        }
    }
}
