/*
 * Maps media tags to pin types and turns the pin enums into the lowercase words used in pin URIs.
 * ToPinType and IsPinnableType share one TagManager instance, and ToPinType compares the given tag
 * to that instance's tags with reference equality.
 */
using System.Collections.Generic;

namespace CyreTro.Os.App.Pins
{
    public static class PinTagExtensions
    {
        private static ITagManager tagManager = new TagManager();

        /// <summary>
        /// Holds the same nine tags that ToPinType recognises; membership uses the tags' Equals and
        /// GetHashCode rather than the reference comparison ToPinType makes.
        /// </summary>
        private static readonly HashSet<ITag> pinnableItems = new HashSet<ITag>()
        {
            tagManager.Audio.Album,
            tagManager.Audio.AlbumTitle,
            tagManager.Audio.Artist,
            tagManager.Audio.Composer,
            tagManager.Audio.Playlist,
            tagManager.Playlist.Playlist,
            tagManager.Audio.Track,
            tagManager.Audio.Genre,
            tagManager.Audio.Mix
        };

        public static EPinType ToPinType(this ITag typeTag)
        {
            // Album titles share the Album type, composers share the Artist type, and both
            // playlist tags share the Playlist type.
            if (typeTag == tagManager.Audio.Album || typeTag == tagManager.Audio.AlbumTitle)
                return EPinType.Album;
            if (typeTag == tagManager.Audio.Artist || typeTag == tagManager.Audio.Composer)
                return EPinType.Artist;
            if (typeTag == tagManager.Playlist.Playlist || typeTag == tagManager.Audio.Playlist)
                return EPinType.Playlist;
            if (typeTag == tagManager.Audio.Track)
                return EPinType.Track;
            if (typeTag == tagManager.Audio.Genre)
                return EPinType.Genre;
            if (typeTag == tagManager.Audio.Mix)
                return EPinType.Mix;

            // If execution continues past the assert, an unrecognised tag maps to Artist.
            Do.Assert(false, "Invalid typeTag given to convert to PinType");

            return EPinType.Artist;
        }

        public static bool IsPinnableType(this ITag typeTag)
        {
            return pinnableItems.Contains(typeTag);
        }
    }

    public static class PinExtensions
    {
        public static string ToTypeString(this EPinType pinType){
            // ToLowerInvariant gives the same text under any culture, e.g. EPinType.Track becomes
            // "track", which PinHelpers.BuildUri compares against to choose its id key.
            return pinType.ToString().ToLowerInvariant();
        }

        public static string ToModeString(this EPinMode pinMode){
            return pinMode.ToString().ToLowerInvariant();
        }

        public static string ToResponseTypeString(this EPinResponseType pinResponseType){
            return pinResponseType.ToString().ToLowerInvariant();
        }
    }
}
