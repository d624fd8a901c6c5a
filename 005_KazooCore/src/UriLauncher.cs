/*
 * Reads the query string of a launch URI and publishes a messenger request for each known key:
 * room, server, select, view and location. Values are percent-decoded. Old tile names and view
 * names are mapped to their current tile names or view model types, and a key that is not present
 * publishes nothing.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using CyreTro.Os.App;

using MvvmCross.Platform;
using MvvmCross.Plugins.Messenger;

namespace Kazoo.Core
{
    class UriLauncher
    {
        static private IDictionary<string, string> kLegacyTileMappings = new Dictionary<string, string>()
            {{"music", "My Music"}, {"playlists", "My Playlists"}};

        static private IDictionary<string, Type> kLegacyViewMappings = new Dictionary<string, Type>()
        {
            {"fullscreenheaderinfo", typeof(NowPlayingFullscreenViewModel)},
        };

        public UriLauncher()
        {
        }

        public void Launch(Uri aUri)
        {
            if(aUri.Query.Length > 0)
            {
                // Substring(1) drops the leading '?'; "?room=Kitchen&select=music" gives room →
                // "Kitchen" and select → "music", a key with no '=' gets an empty value, and in
                // "a=b=c" the value is "b"; repeated keys are kept, and the getters use the first.
                var options = aUri.Query.Substring(1).Split('&').ToLookup(c => c.Split('=').First(), c => Unescape(c.Split('=').ElementAtOrDefault(1)));

                var messenger = Mvx.Resolve<IMvxMessenger>();

                // Requests are published in this order: room, server, tile, view, location.
                string room = GetRoom(options);
                if(room != null)
                {
                    messenger.Publish(new MessageRequestRoomName(this, room));
                }
                string server = GetServer(options);
                if(server != null)
                {
                    messenger.Publish(new MessageRequestMediaServer(this, server));
                }
                string tile = GetTile(options);
                if(tile != null)
                {
                    messenger.Publish(new MessageRequestSelectTile(this, tile));
                }
                Type view = GetView(options);
                if(view != null)
                {
                    messenger.Publish(new MessageRequestViewModel(this, view));
                }
                string location = GetLocation(options);
                if(location != null)
                {
                    messenger.Publish(new MessageRequestBrowseLocation(this, location));
                }
            }
        }

        string Unescape(string aString)
        {
            // A missing or empty value piece becomes the empty string.
            if(string.IsNullOrEmpty(aString))
            {
                return String.Empty;
            }
            else
            {
                // Only percent escapes are decoded; a '+' stays as it is.
                return Uri.UnescapeDataString(aString);
            }
        }

        string GetRoom(ILookup<string, string> aOptions)
        {
            if(aOptions.Contains("room"))
            {
                return aOptions["room"].First();
            }
            else
            {
                return null;
            }
        }

        string GetServer(ILookup<string, string> aOptions)
        {
            if(aOptions.Contains("server"))
            {
                return aOptions["server"].First();
            }
            else
            {
                return null;
            }
        }

        string GetTile(ILookup<string, string> aOptions)
        {
            if(aOptions.Contains("select"))
            {
                string tile = aOptions["select"].First();
                // Old tile names match in any case, so "Music" becomes "My Music"; other values
                // pass through with their case unchanged.
                if(kLegacyTileMappings.ContainsKey(tile.ToLowerInvariant()))
                {
                    tile = kLegacyTileMappings[tile.ToLowerInvariant()];
                }
                return tile;
            }
            else
            {
                return null;
            }
        }

        string GetLocation(ILookup<string, string> aOptions)
        {
            if(aOptions.Contains("location"))
            {
                return aOptions["location"].First();
            }
            else
            {
                return null;
            }
        }

        Type GetView(ILookup<string, string> aOptions)
        {
            if(aOptions.Contains("view"))
            {
                var view = aOptions["view"].First();
                // View names match the mapping case-sensitively; any other name goes to
                // Type.GetType, which returns null for an unknown type, so nothing is published.
                if(kLegacyViewMappings.ContainsKey(view))
                {
                    return kLegacyViewMappings[view];
                }
                else
                {
                    return Type.GetType(view, throwOnError: false);
                }
            }
            else
            {
                return null;
            }
        }
    }
}
