/*
 * Tests that RalvivelObject.LoadFromJson turns a Newtonsoft JSON tree into typed objects. The
 * tests read the objects back through the As… casts and the Is… checks. The first test walks one
 * nested listing down to its tracks, images, actions and radio details. The second shows that
 * entries of an unknown type are left out. The third reads a form's fields and buttons.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Ralvivel.Objects;
using Xunit;

namespace AppTests.RalvivelObjects
{
    public class RalvivelObjectTests
    {
        /// <summary>
        /// The JSON uses single quotes, which JToken.Parse accepts. The listing holds three entries
        /// in order: an album, an artist and a radio. The album carries its own inner content of
        /// two tracks, and the second track has an empty streams array. The 'size' of 3 matches the
        /// number of entries.
        /// </summary>
        private const string kDocument = @"{
            'id': ['dz', 'listing', 'index'], 'title': 'Home', 'url': 'https://cat/index',
            'content': {
                'collection': { 'size': 3, 'limit': 50, 'offset': 0 },
                'pagination': { 'details': { 'url': 'https://cat/index?r=:value:', 'pages': [1] } },
                'entries': [
                    { 'id': ['dz', 'album', '42'], 'title': 'Blue', 'url': 'https://cat/album/42', 'size': 2,
                      'release': '1971-06-22',
                      'images': [ { 'url': 'https://img/s', 'height': 100, 'width': 100 },
                                  { 'url': 'https://img/l', 'height': 500, 'width': 500 } ],
                      'actions': [ { 'id': ['dz', 'action', 'favourite'], 'url': 'https://cat/fav/insert?id=42' } ],
                      'artist': { 'id': ['dz', 'artist', '7'], 'title': 'Joni' },
                      'content': { 'entries': [
                          { 'id': ['dz', 'track', '1'], 'title': 'All I Want', 'duration': 212,
                            'streams': [ { 'url': 'https://s/1' } ] },
                          { 'id': ['dz', 'track', '2'], 'title': 'My Old Man', 'duration': 214, 'streams': [] } ] } },
                    { 'id': ['dz', 'artist', '7'], 'title': 'Joni', 'url': 'https://cat/artist/7' },
                    { 'id': ['dz', 'radio', 'r1'], 'title': 'Jazz FM', 'slogan': 'Smooth',
                      'place': { 'id': ['dz', 'place', 'uk'], 'title': 'London' },
                      'language': { 'id': ['dz', 'language', 'en'], 'title': 'English' },
                      'networks': [ { 'id': ['dz', 'network', 'n'], 'name': 'Global', 'description': 'UK' } ],
                      'streams': [] }
                ] } }";

        [Fact]
        public void LoadFromJsonGivesTypedObjects()
        {
            var listing = RalvivelObject.LoadFromJson(JToken.Parse(kDocument));

            Assert.True(listing.IsRootListing());
            var content = listing.AsBrowsable().BrowseContent;
            Assert.True(content.CanPage);
            Assert.Equal(3u, content.CollectionDetails.Size);
            Assert.Equal("https://cat/index?r=:value:", content.Pagination.Details.BaseUrl);
            // Entries keep document order, and each expected type matches the middle element of
            // that entry's id.
            Assert.Equal(new[] { ERalvivelObjectType.Album, ERalvivelObjectType.Artist, ERalvivelObjectType.Radio },
                         content.Entries.Select(x => x.Type));

            var album = content.Entries[0].AsAlbum();
            // A tuple compares all four values in one assertion. ServiceId and ItemId are the
            // first and third id elements, and NumberOfTracks is the album's 'size' of 2.
            Assert.Equal(("dz", "42", "Blue", 2u), (album.ServiceId, album.ItemId, album.Title, album.NumberOfTracks));
            // The date-only string '1971-06-22' is expected to become midnight of that day.
            Assert.Equal(new DateTime(1971, 6, 22), album.ReleaseDate);
            Assert.Equal(new[] { 100, 500 }, album.Images.Select(x => x.Height));
            Assert.Equal("Joni", album.Artist.Title);
            // The action's id ends in 'favourite', so only the favourite check holds.
            Assert.True(album.Actions.Single().IsFavouriteAction());
            Assert.False(album.Actions.Single().IsUnfavouriteAction());
            // Assert.Same needs one shared instance, not two separate reads of the inner content.
            Assert.Same(album.Tracks, album.BrowseContent);
            var tracks = album.Tracks.Entries.Select(x => x.AsTrack()).ToList();
            Assert.Equal(new[] { "All I Want", "My Old Man" }, tracks.Select(x => x.Title));
            Assert.Equal(212, tracks[0].Duration);
            Assert.Equal("https://s/1", tracks[0].Streams.Single().Url);
            // An empty streams array must give an empty collection, because Assert.Empty fails on
            // null.
            Assert.Empty(tracks[1].Streams);
            // The album's inner content has neither collection nor pagination, unlike the root,
            // which the test expects to page.
            Assert.False(album.Tracks.CanPage);

            Assert.Equal("https://cat/artist/7", content.Entries[1].AsArtist().Url);
            // The artist entry has no content in the document, yet it counts as browsable. The
            // radio further down does not, so the expected result follows the type.
            Assert.True(content.Entries[1].IsBrowsable());

            var radio = content.Entries[2].AsRadio();
            Assert.Equal(("Jazz FM", "Smooth", "London", "English"), (radio.Title, radio.Slogan, radio.Place.Title, radio.Language.Title));
            Assert.Equal("Global", radio.Networks.Single().Name);
            Assert.Empty(radio.Streams);
            Assert.False(radio.IsBrowsable());
            // Casting to the wrong type throws instead of giving null.
            Assert.Throws<InvalidCastException>(() => radio.AsAlbum());
        }

        [Fact]
        public void ItemOfUnknownTypeIsLeftOut()
        {
            // An unknown type ('podcast') and an id with a single element both give null rather
            // than an object.
            Assert.Null(RalvivelObject.LoadFromJson(JToken.Parse("{ 'id': ['dz', 'podcast', '9'], 'title': 'P' }")));
            Assert.Null(RalvivelObject.LoadFromJson(JToken.Parse("{ 'id': ['dz'] }")));

            var listing = RalvivelObject.LoadFromJson(JToken.Parse(
                "{ 'id': ['dz', 'listing', 'x'], 'content': { 'entries': [ { 'id': ['dz', 'podcast', '9'] }, { 'id': ['dz', 'genre', 'g'], 'title': 'Jazz' } ] } }"));

            // The podcast entry is dropped from the listing, so Single finds only the genre.
            Assert.Equal("Jazz", listing.AsListing().BrowseContent.Entries.Single().AsGenre().Title);
        }

        [Fact]
        public void FormReadsFieldsAndButtons()
        {
            var form = RalvivelObject.LoadFromJson(JToken.Parse(@"{
                'id': ['dz', 'form', 'login'], 'url': 'https://cat/login',
                'fields': [ { 'id': ['dz', 'field', 'user'], 'type': 'Text', 'required': true, 'options': {} },
                            { 'id': ['dz', 'field', 'p'], 'type': 'select', 'options': { '1': 'Mine', 'new': 'New' } } ],
                'buttons': [ { 'id': ['dz', 'button', 'submit'], 'url': 'https://cat/go' }, { 'type': 'bogus' } ] }"));

            Assert.True(form.IsLoginForm());
            var fields = form.AsForm().FormFields.ToList();
            // 'Text' is matched to EFormFieldType.Text, and ParameterId is the third id element,
            // 'user'. The second field's type 'select' is expected to read as Options.
            Assert.Equal((EFormFieldType.Text, "user", true), (fields[0].Type, fields[0].ParameterId, fields[0].Required));
            Assert.Equal(EFormFieldType.Options, fields[1].Type);
            // Option keys stay strings, so '1' and 'new' are both looked up by text.
            Assert.Equal("New", fields[1].Options["new"]);
            // The second button has no id and an unknown type. It is kept as Unknown rather than
            // dropped, unlike unknown listing entries.
            Assert.Equal(new[] { EFormButtonType.Submit, EFormButtonType.Unknown }, form.AsForm().FormButtons.Select(x => x.Type));
        }
    }
}
