/*
 * Fans change notifications from several watchables into one callback: each watchable gets a
 * Binding whose handler ignores the new value and calls the shared update action. With a null or
 * empty sequence, no bindings are made and the action runs once, straight away, in the
 * constructor. Disposing releases every binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    public class AggregateBinding<T> : IDisposable 
    {
        private readonly Action iUpdated;
        private readonly List<Binding<T>> iBindings;

        public AggregateBinding(IEnumerable<IWatchable<T>> aWatchables, Action aUpdated )
        {
            iUpdated = aUpdated;

            iBindings = new List<Binding<T>>();

            if (aWatchables != null && aWatchables.Count() > 0)
            {
                foreach (var watchable in aWatchables)
                {
                    iBindings.Add(new Binding<T>(watchable, value => iUpdated()));
                }
            }
            else
            {
                iUpdated();
            }
        }
        
        public void Dispose()
        {
            foreach (var watchable in iBindings)
            {
                watchable.Dispose();
            }
            
            iBindings.Clear();
        }
    }
}
