/*
 * Extension helpers that classify a media item by the first entries of its Type tag list or by the
 * text of its Audio.Uri tag. They also pick artwork URIs, or an input icon name, from metadata.
 * Artwork lookup prefers Audio.Artwork over Container.Artwork and skips empty values through
 * GetNonEmptyTagValues. The tab helpers decide from the number of type tags. IsExpandable,
 * IsTidalGenreTab and ShouldAutoSelectFirstItem build on one another.
 */
using System;
using System.Linq;
using CyreTro.Os.App;

namespace Kazoo.Core
{
    public static class TagManagerExtensions
    {
        /// <summary>
        /// Tidal, Qobuz and Deezer items that carry an Audio.Artwork tag return that tag's last
        /// value directly. Any other item with artwork gets its first non-empty artwork URI passed
        /// through CoreHelper.AppendSize. With no artwork at all, the result is the empty string.
        /// </summary>
        public static String GetHighResArtworkUri(this ITagManager aTagManager, IMediaMetadata aMediaMetadata)
        {
            var isTidalMetadata = aTagManager.IsTidal(aMediaMetadata);
            var isQobuzMetadata = aTagManager.IsQobuz(aMediaMetadata);
            var isDeezerMetadata = aTagManager.IsDeezer(aMediaMetadata);

            if ((isTidalMetadata ||
                isQobuzMetadata ||
                isDeezerMetadata) &&
                aMediaMetadata[aTagManager.Audio.Artwork] != null)
            {
                // Values are not filtered for empties on this path. An empty value list yields
                // null instead of the empty string.
                return aMediaMetadata[aTagManager.Audio.Artwork].Values.LastOrDefault();
            }

            if (aTagManager.HasArtwork(aMediaMetadata))
            {
                // AppendSize receives 0u and false here. The URI comes from GetArtworkUri, so it
                // is never empty on this branch.
                return CoreHelper.AppendSize(aTagManager.GetArtworkUri(aMediaMetadata), 0u, false);
            }

            return string.Empty;
        }

        /// <summary>
        /// Maps the systemName query parameter of an absolute URI to an icon name. The name is
        /// lower-cased, and the first matching branch wins. A URI without systemName, or with a
        /// name that matches no branch, gives input_type_default.
        /// </summary>
        public static string GetExternalInputImageName(this ITagManager tagManager, string uri)
        {
            var inputTypeImage = "input_type_default";
            // The Uri constructor throws for a null or relative string, so callers must pass an
            // absolute URI.
            var artworkUri = new Uri(uri);
            // The leading '?' and any spaces are stripped so that ParseQuery receives only the
            // key=value pairs.
            var dict = Lri.ParseQuery(artworkUri.Query.TrimStart('?', ' '));

            if (dict.ContainsKey("systemName"))
            {
                var systemName = dict["systemName"].ToLowerInvariant();

                // Order matters. For example, "Analog Balanced" lower-cases to "analog balanced",
                // hits the analog test first and yields input_type_analog_rca, never the balanced
                // icon.
                if (systemName.Contains("spdif"))
                {
                    inputTypeImage = "input_type_spdif";
                }
                else if (systemName.Contains("analog") || systemName.Contains("phono"))
                {
                    inputTypeImage = "input_type_analog_rca";
                }
                else if (systemName.Contains("tos"))
                {
                    inputTypeImage = "input_type_tos";
                }
                else if (systemName.Contains("hdmi"))
                {
                    inputTypeImage = "input_type_hdmi";
                }
                else if (systemName.Contains("balanced"))
                {
                    inputTypeImage = "input_type_analog_balanced";
                }
                else if (systemName == "front aux")
                {
                    inputTypeImage = "input_type_analog_3point5mm";
                }
            }

            return inputTypeImage;
        }

        public static string GetExternalInputImageName(this ITagManager tagManager, IMediaMetadata metadata)
        {
            var inputTypeImage = "input_type_default";
            // Prefers Audio.Artwork and falls back to Container.Artwork. Only the tag's single
            // Value is used, not its full list.
            var artwork = metadata[tagManager.Audio.Artwork] ?? metadata[tagManager.Container.Artwork];
            if (artwork != null)
            {
                return GetExternalInputImageName(tagManager, artwork.Value);
            }

            return inputTypeImage;
        }

        public static Boolean IsAlbum(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            // True only when the first type tag is Audio.Album or Audio.AlbumTitle. A null datum
            // or an empty type list gives false.
            return aMediaDatum != null && aMediaDatum.Type.Any() &&
                (aMediaDatum.Type.ElementAt(0) == aTagManager.Audio.Album || aMediaDatum.Type.ElementAt(0) == aTagManager.Audio.AlbumTitle);
        }

        /// <summary>
        /// A datum is pinnable only if its Pins.Mode, Pins.Type and Pins.Uri tags all exist with
        /// non-empty values. The null-conditional reads turn a missing tag into a false result.
        /// </summary>
        public static bool CanPin(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            if (aMediaDatum != null)
            {
                if (!string.IsNullOrEmpty(aMediaDatum[aTagManager.Pins.Mode]?.Value))
                {
                    if (!string.IsNullOrEmpty(aMediaDatum[aTagManager.Pins.Type]?.Value))
                    {
                        return !string.IsNullOrEmpty(aMediaDatum[aTagManager.Pins.Uri]?.Value);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// An empty type list counts as a track. The datum must not be null, because Type is read
        /// without a check.
        /// </summary>
        public static Boolean IsTrack(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            // track has no container
            return aMediaDatum.Type.Any() == false;
        }

        public static Boolean IsPlaylist(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            // The first type tag may be any of three playlist tags: Audio.Playlist,
            // Playlist.Playlist or Playlist.PlaylistTitle.
            return aMediaDatum != null && aMediaDatum.Type.Any() && 
                (aMediaDatum.Type.ElementAt(0) == aTagManager.Audio.Playlist || aMediaDatum.Type.ElementAt(0) == aTagManager.Playlist.Playlist ||
                    aMediaDatum.Type.ElementAt(0) == aTagManager.Playlist.PlaylistTitle);
        }

        public static Boolean IsContainer(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            // For a non-null datum this is the opposite of IsTrack: any type tag at all makes it a
            // container.
            return aMediaDatum != null && aMediaDatum.Type.Any();
        }

        public static Boolean IsArtist(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            return aMediaDatum != null && aMediaDatum.Type.Any() && 
                aMediaDatum.Type.ElementAt(0) == aTagManager.Audio.Artist;
        }

        public static Boolean IsComposer(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            return aMediaDatum != null && aMediaDatum.Type.Any() && 
                aMediaDatum.Type.ElementAt(0) == aTagManager.Audio.Composer;
        }

        public static Boolean IsPlaylistFolderContainer(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            return aMediaDatum != null && aMediaDatum.Type.Any() && 
                aMediaDatum.Type.ElementAt(0) == aTagManager.Container.Description;
        }

        public static bool IsArtworkContainer(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            // Requires a Container.Artwork tag and at least two type tags. Then either the first
            // two tags are Container.Title followed by Playlist.Playlist, or the first tag is
            // System.Folder. A lone System.Folder tag therefore fails the count check.
            return aMediaDatum != null &&
                aMediaDatum[aTagManager.Container.Artwork] != null &&
                aMediaDatum.Type.Count() > 1 && (
                    (aMediaDatum.Type.ElementAt(0) == aTagManager.Container.Title && aMediaDatum.Type.ElementAt(1) == aTagManager.Playlist.Playlist) ||
                    aMediaDatum.Type.ElementAt(0) == aTagManager.System.Folder);
        }

        public static bool HasArtwork(this ITagManager aTagManager, IMediaMetadata aMediaMetadata)
        {
            return !string.IsNullOrEmpty(aTagManager.GetArtworkUri(aMediaMetadata));
        }

        public static string GetArtworkUri(this ITagManager aTagManager, IMediaMetadata aMediaMetadata)
        {
            // Returns the first non-empty Audio.Artwork value, otherwise the first non-empty
            // Container.Artwork value, otherwise the empty string.
            var artworkUris = aMediaMetadata.GetNonEmptyTagValues(aTagManager.Audio.Artwork);
            if (artworkUris.Any())
            {
                return artworkUris.First();
            }

            artworkUris = aMediaMetadata.GetNonEmptyTagValues(aTagManager.Container.Artwork);
            if (artworkUris.Any())
            {
                return artworkUris.First();
            }

            return string.Empty;
        }

        public static System.Collections.Generic.IEnumerable<string> GetNonEmptyTagValues(this IMediaMetadata aMediaMetadata, ITag aTag)
        {
            // Null metadata or a missing tag gives an empty sequence instead of a null. The filter
            // below is lazy and runs only when the result is enumerated.
            if (aMediaMetadata == null || aMediaMetadata[aTag] == null)
            {
                return Enumerable.Empty<string>();
            }

            return aMediaMetadata[aTag].Values.Where(v => !string.IsNullOrEmpty(v));
        }

        public static bool IsStation(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            return aMediaDatum != null &&
                aMediaDatum.Type.Any() && aMediaDatum.Type.ElementAt(0) == aTagManager.Radio.Station;
        }

        public static bool IsEpisode(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            return aMediaDatum != null &&
                aMediaDatum.Type.Any() && aMediaDatum.Type.ElementAt(0) == aTagManager.Audio.Episode;
        }

        public static bool IsMix(this ITagManager tagManager, IMediaDatum mediaDatum)
        {
            return mediaDatum != null &&
                mediaDatum.Type.Any() && mediaDatum.Type.ElementAt(0) == tagManager.Audio.Mix;
        }

        public static bool IsShow(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            return aMediaDatum != null &&
                aMediaDatum.Type.Any() && aMediaDatum.Type.ElementAt(0) == aTagManager.Radio.Show;
        }

        public static bool IsTidalOrQobuz(this ITagManager aTagManager, IMediaMetadata aMetadata)
        {
            return aMetadata != null && (IsTidal(aTagManager, aMetadata) || IsQobuz(aTagManager, aMetadata));
        }

        public static bool IsSpotify(this ITagManager aTagManager, IMediaMetadata aMetadata)
        {
            return aMetadata != null && aMetadata[aTagManager.Audio.Uri] != null &&
                aMetadata[aTagManager.Audio.Uri].Value.StartsWith("spotify://");
        }

        public static bool IsTidal(this ITagManager aTagManager, IMediaMetadata aMetadata)
        {
            return aMetadata != null && aMetadata[aTagManager.Audio.Uri] != null &&
                aMetadata[aTagManager.Audio.Uri].Value.StartsWith("tidal://");
        }

        public static bool IsQobuz(this ITagManager aTagManager, IMediaMetadata aMetadata)
        {
            return aMetadata != null && aMetadata[aTagManager.Audio.Uri] != null &&
                aMetadata[aTagManager.Audio.Uri].Value.StartsWith("qobuz://");
        }

        public static bool IsTuneIn(this ITagManager aTagManager, IMediaMetadata aMetadata)
        {
            // TuneIn and Calm Radio are detected by a host substring anywhere in the URI, not by a
            // scheme prefix.
            return aMetadata != null && aMetadata[aTagManager.Audio.Uri] != null &&
                aMetadata[aTagManager.Audio.Uri].Value.Contains("opml.radiotime.com");
        }

        public static bool IsCalmRadio(this ITagManager aTagManager, IMediaMetadata aMetadata)
        {
            return aMetadata != null && aMetadata[aTagManager.Audio.Uri] != null &&
                aMetadata[aTagManager.Audio.Uri].Value.Contains("calmradio.com");
        }

        public static bool IsDeezer(this ITagManager aTagManager, IMediaMetadata aMetadata)
        {
            return aMetadata != null && aMetadata[aTagManager.Audio.Uri] != null &&
                aMetadata[aTagManager.Audio.Uri].Value.StartsWith("deezer://");
        }

        /// <summary>
        /// Deezer is currently the only service classed as Ralvivel.
        /// </summary>
        public static bool IsRalvivel(this ITagManager aTagManager, IMediaMetadata aMetadata)
        {
            return aTagManager.IsDeezer(aMetadata);
        }

        /// <summary>
        /// Expandable means more than two type tags, or exactly two with System.Folder second. For
        /// example, three tags gives true, [A, Folder] gives true and [A, B] gives false.
        /// </summary>
        public static bool IsExpandable(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            if (aMediaDatum == null)
            {
                return false;
            }

            var typeTags = aMediaDatum.Type;

            if (typeTags == null)
            {
                return false;
            }

            return typeTags.Count() > 2 || aTagManager.IsTidalGenreTab(aMediaDatum);
        }

        /// <summary>
        /// This is the inverse of IsExpandable, except that a null datum or a null Type list gives
        /// false here rather than true.
        /// </summary>
        public static bool ShouldAutoSelectFirstItem(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            if (aMediaDatum == null)
            {
                return false;
            }

            var typeTags = aMediaDatum.Type;

            if (typeTags == null)
            {
                return false;
            }

            return !aTagManager.IsExpandable(aMediaDatum);
        }

        public static bool IsTidalGenreTab(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            if (aMediaDatum == null)
            {
                return false;
            }

            var typeTags = aMediaDatum.Type;

            if (typeTags == null)
            {
                return false;
            }

            // Requires exactly two type tags with System.Folder in the second position. The first
            // tag is not checked.
            return typeTags.Count() == 2 &&
                   typeTags.ElementAt(1) == aTagManager.System.Folder;
        }

        public static bool IsTracksTab(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            if (aMediaDatum == null)
            {
                return false;
            }

            var typeTags = aMediaDatum.Type;

            if (typeTags == null)
            {
                return false;
            }

            // Only a single-tag type list qualifies, and that tag must be Container.Title or
            // System.Folder. Longer lists are never a tracks tab.
            if (typeTags.Count() == 1)
            {
                if (typeTags.ElementAt(0) == aTagManager.Container.Title || typeTags.ElementAt(0) == aTagManager.System.Folder)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool IsItunesPlaylistsTab(this ITagManager aTagManager, IMediaDatum aMediaDatum)
        {
            if (aMediaDatum == null)
            {
                return false;
            }

            var typeTags = aMediaDatum.Type;

            if (typeTags == null)
            {
                return false;
            }

            // Requires exactly one type tag, and it must be Audio.Playlist.
            if (typeTags.Count() == 1)
            {
                if (typeTags.ElementAt(0) == aTagManager.Audio.Playlist)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
