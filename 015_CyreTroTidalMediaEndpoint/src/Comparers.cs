/*
 * Orders browse datums for display using numeric tags read through the tag manager. An artist's
 * albums sort by year, newest first, then by title; an album's tracks sort by disc, then by track
 * number. Both comparers share the Number helper, so a missing or non-numeric tag counts as 0,
 * since TryParse leaves its result at 0 when it fails.
 */
using System;
using System.Collections.Generic;
using CyreTro.Os.App;

namespace CyreTro.Tidal.MediaEndpoint
{
    /// <summary>
    /// An artist's albums newest first; albums of one year by title.
    /// </summary>
    public class ArtistAlbumComparer : IComparer<IMediaDatum>
    {
        private readonly ITagManager iTagManager;

        public ArtistAlbumComparer(ITagManager aTagManager)
        {
            iTagManager = aTagManager;
        }

        public int Compare(IMediaDatum x, IMediaDatum y)
        {
            // Comparing y's year with x's puts later years first, so 2021 comes before 2019, and
            // an album with no year (0) comes after all dated ones.
            var year = Number(y, iTagManager.Audio.Year).CompareTo(Number(x, iTagManager.Audio.Year));
            return year != 0 ? year : string.Compare(x[iTagManager.Audio.Title]?.Value, y[iTagManager.Audio.Title]?.Value, StringComparison.CurrentCultureIgnoreCase);
        }

        internal static uint Number(IMediaDatum aDatum, ITag aTag)
        {
            uint.TryParse(aDatum[aTag]?.Value, out var number);
            return number;
        }
    }

    /// <summary>
    /// An album's tracks by disc, then by track number.
    /// </summary>
    public class AlbumTrackComparer : IComparer<IMediaDatum>
    {
        private readonly ITagManager iTagManager;

        public AlbumTrackComparer(ITagManager aTagManager)
        {
            iTagManager = aTagManager;
        }

        public int Compare(IMediaDatum x, IMediaDatum y)
        {
            // Ascending order, so a track with no disc tag (0) sorts ahead of disc 1.
            var disc = ArtistAlbumComparer.Number(x, iTagManager.Audio.Disc).CompareTo(ArtistAlbumComparer.Number(y, iTagManager.Audio.Disc));
            return disc != 0 ? disc : ArtistAlbumComparer.Number(x, iTagManager.Audio.Track).CompareTo(ArtistAlbumComparer.Number(y, iTagManager.Audio.Track));
        }
    }
}
