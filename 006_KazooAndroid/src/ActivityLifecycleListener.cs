using System;
using Android.App;

namespace KazooAndroid
{
    /// <summary>
    /// Registers with the application for its activities' lifecycle callbacks and keeps the activity
    /// last created, started or resumed; that activity's destruction clears it. When the last started
    /// activity stops the app has left the foreground (aBackground); when one starts again it has
    /// returned (aForeground). Dispose unregisters.
    /// </summary>
    public class ActivityLifecycleListener : Application.IActivityLifecycleCallbacks, IDisposable
    {
        private readonly Application application;
        private readonly Action background;
        private readonly Action foreground;
        private int started;
        private bool inBackground;
        private bool disposed;

        public ActivityLifecycleListener(Application application, Action aBackground, Action aForeground)
        {
            this.application = application;
            background = aBackground;
            foreground = aForeground;
            application.RegisterActivityLifecycleCallbacks(this);
        }

        public Activity CurrentActivity { get; private set; }

        public void OnActivityCreated(Activity activity, Android.OS.Bundle savedInstanceState)
        {
            CurrentActivity = activity;
        }

        public void OnActivityStarted(Activity activity)
        {
            CurrentActivity = activity;
            if (started++ == 0 && inBackground)
            {
                inBackground = false;
                foreground();
            }
        }

        public void OnActivityResumed(Activity activity)
        {
            CurrentActivity = activity;
        }

        public void OnActivityPaused(Activity activity)
        {
        }

        public void OnActivityStopped(Activity activity)
        {
            if (--started == 0)
            {
                inBackground = true;
                background();
            }
        }

        public void OnActivitySaveInstanceState(Activity activity, Android.OS.Bundle outState)
        {
        }

        public void OnActivityDestroyed(Activity activity)
        {
            if (CurrentActivity == activity)
            {
                CurrentActivity = null;
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                application.UnregisterActivityLifecycleCallbacks(this);
                CurrentActivity = null;
            }
        }
    }
}
