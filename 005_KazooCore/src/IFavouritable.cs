using System;

namespace Kazoo.Core
{
    /// <summary>
    /// One item's favourite state, with a notice when it changes (Favouritable).
    /// </summary>
    public interface IFavouritable
    {
        event EventHandler EventChanged;
        bool IsFavourited { get; }
        void SetFavourited(bool aState);
    }
}
