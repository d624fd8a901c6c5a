// Stand-in for Android.App.ApplicationAttribute: the manifest entry of the application class.
using System;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Name { get; set; }
        public bool Debuggable { get; set; }
        public bool LargeHeap { get; set; }
    }
}
