/*
 * Checks that a MediaDatum comes back unchanged through three JSON paths: TagManager's single and
 * list serializers, and Newtonsoft via MediaDatumJsonConverter on a property. The datum carries an
 * id, the Album type, a title, two artists, and a URI containing an ampersand and quotes, which
 * must survive escaping.
 */
using System.Linq;
using CyreTro.Os.App;
using Newtonsoft.Json;
using Xunit;

namespace AppTests.CyreTroOsApp
{
    public class MediaDatumJsonTests
    {
        /// <summary>
        /// The attribute lets JsonConvert pick up the converter without settings.
        /// </summary>
        public class Holder
        {
            [JsonConverter(typeof(MediaDatumJsonConverter))]
            public IMediaDatum MediaDatum { get; set; }
        }

        [Fact]
        public void DatumSurvivesJsonRoundTrip()
        {
            var tags = new TagManager();
            var datum = new MediaDatum("album/42", tags.Audio.Album);
            datum.Add(tags.Audio.Title, "Blue");
            datum.Add(tags.Audio.Artist, "A");
            // Both artist values are expected back, in this order.
            datum.Add(tags.Audio.Artist, "B", true);
            datum.Add(tags.Audio.Uri, "http://127.0.0.1/x?a=1&b=\"2\"");

            var copies = new[]
            {
                tags.DeserializeDatum(tags.SerializeDatum(datum)),
                tags.DeserializeDatums(tags.SerializeDatums(new[] { datum })).Single(),
                JsonConvert.DeserializeObject<Holder>(JsonConvert.SerializeObject(new Holder { MediaDatum = datum })).MediaDatum,
            };

            foreach (var copy in copies)
            {
                Assert.Equal("album/42", copy.Id);
                // The type is resolved back to the same tag instance held by this TagManager.
                Assert.Same(tags.Audio.Album, copy.Type.Single());
                Assert.Equal("Blue", copy[tags.Audio.Title].Value);
                Assert.Equal(new[] { "A", "B" }, copy[tags.Audio.Artist].Values);
                Assert.Equal(datum[tags.Audio.Uri].Value, copy[tags.Audio.Uri].Value);
                // A tag that was never added reads as null.
                Assert.Null(copy[tags.Audio.Genre]);
                // The key order must also be kept.
                Assert.Equal(datum.Select(e => e.Key), copy.Select(e => e.Key));
            }
        }
    }
}
