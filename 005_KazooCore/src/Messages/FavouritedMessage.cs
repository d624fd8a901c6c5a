/*
 * Messenger message for a favourited item. The constructor casts the item to IPlaylistItem, so
 * other types throw InvalidCastException.
 */
using MvvmCross.Plugins.Messenger;
using Kazoo.Core.Playlists;

namespace Kazoo.Core.Messages
{
    public class FavouritedMessage : MvxMessage
    {
        public FavouritedMessage(object sender, object item)
          : base(sender)
        {
            PlaylistItem = (IPlaylistItem)item;
        }

        public IPlaylistItem PlaylistItem
        {
            get;set;
        }
    }
}
