/*
 * Loads and changes stored items, raising Changed when the stored set changes.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace telreRen
{
    public interface IOrderedStorageProvider<T> : IDisposable
    {
        event EventHandler<EventArgs> Changed;

        IEnumerable<T> Load(CancellationToken aCancellationToken);
        void Create(T aItem);
        void Update(T aItem);
        void Delete(T aItem);
    }
}
