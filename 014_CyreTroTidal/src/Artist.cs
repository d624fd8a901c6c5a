using System.Collections.Generic;
using Newtonsoft.Json;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Tidal
{
    public interface IArtist
    {
        uint Id { get; }
        string Name { get; }
        string ArtworkUri(EArtworkResolution aResolution);
    }

    /// <summary>
    /// Artist from the service's JSON; Picture is an image id.
    /// </summary>
    internal class Artist : IArtist
    {
        public uint Id { get; set; }
        public string Name { get; set; }
        public string Picture { get; set; }

        public string ArtworkUri(EArtworkResolution aResolution)
        {
            return TidalClient.GetArtworkUri(Picture, (uint)aResolution, (uint)aResolution);
        }
    }

    public interface IArtistBiography
    {
        string Source { get; }
        string Text { get; }
    }

    internal class ArtistBiography : IArtistBiography
    {
        public string Source { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// One role on an album's credits ("Producer", "Composer"...) and who held it.
    /// </summary>
    public interface IContributorEntry : IDeserializable<TidalClient>
    {
        string Type { get; }
        IEnumerable<IArtist> Contributors { get; }
    }

    internal class ContributorEntry : IContributorEntry
    {
        public string Type { get; set; }

        [JsonProperty(PropertyName = "contributors")]
        public List<Artist> ContributorsInternal { get; set; }

        public IEnumerable<IArtist> Contributors { get; private set; }

        /// <summary>
        /// An entry without contributors is given an empty list.
        /// </summary>
        public void Deserialize(TidalClient aClient)
        {
            Contributors = (IEnumerable<IArtist>)ContributorsInternal ?? new IArtist[0];
        }
    }
}
