using System;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    /// <summary>
    /// Takes each snapshot a session gives and turns it into a paged list for a view model.
    /// </summary>
    public interface ISnapshotReader<T> : IUpdateableSessionModel<T>, IDisposable
    {
    }
}
