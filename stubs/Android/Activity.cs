// Stand-in for Android.App.Activity: one screen of the application. The host moves it through its
// lifecycle with the Perform* methods (as Android does), each reported to the application's callbacks.
namespace Android.App
{
    public class Activity
    {
        public Activity(Application application)
        {
            Application = application;
        }

        public Application Application { get; }

        public void PerformCreate(Android.OS.Bundle savedInstanceState) => Application.DispatchActivityLifecycle(c => c.OnActivityCreated(this, savedInstanceState));

        public void PerformStart() => Application.DispatchActivityLifecycle(c => c.OnActivityStarted(this));

        public void PerformResume() => Application.DispatchActivityLifecycle(c => c.OnActivityResumed(this));

        public void PerformPause() => Application.DispatchActivityLifecycle(c => c.OnActivityPaused(this));

        public void PerformSaveInstanceState(Android.OS.Bundle outState) => Application.DispatchActivityLifecycle(c => c.OnActivitySaveInstanceState(this, outState));

        public void PerformStop() => Application.DispatchActivityLifecycle(c => c.OnActivityStopped(this));

        public void PerformDestroy() => Application.DispatchActivityLifecycle(c => c.OnActivityDestroyed(this));
    }
}
