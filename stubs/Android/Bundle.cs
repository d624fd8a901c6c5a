// Stand-in for Android.OS.Bundle: a set of values by key (saved state, manifest meta-data).
using System.Collections.Generic;

namespace Android.OS
{
    public class Bundle
    {
        private readonly Dictionary<string, object> iValues = new Dictionary<string, object>();

        public void PutBoolean(string aKey, bool aValue) => iValues[aKey] = aValue;

        public bool GetBoolean(string aKey) => iValues.TryGetValue(aKey, out var value) && value is bool b && b;
    }
}
