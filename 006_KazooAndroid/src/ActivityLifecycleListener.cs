using System;
using Android.App;

namespace KazooAndroid
{
    /// <summary>
    /// Registers with the application for its activities' lifecycle callbacks and keeps the activity
    /// last created, started or resumed; that activity's destruction clears it. Dispose unregisters.
    /// </summary>
    public class ActivityLifecycleListener : Application.IActivityLifecycleCallbacks, IDisposable
    {
        private readonly Application application;
        private bool disposed;

        public ActivityLifecycleListener(Application application)
        {
            this.application = application;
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
