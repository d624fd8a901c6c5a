/*
 * Converters that each create their own TagManager and read tag values from media metadata to
 * produce display strings, visibility flags and a quality grade. Null metadata gives null, empty
 * text, or Unknown quality rather than an exception. Numeric tags are parsed with TryParse, so
 * text that cannot be parsed falls back to no value or to zero. The quality grade combines codec,
 * weight, sample rate and bit depth, and the artist text can be compared against an album artist
 * taken from the binding parameter.
 */
using System;
using System.Globalization;
using MvvmCross.Platform.Converters;

using CyreTro.Os.App;

namespace Kazoo.Core.ValueConverters
{
    public class MediaMetadataArtworkValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        readonly TagManager tm = new TagManager();

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            // Track artwork wins over container artwork. When neither is present, a playlist
            // folder container gets the special folder URI and anything else gets null.
            var key = value[tm.Audio.Artwork] ?? value[tm.Container.Artwork];
            if (key != null)
                return key.Value;

            if (value is IMediaDatum && tm.IsPlaylistFolderContainer(value as IMediaDatum))
                return SpecialUri.SpecialFolderUri;

            return null;
        }
    }

    /// <summary>
    /// Yields true for null metadata; the converter below gives the opposite result.
    /// </summary>
    public class MediaMetadataHideOnNullValueConverter : MvxValueConverter<IMediaMetadata, bool>
    {
        protected override bool Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            return value == null;
        }
    }

    public class MediaMetadataHideOnNonNullValueConverter : MvxValueConverter<IMediaMetadata, bool>
    {
        protected override bool Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            return value != null;
        }
    }

    public class MediaMetadataBitrateValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        readonly TagManager tm = new TagManager();

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return null;

            // The bitrate tag is treated as bits per second and rounded to kbps, e.g. "320000"
            // gives "320 kbps" and "128500" gives "128 kbps" under float rounding to even; a
            // missing or unparsable value gives null.
            var key = value[tm.Audio.Bitrate];

            if (key != null && key.Value != null)
            {
                uint bitrate = 0;
                if (uint.TryParse(key.Value, out bitrate))
                {
                    return $"{Math.Round(bitrate / 1000f)} kbps";
                }
            }

            return null;
        }
    }

    public class MediaMetadataAlbumArtistValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        readonly TagManager tm = new TagManager();

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            // Only the album artist tag is read, with no fallback to artist.
            var item = value[tm.Audio.AlbumArtist];
            if (item != null)
                return item.Value;

            return string.Empty;
        }
    }

    public class MediaMetadataArtistOrComposerValueConverter : MvxValueConverter<IMediaMetadata, String>
    {
        readonly TagManager tm = new TagManager();

        protected override string Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return string.Empty;

            // Artist falls back to composer.
            var authorKey = value[tm.Audio.Artist] ?? value[tm.Audio.Composer];
            IMediaValue albumArtistKey = null;

            // When the parameter is metadata, the album artist comes from the parameter; otherwise
            // it comes from the item itself.
            if (parameter != null && parameter is IMediaMetadata)
            {
                albumArtistKey = ((IMediaMetadata)parameter)[tm.Audio.AlbumArtist];
            }
            else
            {
                albumArtistKey = value[tm.Audio.AlbumArtist];
            }

            var author = authorKey == null ? string.Empty : authorKey.Value;
            var albumArtist = albumArtistKey == null ? string.Empty : albumArtistKey.Value;

            // The author is hidden when it equals the album artist, e.g. both "X" gives empty
            // text; two missing values also compare equal and give empty text.
            return author == albumArtist ? string.Empty : author;
        }
    }

    /// <summary>
    /// Grades quality. Anything not judged lossless is Low. A lossless item with an unlisted sample
    /// rate or bit depth is Unknown. A lossless item above 44.1 kHz or above 16 bits is High, and
    /// any other lossless item is Medium.
    /// </summary>
    public class MediaMetadataQualityValueConverter : MvxValueConverter<IMediaMetadata, EQuality>
    {
        readonly TagManager tm = new TagManager();

        protected override EQuality Convert(IMediaMetadata value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null)
                return EQuality.EQ_Unknown;

            UInt32 sampleRate = 0;
            string rateStr = string.Empty;

            if (value[tm.Audio.Samplerate] != null)
            {
                rateStr = value[tm.Audio.Samplerate].Value;
            }

            // A missing or unparsable sample rate leaves 0, which the lossless checks below
            // accept.
            UInt32.TryParse(rateStr, out sampleRate);

            UInt32 bitDepth = 0;
            string bitStr = string.Empty;

            if (value[tm.Audio.Bitdepth] != null)
            {
                bitStr = value[tm.Audio.Bitdepth].Value;
            }

            UInt32.TryParse(bitStr, out bitDepth);

            bool lossless = false;
            string weight;

            // Weight only counts when the item has a URI; it matches LOSSLESS in any letter case,
            // or Hi-Res exactly.
            if (value[tm.Audio.Uri] != null)
            {
                if (value[tm.Audio.Weight] != null)
                {
                    weight = value[tm.Audio.Weight].Value;
                    lossless = weight.ToUpperInvariant() == "LOSSLESS" || weight == "Hi-Res";
                }
            }

            if (value[tm.Audio.Codec] != null)
            {
                string lcCodec = value[tm.Audio.Codec].Value;
                // A codec of exactly "flac" or "alac", compared case-sensitively, marks the item
                // lossless regardless of weight; other codecs keep the weight result.
                lossless = (lcCodec == "flac" || lcCodec == "alac") ? true : lossless;
            }

            if (lossless)
            {
                // For lossless items, a sample rate outside 0 and the 44.1 and 48 kHz families
                // gives Unknown.
                switch (sampleRate)
                {
                    case (0):
                    case (44100):
                    case (48000):
                    case (88200):
                    case (96000):
                    case (176400):
                    case (192000):
                        break;
                    default:
                        return EQuality.EQ_Unknown;
                }

                switch (bitDepth)
                {
                    case (0):
                    case (16):
                    case (24):
                        // Examples: 96000 Hz at 16 bit gives High, 44100 at 16 gives Medium, and 0
                        // at 0 (both unknown) also gives Medium.
                        return (sampleRate > 44100 || bitDepth > 16) ? EQuality.EQ_High : EQuality.EQ_Medium;
                    default:
                        return EQuality.EQ_Unknown;
                }
            }
            else
            {
                // Any item not marked lossless is Low, even one with no tags at all.
                return EQuality.EQ_Low;
            }
        }
    }
}
