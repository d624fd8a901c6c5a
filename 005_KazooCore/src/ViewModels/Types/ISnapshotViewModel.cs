using System;
using System.Collections.Generic;
using System.ComponentModel;
using CyreTro.Os.App;

namespace Kazoo.Core.ViewModels.Types
{
    /// <summary>
    /// A view model listing a paged snapshot; Snapshot is replaced (and notified) on each update.
    /// </summary>
    public interface ISnapshotViewModel<T> : INotifyPropertyChanged, IDisposable
    {
        bool IsEmpty { get; }
        bool HasIndexList { get; }
        bool Loading { get; }
        IVirtualSnapshot<T> Snapshot { get; }
        IEnumerable<uint> IndexList { get; }
    }
}
