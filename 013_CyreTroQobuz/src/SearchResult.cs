/*
 * Holds one deserialized fragment per result kind (albums, artists, tracks and playlists), with no
 * explicit JSON key attributes.
 */
namespace CyreTro.Qobuz
{
    internal class SearchResult
    {
        public DeserializableFragment<Album>    Albums    { get; set; }
        public DeserializableFragment<Artist>   Artists   { get; set; }
        public DeserializableFragment<Track>    Tracks    { get; set; }
        public DeserializableFragment<Playlist> Playlists { get; set; }
    }
}
