using CyreTro.Os.App;
using Kazoo.Core;
using Kazoo.Core.Common.Notifications;
using Kazoo.Core.Presentation;
using ohLog;

namespace uk.co.peldevio.kazoo
{
    /// <summary>
    /// The app's texts: each key is answered with its English fallback.
    /// </summary>
    public class LocalisedTextProvider : ILocalisedTextProvider
    {
        public string Language { get { return "en"; } }

        public string Text(string aKey, string aFallback)
        {
            return aFallback;
        }
    }

    /// <summary>
    /// Notifications go to the app log.
    /// </summary>
    public class NotificationPresenter : INotificationPresenter
    {
        private readonly ILog iLog;

        public NotificationPresenter(ILog aLog)
        {
            iLog = aLog;
        }

        public void Show(INotification aNotification)
        {
            iLog.Write("Notification {0}: {1}", aNotification.Id, aNotification.Message);
        }

        public void Update(INotification aOldNotification, INotification aNewNotification)
        {
            Show(aNewNotification);
        }

        public void Dismiss(INotification aNotification)
        {
            iLog.Write("Notification {0} dismissed", aNotification.Id);
        }
    }

    /// <summary>
    /// No store apps are installed; what would open the store or a web page is logged.
    /// </summary>
    public class AppStoreHandler : IModelAppStoreHandler
    {
        private readonly ILog iLog;

        public AppStoreHandler(ILog aLog)
        {
            iLog = aLog;
        }

        public bool CanQueryAppInstallationState { get { return true; } }

        public bool IsAppInstalled(EStoreApp aApp)
        {
            return false;
        }

        public void OpenStoreApp(EStoreApp aApp)
        {
            iLog.Write("Open app {0}", aApp);
        }

        public void OpenStoreInstallerPage(EStoreApp aApp)
        {
            iLog.Write("Open store page of {0}", aApp);
        }

        public void OpenWebLink(string aUrl)
        {
            iLog.Write("Open web link {0}", aUrl);
        }
    }
}
