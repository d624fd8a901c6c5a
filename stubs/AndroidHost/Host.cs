// Stand-in for the Android OS with MvvmCross's Android platform running the app: it gives the
// application its storage folder and manifest meta-data, calls OnCreate, moves the main activity
// through its lifecycle (the launcher activity starts the app's MvvmCross start), and presents
// each view model the app asks for by loading it on the app's thread and printing it; views are not
// drawn. With an Internet address the process's web requests go to the Internet stand-in there.
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using CyreTro.Os.App;
using Kazoo.Core;
using MvvmCross.Core.ViewModels;
using MvvmCross.Core.Views;
using MvvmCross.Platform;
using MvvmCross.Platform.IoC;

namespace AndroidHost
{
    public sealed class Host : IDisposable
    {
        private readonly InternetRedirect iRedirect;

        /// <param name="aInternet">The Internet stand-in's address (http://127.0.0.1:port/), or null.</param>
        public Host(string aDataFolder, bool aMocking, string aInternet, TextWriter aOutput)
        {
            iRedirect = aInternet == null ? null : new InternetRedirect(aInternet);
            Presenter = new Presenter(aOutput);
            MvxSimpleIoCContainer.Initialize();
            Mvx.RegisterSingleton<IMvxViewPresenter>(Presenter);

            Directory.CreateDirectory(aDataFolder);
            Application = new KazooAndroid.KazooAndroid { FilesDir = aDataFolder };
            Application.ApplicationInfo.MetaData.PutBoolean("mocking", aMocking);
            Application.OnCreate();

            Activity = new Activity(Application);
            Activity.PerformCreate(null);
            Mvx.Resolve<IMvxAppStart>().Start();
            Activity.PerformStart();
            Activity.PerformResume();
        }

        public Presenter Presenter { get; }

        public KazooAndroid.KazooAndroid Application { get; }

        public Activity Activity { get; }

        /// <summary>
        /// The user leaves the app: its activity is paused and stopped.
        /// </summary>
        public void Suspend()
        {
            Activity.PerformPause();
            Activity.PerformStop();
        }

        public void Resume()
        {
            Activity.PerformStart();
            Activity.PerformResume();
        }

        public void Dispose()
        {
            Activity.PerformDestroy();
            Application.Dispose();
            iRedirect?.Dispose();
        }
    }

    /// <summary>
    /// Loads each view model asked for on the app's watchable thread and keeps it until it is closed
    /// (the view's end tells the app's navigation); prints "shown X", "closed X" and "failed to show X: why".
    /// </summary>
    public sealed class Presenter : IMvxViewPresenter
    {
        private readonly TextWriter iOutput;
        private readonly List<IMvxViewModel> iShown = new List<IMvxViewModel>();

        public Presenter(TextWriter aOutput)
        {
            iOutput = aOutput;
        }

        /// <summary>
        /// The view models on screen, oldest first.
        /// </summary>
        public IReadOnlyList<IMvxViewModel> Shown
        {
            get { lock (iShown) { return iShown.ToArray(); } }
        }

        public void Show(MvxViewModelRequest aRequest)
        {
            Mvx.Resolve<IWatchableThread>().Schedule(() =>
            {
                IMvxViewModel viewModel;
                try
                {
                    viewModel = Mvx.Resolve<IMvxViewModelLoader>().LoadViewModel(aRequest, null);
                }
                catch (Exception e)
                {
                    iOutput.WriteLine("failed to show " + aRequest.ViewModelType.Name + ": " + e);
                    throw;
                }
                lock (iShown)
                {
                    iShown.Remove(viewModel);
                    iShown.Add(viewModel);
                }
                iOutput.WriteLine("shown " + viewModel.GetType().Name);
            });
        }

        public void Close(IMvxViewModel aViewModel)
        {
            Mvx.Resolve<IWatchableThread>().Schedule(() =>
            {
                lock (iShown)
                {
                    iShown.Remove(aViewModel);
                }
                iOutput.WriteLine("closed " + aViewModel.GetType().Name);
                Mvx.Resolve<IModel>().NavigationController.ViewModelClosed(aViewModel);
            });
        }
    }
}
