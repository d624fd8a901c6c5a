/*
 * Messenger message with no payload beyond its sender, signalling a Spotify tile selection.
 */
using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core.Messages
{
    public class SpotifyTileSelectedMessage : MvxMessage
    {
        public SpotifyTileSelectedMessage(object sender)
            : base(sender)
        {
        }
    }
}
