/*
 * Turns objects fetched from the service into browse-tree media data. CreateContainer switches on
 * the object's type and hands it to one typed builder. Each builder asks the browse-tree support
 * for an empty datum of the right kind, then adds title, artwork, link, favouriting and pin tags
 * as the object allows. Playable items also get a play URI, built by one of the private URI
 * helpers from the service id, an item id or URL, and the device id given at construction. The
 * factory keeps no state besides its constructor arguments.
 */
using System.Collections.Generic;
using System.Linq;
using CyreTro.MediaEndpoint.Support;
using CyreTro.Os.App;
using Ralvivel.Objects;

namespace Ralvivel.MediaEndpoint
{
    internal class RalvivelMediaDatumFactory
    {
        /// <summary>
        /// Passed as the size cutoff to every AddImageUrls call in this factory.
        /// </summary>
        private const int kMinArtworkSizeCutoff = 128;

        private readonly string deviceId;
        private readonly ITagManager tagManager;
        /// <summary>
        /// When true, this suppresses pins only for listings, directories and genres. Programs,
        /// tracks, albums, playlists, artists and radios still get pins whenever their Url is
        /// non-empty.
        /// </summary>
        private readonly bool disableContainerPins;
        private readonly IBrowseTreeSupport browseTreeSupport;

        public RalvivelMediaDatumFactory(ITagManager tagManager, string deviceId, IBrowseTreeSupport browseTreeSupport, bool disableContainerPins)
        {
            this.deviceId = deviceId;
            this.tagManager = tagManager;
            this.browseTreeSupport = browseTreeSupport;
            this.disableContainerPins = disableContainerPins;
        }

        /// <summary>
        /// index matters only for tracks, where it becomes the track number. Filter, Language and
        /// Place share the generic builder, and any other type falls through to
        /// CreateUnknownContainer.
        /// </summary>
        public IMediaDatum CreateContainer(Ralvivel.Objects.IRalvivelObject obj, int index)
        {
            switch (obj.Type)
            {
                case Ralvivel.Objects.ERalvivelObjectType.Listing:
                    return this.CreateContainerFromListing(obj.AsListing());

                case Ralvivel.Objects.ERalvivelObjectType.Directory:
                    return this.CreateContainerFromDirectory(obj.AsDirectory());

                case Ralvivel.Objects.ERalvivelObjectType.Program:
                    return this.CreateProgram(obj.AsProgram());

                case Ralvivel.Objects.ERalvivelObjectType.Track:
                    return this.CreateTrack(obj.AsTrack(), index);

                case Ralvivel.Objects.ERalvivelObjectType.Album:
                    return this.CreateAlbum(obj.AsAlbum());

                case Ralvivel.Objects.ERalvivelObjectType.Playlist:
                    return this.CreatePlaylist(obj.AsPlaylist());

                case Ralvivel.Objects.ERalvivelObjectType.Artist:
                    return this.CreateArtist(obj.AsArtist());

                case Ralvivel.Objects.ERalvivelObjectType.Genre:
                    return this.CreateGenre(obj.AsGenre());

                case Ralvivel.Objects.ERalvivelObjectType.Radio:
                    return this.CreateRadio(obj.AsRadio());

                case Ralvivel.Objects.ERalvivelObjectType.Filter:
                    return this.CreateContainerFromGenericItem(obj.AsFilter());

                case Ralvivel.Objects.ERalvivelObjectType.Language:
                    return this.CreateContainerFromGenericItem(obj.AsLanguage());

                case Ralvivel.Objects.ERalvivelObjectType.Place:
                    return this.CreateContainerFromGenericItem(obj.AsPlace());

                default:
                    return this.CreateUnknownContainer(obj);
            }
        }

        /// <summary>
        /// Adds only a title and a link, with no artwork, favouriting or pin tags.
        /// </summary>
        public IMediaDatum CreateContainerFromGenericItem(Ralvivel.Objects.IGenericContainerItem item)
        {
            var datum = this.browseTreeSupport.CreateContainer(null, item.ServiceId, item.ItemId, this.tagManager.Container.Title);

            datum.Add(this.tagManager.Container.Title, item.Title);
            datum.Add(this.tagManager.Browse.Link, item.Url);

            return datum;
        }

        /// <summary>
        /// The title goes into the container title tag, which is also passed to CreateContainer.
        /// </summary>
        public IMediaDatum CreateContainerFromListing(Ralvivel.Objects.IListing listing)
        {
            var datum = this.browseTreeSupport.CreateContainer(null, listing.ServiceId, listing.ItemId, this.tagManager.Container.Title);

            datum.Add(this.tagManager.Container.Title, listing.Title);
            datum.AddImageUrls(this.tagManager.Container.Artwork, listing.Images, kMinArtworkSizeCutoff);
            datum.Add(this.tagManager.Browse.Link, listing.Url);

            // A pin needs a non-empty URL and is skipped entirely when container pins are
            // disabled.
            if (!this.disableContainerPins && !string.IsNullOrEmpty(listing.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaRadioStationList, listing.ServiceId, listing.Url, this.deviceId);
            }

            return datum;
        }

        /// <summary>
        /// Builds the same tags as CreateContainerFromListing, taken from a directory.
        /// </summary>
        public IMediaDatum CreateContainerFromDirectory(Ralvivel.Objects.IDirectory directory)
        {
            var datum = this.browseTreeSupport.CreateContainer(null, directory.ServiceId, directory.ItemId, this.tagManager.Container.Title);

            datum.Add(this.tagManager.Container.Title, directory.Title);
            datum.AddImageUrls(this.tagManager.Container.Artwork, directory.Images, kMinArtworkSizeCutoff);
            datum.Add(this.tagManager.Browse.Link, directory.Url);

            if (!this.disableContainerPins && !string.IsNullOrEmpty(directory.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaRadioStationList, directory.ServiceId, directory.Url, this.deviceId);
            }

            return datum;
        }

        /// <summary>
        /// Built as a mix. Its pin, unlike a listing's, ignores disableContainerPins.
        /// </summary>
        public IMediaDatum CreateProgram(Ralvivel.Objects.IProgram program)
        {
            var datum = this.browseTreeSupport.CreateMix(null, program.ItemId);

            datum.Add(this.tagManager.Container.Title, program.Title);
            datum.AddImageUrls(this.tagManager.Container.Artwork, program.Images, kMinArtworkSizeCutoff);
            datum.AddFavouritingInformation(this.tagManager, program.Actions);
            // Unlike tracks and radios, a program is played by its catalogue URL, not its id. The
            // URI is added even when Url is empty; a null Url adds no URI.
            if (program.Url != null)
            {
                datum.Add(this.tagManager.Audio.Uri, CreateMixUrlV1(program.ServiceId, program.Url, this.deviceId));
            }

            if (!string.IsNullOrEmpty(program.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaAudiobook, program.ServiceId, program.Url, this.deviceId);
            }

            return datum;
        }

        /// <summary>
        /// The title is the service id, type and item id joined with dashes; for example, service
        /// "s", type X and item "7" give "s-X-7", where X is the enum's ToString.
        /// </summary>
        public IMediaDatum CreateUnknownContainer(Ralvivel.Objects.IRalvivelObject obj)
        {
            var datum = this.browseTreeSupport.CreateContainer(null, obj.ServiceId, obj.ItemId, this.tagManager.Container.Title);

            datum.Add(this.tagManager.Container.Title, string.Join("-", obj.ServiceId, obj.Type, obj.ItemId));

            return datum;
        }

        /// <summary>
        /// CreateContainer is called here without a title tag, unlike the other container builders,
        /// and the title goes into the audio title tag.
        /// </summary>
        public IMediaDatum CreateTrack(Ralvivel.Objects.ITrack track, int index)
        {
            var datum = this.browseTreeSupport.CreateContainer(null, track.ServiceId, track.ItemId);

            datum.Add(this.tagManager.Audio.Title, track.Title);

            // The album title is written to both album tags; a null album or an empty title adds
            // neither.
            if (!string.IsNullOrEmpty(track.Album?.Title))
            {
                datum.Add(this.tagManager.Audio.Album, track.Album.Title);
                datum.Add(this.tagManager.Audio.AlbumTitle, track.Album.Title);
            }

            if (!string.IsNullOrEmpty(track.Artist?.Title))
            {
                datum.Add(this.tagManager.Audio.Artist, track.Artist.Title);
            }

            // index is zero-based, so index 0 gives track number "1".
            datum.Add(this.tagManager.Audio.Track, (index + 1).ToString());

            // Null image lists become empty lists so Concat never receives null; track images come
            // before album images.
            var artworkFromTrack = track.Images ?? new List<Ralvivel.Objects.IImage>(0);
            var artworkFromAlbum = track.Album?.Images ?? new List<Ralvivel.Objects.IImage>(0);
            datum.AddImageUrls(this.tagManager.Audio.Artwork, artworkFromTrack.Concat(artworkFromAlbum), kMinArtworkSizeCutoff);

            datum.Add(this.tagManager.Audio.Duration, track.Duration.ToString());
            // A URI is added only if some stream has a non-empty URL, yet the URI is built from
            // the ids rather than from any stream URL.
            if (track?.Streams?.Any(x => !string.IsNullOrEmpty(x.Url)) == true)
            {
                datum.Add(this.tagManager.Audio.Uri, CreateTrackUriV1(track.ServiceId, track.ItemId, this.deviceId));
            }
            
            datum.AddFavouritingInformation(this.tagManager, track.Actions);
            datum.AddPlaylistManagementInformation(this.tagManager, track.Actions);

            if (!string.IsNullOrEmpty(track.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaSong, track.ServiceId, track.Url, this.deviceId);
            }

            return datum;
        }

        /// <summary>
        /// The title goes into the album title tag rather than a container title.
        /// </summary>
        public IMediaDatum CreateAlbum(Ralvivel.Objects.IAlbum album)
        {
            var datum = this.browseTreeSupport.CreateAlbum(null, album.ItemId);

            datum.Add(this.tagManager.Audio.AlbumTitle, album.Title);

            if (!string.IsNullOrEmpty(album.Artist?.Title))
            {
                datum.Add(this.tagManager.Audio.Artist, album.Artist.Title);
            }

            // A non-negative NumberOfTracks wins, even 0. Only a negative value falls back to the
            // track collection size, or 0 if that is missing. For example, -1 with a size of 12
            // gives "12", while 0 gives 0 and no tag.
            var numOfTracks = album.NumberOfTracks >= 0 ? album.NumberOfTracks : album.Tracks?.CollectionDetails?.Size ?? 0;
            if (numOfTracks > 0)
            {
                datum.Add(this.tagManager.Audio.Tracks, numOfTracks.ToString());
            }

            if (album.ReleaseDate != null)
            {
                // Formatted with ToShortDateString, so the text follows the current culture.
                datum.Add(this.tagManager.Audio.Availability, album.ReleaseDate.Value.ToShortDateString());
            }

            datum.AddImageUrls(this.tagManager.Audio.Artwork, album.Images, kMinArtworkSizeCutoff);
            datum.Add(this.tagManager.Browse.Link, album.Url);
            datum.AddFavouritingInformation(this.tagManager, album.Actions);

            if (!string.IsNullOrEmpty(album.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaAlbum, album.ServiceId, album.Url, this.deviceId);
            }

            return datum;
        }

        public IMediaDatum CreatePlaylist(Ralvivel.Objects.IPlaylist playlist)
        {
            var datum = this.browseTreeSupport.CreatePlaylist(null, playlist.ItemId);

            // The title goes into both the playlist title tags.
            datum.Add(this.tagManager.Playlist.Title, playlist.Title);
            datum.Add(this.tagManager.Playlist.PlaylistTitle, playlist.Title);

            // Uses the same count rule as CreateAlbum: a non-negative NumberOfTracks is used as it
            // stands, and a count of 0 adds no tag.
            var numOfTracks = playlist.NumberOfTracks >= 0 ? playlist.NumberOfTracks : playlist.Tracks?.CollectionDetails?.Size ?? 0;
            if (numOfTracks > 0)
            {
                datum.Add(this.tagManager.Playlist.Tracks, numOfTracks.ToString());
            }

            datum.AddImageUrls(this.tagManager.Audio.Artwork, playlist.Images, kMinArtworkSizeCutoff);
            datum.Add(this.tagManager.Browse.Link, playlist.Url);
            datum.AddFavouritingInformation(this.tagManager, playlist.Actions);
            datum.AddPlaylistManagementInformation(this.tagManager, playlist.Actions);
            datum.AddPlaylistManagementInformation(this.tagManager, playlist.Actions);

            if (!string.IsNullOrEmpty(playlist.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaPlaylist, playlist.ServiceId, playlist.Url, this.deviceId);
            }

            return datum;
        }

        /// <summary>
        /// The artist name goes into the artist tag. Unlike the genre pin, this pin ignores
        /// disableContainerPins.
        /// </summary>
        public IMediaDatum CreateArtist(Ralvivel.Objects.IArtist artist)
        {
            var datum = this.browseTreeSupport.CreateArtist(null, artist.ItemId);

            datum.Add(this.tagManager.Audio.Artist, artist.Title);
            datum.AddImageUrls(this.tagManager.Audio.Artwork, artist.Images, kMinArtworkSizeCutoff);
            datum.Add(this.tagManager.Browse.Link, artist.Url);
            datum.AddFavouritingInformation(this.tagManager, artist.Actions);

            if (!string.IsNullOrEmpty(artist.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaArtist, artist.ServiceId, artist.Url, this.deviceId);
            }

            return datum;
        }

        /// <summary>
        /// Built as a plain container with favouriting information. Like listings and directories,
        /// its pin is suppressed by disableContainerPins.
        /// </summary>
        public IMediaDatum CreateGenre(Ralvivel.Objects.IGenre genre)
        {
            var datum = this.browseTreeSupport.CreateContainer(null, genre.ServiceId, genre.ItemId, this.tagManager.Container.Title);

            datum.Add(this.tagManager.Container.Title, genre.Title);
            datum.AddImageUrls(this.tagManager.Container.Artwork, genre.Images, kMinArtworkSizeCutoff);
            datum.Add(this.tagManager.Browse.Link, genre.Url);
            datum.AddFavouritingInformation(this.tagManager, genre.Actions);

            if (!this.disableContainerPins && !string.IsNullOrEmpty(genre.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaStation, genre.ServiceId, genre.Url, this.deviceId);
            }

            return datum;
        }

        /// <summary>
        /// Unlike a track, a radio always gets a play URI at the end, whether or not any stream
        /// exists.
        /// </summary>
        public IMediaDatum CreateRadio(Ralvivel.Objects.IRadio radio)
        {
            var datum = this.browseTreeSupport.CreateRadioStation(null, radio.ItemId);

            datum.Add(this.tagManager.Container.Title, radio.Title);

            if (!string.IsNullOrEmpty(radio.Slogan))
            {
                datum.Add(this.tagManager.Radio.Slogan, radio.Slogan);
            }

            if (!string.IsNullOrEmpty(radio.Description))
            {
                datum.Add(this.tagManager.Audio.Description, radio.Description);
            }

            datum.AddImageUrls(this.tagManager.Container.Artwork, radio.Images, kMinArtworkSizeCutoff);
            datum.Add(this.tagManager.Browse.Link, radio.Url);
            datum.AddFavouritingInformation(this.tagManager, radio.Actions);

            // Place and language are optional; a null object or an empty title adds nothing.
            if (!string.IsNullOrEmpty(radio.Place?.Title))
            {
                datum.Add(this.tagManager.Audio.Location, radio.Place.Title);
            }

            if (!string.IsNullOrEmpty(radio.Language?.Title))
            {
                datum.Add(this.tagManager.Audio.Language, radio.Language.Title);
            }

            // Marked offline only when the stream list exists and is empty; a null list leaves
            // availability unset.
            if (radio.Streams != null && radio.Streams.Count <= 0)
            {
                datum.Add(this.tagManager.Audio.Availability, "Offline");
            }

            if (radio.Networks != null && radio.Networks.Count > 0)
            {
                // Each network adds its own value to the network tag, with name and description
                // separated by two HTML line breaks.
                foreach (var network in radio.Networks)
                {
                    var networkDescription = network.Name + "<br><br>" + network.Description;
                    datum.Add(this.tagManager.Radio.Network, networkDescription);
                }
            }

            if (!string.IsNullOrEmpty(radio.Url))
            {
                datum.AddPinInformation(this.tagManager, CyreTro.Os.App.Pins.EPinType.AmazonAlexaRadioStation, radio.ServiceId, radio.Url, this.deviceId);
            }

            datum.Add(this.tagManager.Audio.Uri, CreateRadioUriV1(radio.ServiceId, radio.ItemId, this.deviceId));
            return datum;
        }

        /// <summary>
        /// The scheme is the service id itself, and only the ids and a fixed version go into the
        /// query.
        /// </summary>
        private static string CreateTrackUriV1(string serviceId, string trackId, string deviceId)
        {
            // Track URI for V1 looks like "ohRalvivelService://track?version=1&trackId=123321&deviceId=123abc"
            return $"{serviceId}://track?version=1&trackId={trackId}&deviceId={deviceId}";
        }

        /// <summary>
        /// Base64 of the UTF-8 bytes of the URL; for example, "ab" becomes "YWI=". Unlike the track
        /// and radio builders, the result has no scheme and no version parameter.
        /// </summary>
        private static string CreateMixUrlV1(string serviceId, string mixUrl, string deviceId)
        {
            var encodedMixUrl = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(mixUrl));
            return $"play?source={serviceId}&mix={encodedMixUrl}&deviceId={deviceId}";
        }

        private static string CreateRadioUriV1(string serviceId, string radioId, string deviceId)
        {
            // Radio URI for V1 looks like "ohRalvivelService://radio?version=1&radioId=1234&deviceId=321bca"
            return $"{serviceId}://radio?version=1&radioId={radioId}&deviceId={deviceId}";
        }
    }
}
