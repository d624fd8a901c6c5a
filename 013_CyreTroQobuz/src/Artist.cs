/*
 * Models an artist deserialized from JSON. Its image and biography are exposed through interface
 * getters over concrete properties. Deserialize must run before GetSimilar, which uses the stored
 * client for the lookup.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    internal class Artist : IArtist, IDeserializable<QobuzClient>
    {
        public string Id { get; set; }
        [JsonProperty(PropertyName = "albums_count")]
        public uint AlbumsCount { get; set; }
        public string Slug { get; set; }
        public string Name { get; set; }
        public string Picture { get; set; }

        [JsonProperty(PropertyName = "albums_as_primary_composer_count")]
        public uint AlbumsAsPrimaryComposerCount { get; set; }

        [JsonProperty(PropertyName = "albums_as_primary_artist_count")]
        public uint AlbumsAsPrimaryArtistCount { get; set; }

        public IImagePack Image
        {
            get
            {
                return ImageInternal;
            }
        }

        public IBiography Biography
        {
            get
            {
                return BiographyInternal;
            }
        }

        public QobuzClient Client { get; set; }

        public void Deserialize(QobuzClient aClient)
        {
            Client = aClient;
        }

        /// <summary>
        /// Asks the client for artists similar to this Id, passing the client's own cancellation
        /// token. A null Client, as when Deserialize was never called, throws here.
        /// </summary>
        public Task<ISnapshot<IArtist>> GetSimilar()
        {
            return Client.GetSimiliarArtists(Id, Client.CancellationToken);
        }

        /// <summary>
        /// Produces text like "Artist (Name)"; a null Name yields "Artist ()".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Artist ({0})", Name);
        }

        [JsonProperty(PropertyName = "image")]
        public ImagePack ImageInternal { get; set; }

        [JsonProperty(PropertyName = "biography")]
        public Biography BiographyInternal { get; set; }
    }
}
