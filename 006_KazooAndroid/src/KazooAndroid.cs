/*
 * Android application class that builds the shared Kazoo core application when the process starts,
 * registers platform services with the MvvmCross container, and tears them down again on dispose.
 * OnCreate sets Instance, creates the watchable thread that later work is sent to, and routes
 * unhandled exceptions to the core application. A lifecycle listener tracks the current activity
 * and calls the core application's Suspend and Resume. Dispose runs the core application's Dispose
 * on that same thread before disposing the thread.
 */
using System;
using Android.App;
using uk.co.peldevio.kazoo;
using uk.co.peldevio.kazoo.Diagnostics;
using CyreTro.Http;
using CyreTro.Os.App;
using CyreTro.Os.App.HttpClients;
using CyreTro.Xen;
using Kazoo.Core;
using Kazoo.Core.Controllers.Kazoo.Core.Controllers;
using Kazoo.Core.Presentation;
using MvvmCross.Core.ViewModels;
using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;
using ohLog;
using Application = Android.App.Application;

namespace KazooAndroid
{
    [Android.App.ApplicationAttribute(Name = "uk.co.peldevio.kazoo.KazooAndroid",
                                      Debuggable = false, LargeHeap = true)]
    public class KazooAndroid : Application
    {
        static public KazooAndroid Instance { get; private set; }

        private ActivityLifecycleListener lifecycleListener;
        private WatchableThread thread;
        private Kazoo.Core.Application application;

        public KazooAndroid() : base() 
        {
        }

        /// <summary>
        /// Lets the Android runtime wrap an existing Java instance in this managed object, with
        /// handle ownership given by transfer.
        /// </summary>
        public KazooAndroid(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Null until OnCreate has created the listener.
        /// </summary>
        public Activity CurrentActivity { get { return lifecycleListener?.CurrentActivity; } }

        /// <summary>
        /// Starts the app on this platform: its data in FilesDir, the mock network when the
        /// manifest's "mocking" meta-data is set. The app treats its watchable thread as the UI
        /// thread, so it is initialised and disposed there. The HTTP watchdog and TCP server factories are only
        /// handed on and never asked for anything, so none is made.
        /// </summary>
        public override void OnCreate()
        {
            base.OnCreate();
            Instance = this;
            // The callback uses a null-conditional call because the thread exists before the core
            // application is assigned, so errors raised before then are dropped.
            thread = new WatchableThread(e => application?.ReportException(e));
            var fileSystem = new FileSystem(FilesDir);
            var initParams = new AppInitParams(thread, new HttpClientFactory(new DefaultMessageHandlerFactory()),
                fileSystem, new HttpUtility(), new SystemInfo(EPlatform.Android), new NetworkInfo(), new ExceptionFormatter(), new CryptographyUtilities(), new FrameworkRuntime(),
                new HttpFrameworkFactory(), null, null, new AppCenterAnalytics(),
                new AssemblyInfo(GetType().Assembly.GetName().Version, "Kazoo", EReleaseQuality.eRelease), new AppEnvironment(FilesDir, AppContext.BaseDirectory),
                s => new peldevioSettings.SecureSettings(s, fileSystem));
            initParams.EnableMocking = ApplicationInfo.MetaData.GetBoolean("mocking");

            Mvx.RegisterSingleton<CyreTro.Os.App.ILocalisedTextProvider>(new LocalisedTextProvider());
            // The messenger hub is given thread.Schedule, so its messages are dispatched through
            // the watchable thread.
            Mvx.RegisterSingleton<IMvxMessenger>(new MvxMessengerHub(thread.Schedule));
            application = new Kazoo.Core.Application(initParams);
            // These resolve ILog from the container and are placed after the core application is
            // constructed.
            Mvx.RegisterSingleton<INotificationPresenter>(new NotificationPresenter(Mvx.Resolve<ILog>()));
            Mvx.RegisterSingleton<IModelAppStoreHandler>(new AppStoreHandler(Mvx.Resolve<ILog>()));
            application.AddNetLogAppender(new LogConsoleAppender());
            AppDomain.CurrentDomain.UnhandledException += ReportUnhandledException;

            // Init runs on the watchable thread. The loader registered next reads the
            // NavigationController of the resolved IModel, so it comes after Init.
            thread.Execute(application.Init);
            Mvx.RegisterSingleton<IMvxViewModelLoader>(new KazooViewModelLoader(new MvxViewModelLoader(), Mvx.Resolve<IModel>().NavigationController));
            application.Start();
            // Created last, so CurrentActivity stays null until startup has finished.
            lifecycleListener = new ActivityLifecycleListener(this, application.Suspend, application.Resume);
        }

        private void ReportUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // If ExceptionObject is not an Exception, the cast passes null on.
            application?.ReportException(e.ExceptionObject as Exception);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lifecycleListener?.Dispose();
                lifecycleListener = null;
                // Skips teardown if OnCreate never assigned the core application or a previous
                // dispose already cleared it. The thread is set whenever the core application is.
                if (application != null)
                {
                    AppDomain.CurrentDomain.UnhandledException -= ReportUnhandledException;
                    // The core application is disposed on the thread before the thread itself is
                    // disposed.
                    thread.Execute(application.Dispose);
                    application = null;
                    thread.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public static string kJavaNamespace = "uk.co.peldevio.kazoo";
    }
}
