/*
 * Models a playlist deserialized from JSON, with image lists in several sizes, counts and a
 * clamped duration. The Description setter rewrites HTML line breaks as the value is assigned, and
 * Deserialize stores the client.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    class Playlist : IPlaylist, IDeserializable<QobuzClient>
    {
        private string description;

        public List<string> Images { get; set; }
        public List<string> Images150 { get; set; }
        public List<string> Images300 { get; set; }

        [JsonProperty(PropertyName = "image_rectangle")]
        public List<string> PlaylistHeaderImages { get; set; }

        [JsonProperty(PropertyName = "tracks_count")]
        public uint NumberOfTracks { get; set; }
        public uint UsersCount { get; set; }
        public uint Id { get; set; }
        public int UpdatedAt { get; set; }
        public bool IsPublic { get; set; }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                // Only text containing <br> is rewritten. Raw CR and LF are removed first, so the
                // markup alone decides the breaks, and then each <br> becomes Environment.NewLine;
                // for example, "a\nb<br>c" becomes "ab", a newline, then "c". Null or break-free
                // text is stored unchanged.
                description = value != null && value.Contains("<br>") ? value.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace("<br>", System.Environment.NewLine) : value;
            }
        }

        public string Name { get; set; }

        public uint Duration
        {
            get
            {
                if (DurationInternal <= 0)
                {
                    return 0;
                }

                return (uint)DurationInternal;
            }
        }

        [JsonProperty(PropertyName = "duration")]
        public int DurationInternal { get; set; }

        public QobuzClient Client { get; set; }
        public void Deserialize(QobuzClient aClient)
        {
            Client = aClient;
        }
    }
}
