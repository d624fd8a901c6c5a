// Stand-in for Android.App.Application (Xamarin.Android): the process-wide application object. Here it
// keeps the registered activity lifecycle callbacks and hands them each lifecycle step of an Activity;
// the host sets its storage folder (FilesDir) and manifest meta-data before calling OnCreate.
using System;
using System.Collections.Generic;

namespace Android.App
{
    public class Application : IDisposable
    {
        private readonly List<IActivityLifecycleCallbacks> callbacks = new List<IActivityLifecycleCallbacks>();

        public Application()
        {
        }

        public Application(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer)
        {
        }

        /// <summary>
        /// The app's private storage folder (Context.FilesDir).
        /// </summary>
        public string FilesDir { get; set; }

        public Android.Content.PM.ApplicationInfo ApplicationInfo { get; } = new Android.Content.PM.ApplicationInfo();

        /// <summary>
        /// Called by the host once, when the application starts and before any activity.
        /// </summary>
        public virtual void OnCreate()
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks)
            {
                callbacks.Add(callback);
            }
        }

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            lock (callbacks)
            {
                callbacks.Remove(callback);
            }
        }

        internal void DispatchActivityLifecycle(Action<IActivityLifecycleCallbacks> step)
        {
            IActivityLifecycleCallbacks[] registered;
            lock (callbacks)
            {
                registered = callbacks.ToArray();
            }
            foreach (var callback in registered)
            {
                step(callback);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// The callbacks Android makes for every activity of the application.
        /// </summary>
        public interface IActivityLifecycleCallbacks
        {
            void OnActivityCreated(Activity activity, Android.OS.Bundle savedInstanceState);
            void OnActivityStarted(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityStopped(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Android.OS.Bundle outState);
            void OnActivityDestroyed(Activity activity);
        }
    }
}

namespace Android.Content.PM
{
    /// <summary>
    /// The manifest's application entry; MetaData holds its meta-data values.
    /// </summary>
    public class ApplicationInfo
    {
        public Android.OS.Bundle MetaData { get; } = new Android.OS.Bundle();
    }
}
