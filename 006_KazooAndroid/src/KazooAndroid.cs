using System;
using Android.App;

namespace KazooAndroid
{
    [Android.App.ApplicationAttribute(Name = "uk.co.peldevio.kazoo.KazooAndroid",
                                      Debuggable = false, LargeHeap = true)]
    public class KazooAndroid : Application
    {
        static public KazooAndroid Instance { get; private set; }

        private ActivityLifecycleListener lifecycleListener;

        public KazooAndroid() : base() 
        {
        }

        /// <summary>
        /// Xamarin.Android calls this constructor when it wraps an existing Java object, so it must
        /// keep this signature.
        /// </summary>
        public KazooAndroid(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        /// <summary>
        /// Null until a listener is assigned.
        /// </summary>
        public Activity CurrentActivity { get { return lifecycleListener?.CurrentActivity; } }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                lifecycleListener?.Dispose();
                // Clearing the field makes CurrentActivity return null after disposal instead of
                // reading a disposed listener.
                lifecycleListener = null;
            }
            base.Dispose(disposing);
        }

        public static string kJavaNamespace = "uk.co.peldevio.kazoo";
    }
}
