using System.Collections.Generic;
using Newtonsoft.Json;

namespace CyreTro.Tidal
{
    /// <summary>
    /// One page of a paged result: Items holds at most the requested limit, out of Total.
    /// </summary>
    internal class DeserializableFragment<T>
    {
        [JsonProperty(PropertyName = "totalNumberOfItems")]
        public uint Total { get; set; }
        public List<T> Items { get; set; }
    }

    /// <summary>
    /// A favourites entry: when it was added and the item itself.
    /// </summary>
    internal class Favourite<T>
    {
        public string Created { get; set; }
        public T Item { get; set; }
    }

    /// <summary>
    /// The ids of all the user's favourites, by kind.
    /// </summary>
    public class FavouritesSummary
    {
        [JsonProperty(PropertyName = "ALBUM")]
        public List<string> Albums { get; set; }

        [JsonProperty(PropertyName = "ARTIST")]
        public List<string> Artists { get; set; }

        [JsonProperty(PropertyName = "PLAYLIST")]
        public List<string> Playlists { get; set; }

        [JsonProperty(PropertyName = "TRACK")]
        public List<string> Tracks { get; set; }
    }

    /// <summary>
    /// The user's subscription: Status is "ACTIVE" while it is paid up to ValidUntil.
    /// </summary>
    public class Subscription
    {
        public string Status { get; set; }
        public string ValidUntil { get; set; }
        public string HighestSoundQuality { get; set; }
    }
}
