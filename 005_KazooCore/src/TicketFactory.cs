/*
 * Builds support tickets from the caller's comments and type, the user's details in app settings,
 * available log texts, a settings snapshot, and network, system and runtime information. The
 * ticket endpoint is replaced each time the feed overrides watcher fires, using that value's
 * TicketingEndpoint. Create submits through the current endpoint and moves result handling onto
 * the watchable thread. There it logs success or failure and then invokes the caller's callback.
 * Dispose only disposes the overrides watcher.
 */
using System;
using System.Collections.Generic;
using Kazoo.Core.Models;
using peldevioTicketing;
using peldevioTicketing.Interfaces;
using ohLog;
using CyreTro.Os.App;
using CyreTro.Xen;

namespace Kazoo.Core
{
    public class TicketFactory : ITicketFactory, IDisposable
    {
        private readonly EReleaseQuality iReleaseQuality;
        private readonly String iProduct;
        private readonly Version iVersion;
        private readonly IFrameworkRuntime iFrameworkRuntime;
        /// <summary>
        /// Not readonly because the overrides watcher replaces it. It stays null until the watcher
        /// first runs.
        /// </summary>
        private ITicketEndpoint iEndpoint;
        private readonly Logger iLogger;
        private readonly IAppSettings iSettings;
        private readonly IWatchableThread iWatchableThread;
        private readonly Func<string> iSettingsText;
        private readonly INetworkInfo iNetworkInfo;
        private readonly ISystemInfo iSystemInfo;
        private readonly IDisposable feedOverridesWatcher;

        public TicketFactory(IWatchable<IFeedOverrides> feedOverrides,
            Logger aLogger, IAppSettings aSettings, IWatchableThread aWatchableThread,
            IFrameworkRuntime aFrameworkRuntime, EReleaseQuality aReleaseQuality,
            String aProduct, Version aVersion, Func<string> aSettingsText, 
            INetworkInfo aNetworkInfo, ISystemInfo aSystemInfo)
        {
            iReleaseQuality = aReleaseQuality;
            iProduct = aProduct;
            iVersion = aVersion;
            iFrameworkRuntime = aFrameworkRuntime;
            iNetworkInfo = aNetworkInfo;
            iSystemInfo = aSystemInfo;
            // Each new overrides value builds a fresh TicketEndpoint and discards the previous
            // one.
            feedOverridesWatcher = feedOverrides.CreateWatcher(overrides =>
            {
                iEndpoint = new TicketEndpoint(aFrameworkRuntime, overrides.TicketingEndpoint);
            });

            iLogger = aLogger;
            iSettings = aSettings;
            iWatchableThread = aWatchableThread;
            iSettingsText = aSettingsText;
        }

        public void Create(TicketRequest aTicketRequest, Action<ITicketSubmission> aCallback)
        {
            
            // Each entry ("ohnet", "app", "settings") is added only when its text is non-empty, so
            // the dictionary may be empty.
            var logs = new Dictionary<string, string>();
            
            var netLogText = iLogger.NetLogText;
            if (!String.IsNullOrEmpty(netLogText))
            {
                logs.Add("ohnet", netLogText);
            }

            var appLogText = iLogger.AppLogText;
            if (!String.IsNullOrEmpty(appLogText))
            {
                logs.Add("app", appLogText);
            }
            
            // The delegate runs on every call, so the ticket carries the settings text as it is at
            // submission time.
            var settingsText = iSettingsText.Invoke();
            if (!String.IsNullOrEmpty(settingsText))
            {
                logs.Add("settings", settingsText);
            }

            var ticket = new Ticket(
                iSettings.InstallId,
                iSettings.UserForename,
                iSettings.UserSurname,
                iSettings.Email,
                aTicketRequest.Comments,
                iProduct,
                iVersion,
                iReleaseQuality,
                aTicketRequest.TicketType,
                logs,
                iNetworkInfo,
                iSystemInfo,
                iFrameworkRuntime);

            // If no endpoint has been set yet, nothing is submitted and aCallback is never
            // invoked.
            iEndpoint?.Submit(ticket, result =>
            {
                // Schedule hands result handling to the watchable thread, so the log write and
                // aCallback both run there whatever thread Submit reports on.
                iWatchableThread.Schedule(() =>
                {
                    if (result.Succeeded)
                    {
                        iLogger.AppLog.Write("Create Ticket Success: {0}", result.TicketId);
                    }
                    else
                    {
                        iLogger.AppLog.Write("Create Ticket Failure: {0}", result.Error);
                    }
                    aCallback.Invoke(result);
                });
            });
        }

        public void Dispose()
        {
            // Disposing the watcher stops endpoint replacement. The current endpoint stays in
            // place.
            feedOverridesWatcher.Dispose();
        }
    }
}
