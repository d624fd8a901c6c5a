/*
 * Turns a room's current playback info into an artwork reference for binding. It returns null when
 * metadata is absent or disabled, a logo key when requested for one channel type, or an image URI
 * from the metadata. With no artwork tag, it returns a resource key chosen from the channel type
 * and a normalised input name. The converter parameter is read two ways: one specific string
 * requests the logo swap, and a bool or bool-parsable string requests the high-resolution URI.
 */
using System;
using System.Globalization;
using MvvmCross.Platform;
using MvvmCross.Platform.Converters;
using CyreTro.Os.App;
using System.Text.RegularExpressions;

namespace Kazoo.Core.ValueConverters
{
    public class RoomInfoArtworkValueConverter : MvxValueConverter<IRoomInfo, string>
    {
        protected override string Convert(IRoomInfo roomInfo, Type targetType, object parameter, CultureInfo culture)
        {
            if (roomInfo == null || roomInfo.Metadata == null || !roomInfo.Metadata.Enabled)
            {
                return null;
            }

            // The swap applies only when the parameter is exactly this lower-case string, and it
            // takes priority over any artwork in the metadata.
            var isSpotifyAndShouldReplace = parameter is string && (string) parameter == "replacespotifyartworkwithlogo";
            if (roomInfo.Channel?.Type == "Spotify" && isSpotifyAndShouldReplace)
            {
                return "spotify";
            }

            var tags = Mvx.Resolve<IModel>().TagManager;
            var artwork = roomInfo.Metadata.Metadata[tags.Audio.Artwork];

            if (artwork == null)
            {
                // Room item summary does not contain an artwork image, so check input type

                if (roomInfo.Channel != null && roomInfo.Channel.Enabled)
                {
                    if (roomInfo.Channel.Type == "Analog" || roomInfo.Channel.Type == "Digital" || roomInfo.Channel.Type == "Hdmi")
                    {
                        if (!string.IsNullOrEmpty(roomInfo.Channel.Name))
                        {
                            // Lower-casing, then stripping every character that is not a letter or
                            // digit, makes names compare in a compact form; for example, "Front
                            // Aux" becomes "frontaux" and "Analog 1" becomes "analog1", which
                            // matches the analog test. Tests run in order, so a name containing
                            // two keywords maps to the first one.
                            var regex = new Regex("[^a-zA-Z0-9]*", RegexOptions.IgnoreCase);
                            var lowercaseName = regex.Replace(roomInfo.Channel.Name.ToLowerInvariant(), string.Empty);

                            if (lowercaseName.Contains("spdif"))
                            {
                                return "input_type_spdif";
                            }
                            else if (lowercaseName.Contains("analog") || lowercaseName.Contains("phono"))
                            {
                                return "input_type_analog_rca";
                            }
                            else if (lowercaseName.Contains("tos"))
                            {
                                return "input_type_tos";
                            }
                            else if (lowercaseName.Contains("hdmi"))
                            {
                                return "input_type_hdmi";
                            }
                            else if (lowercaseName.Contains("balanced"))
                            {
                                return "input_type_analog_balanced";
                            }
                            else if (lowercaseName == "frontaux")
                            {
                                return "input_type_analog_3point5mm";
                            }
                        }

                        // Reached for these three channel types when the name is empty or matches
                        // no test.
                        return "input_type_default";
                    }
                    else if (roomInfo.Channel.Type == "Receiver")
                    {
                        // Songcast
                        return "songcast";
                    }
                    else if (roomInfo.Channel.Type == "Disc")
                    {
                        // CD player
                        return "input_type_default";
                    }
                }

                // An empty string, not null, marks a room that has enabled metadata but no artwork
                // and no recognised channel.
                return string.Empty;

            }

            // A bool parameter is used as it is; a string is parsed, and any unparsable string,
            // including the logo-swap request, leaves this false.
            var isHighResArtwork = false;
            if (parameter != null)
            {
                if(parameter is bool)
                {
                    isHighResArtwork = (bool)parameter;
                }
                else if (parameter is string)
                {
                    bool.TryParse((string)parameter, out isHighResArtwork);
                }
            }
                
            if(isHighResArtwork)
            {
                // The tag manager works from the whole metadata set here, instead of this method
                // returning the artwork tag's own value.
                return tags.GetHighResArtworkUri(roomInfo.Metadata.Metadata);
            }

            return artwork.Value;
        }
    }
}
