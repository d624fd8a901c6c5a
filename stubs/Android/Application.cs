// Stand-in for Android.App.Application (Xamarin.Android): the process-wide application object. Here it
// keeps the registered activity lifecycle callbacks and hands them each lifecycle step of an Activity.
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
