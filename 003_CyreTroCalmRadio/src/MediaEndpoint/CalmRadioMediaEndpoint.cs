using System;
using System.Collections.Generic;

using CyreTro.Os.App;

namespace CyreTro.CalmRadio.MediaEndpoint
{
    /// <summary>
    /// Calm Radio as a media endpoint: two tabs, the categories and the user's favourite channels.
    /// It owns the client its sessions share.
    /// </summary>
    class CalmRadioMediaEndpoint : IProxyMediaEndpoint, IProxyMediaEndpointV1
    {
        internal const string kId = "calmradio";

        readonly ITagManager iTagManager;
        readonly IWatchableThread iWatchableThread;
        readonly CalmRadioClient iClient;

        public CalmRadioMediaEndpoint(ITagManager aTagManager, IWatchableThread aWatchableThread, CalmRadioClient aClient)
        {
            iTagManager = aTagManager;
            iWatchableThread = aWatchableThread;
            iClient = aClient;
        }

        public string Id => kId;
        public string Name => "Calm Radio";
        public string ManufacturerName => "Calm Radio";
        public IEnumerable<string> Attributes => new[] { "Browse", "List", "Tabs" };

        public void CreateSession(string aId, Action<IMediaEndpointSession> aCallback, string[] aLocale)
        {
            var session = new CalmRadioMediaEndpointSession(iTagManager, iWatchableThread, iClient, kId);
            iWatchableThread.Schedule(() => aCallback(session));
        }

        /// <summary>
        /// Each tab is "name,tag id"; the callback runs before this returns.
        /// </summary>
        public void FetchTabs(Action<IEnumerable<string>> aCallback, string[] aLocale)
        {
            aCallback(new[]
            {
                "Categories," + iTagManager.Audio.Genre.Id,
                "My Calm Radio," + iTagManager.Browse.Favourites.Id
            });
        }

        public void Dispose()
        {
            iClient.Dispose();
        }
    }
}
