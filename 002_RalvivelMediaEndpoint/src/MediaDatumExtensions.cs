/*
 * Extension methods that copy artwork URLs, favourite state, playlist action URLs and pin details
 * onto a MediaDatum, using tags from the tag manager. Each method returns without adding anything
 * when its input is missing: a null image sequence, null actions, or an empty item URL or device
 * id. They share no state and can be called in any order.
 */
using System.Collections.Generic;
using System.Linq;
using Ralvivel.Objects;
using CyreTro.Os.App;
using CyreTro.Os.App.Pins;

namespace Ralvivel.MediaEndpoint
{
    internal static class MediaDatumExtensions
    {
        public static void AddImageUrls(this MediaDatum datum, ITag artworkTag, IEnumerable<IImage> images, int minSize) {
            if (images != null) {
                // Images are added smallest height first, so the datum's artwork entries run in
                // ascending size; OrderBy is stable, so equal heights keep their source order.
                foreach (IImage i in images.OrderBy(x => x.Height)) {
                    // Both dimensions must strictly exceed minSize: with minSize 100, a 100x300
                    // image is skipped.
                    if (i.Height > minSize && i.Width > minSize) {
                        datum.Add(artworkTag, i.Url, false);
                    }
                }
            }
        }

        public static void AddFavouritingInformation(this MediaDatum datum, ITagManager tagManager, IEnumerable<IAction> actions) {
            bool setFavourite = false;
            bool favourited = false;
            string favouritingUrl = string.Empty;
            if (actions == null) { return; }
            // Only the first favourite or unfavourite action found counts, because the loop breaks
            // on it.
            foreach (IAction action in actions) {
                if (action.IsFavouriteAction()) {
                    setFavourite = true;
                    // A favourite action records Favourited as false, while an unfavourite action
                    // records true; either way that action's URL goes under the favourites browse
                    // tag.
                    favourited = false;
                    favouritingUrl = action.Url;
                    break;
                }
                if (action.IsUnfavouriteAction()) {
                    setFavourite = true;
                    favourited = true;
                    favouritingUrl = action.Url;
                    break;
                }
            }
            // When neither kind of action is present, no favourite tags are added at all.
            if (setFavourite) {
                datum.Add(tagManager.Audio.Favourited, favourited.ToString(), false);
                datum.Add(tagManager.Browse.Favourites, favouritingUrl, false);
            }
        }

        public static void AddPlaylistManagementInformation(this MediaDatum datum, ITagManager tagManager, IEnumerable<IAction> actions) {
            if (actions == null) { return; }
            // Each action adds its URL under the first capability it matches, checked in add,
            // remove, delete order, so several entries of one kind can appear.
            foreach (IAction action in actions) {
                if (action.CanAddToPlaylist()) {
                    datum.Add(tagManager.Playlist.AddTo, action.Url, false);
                } else if (action.CanRemoveFromPlaylist()) {
                    datum.Add(tagManager.Playlist.RemoveFrom, action.Url, false);
                } else if (action.CanDeletePlaylist()) {
                    datum.Add(tagManager.Playlist.Delete, action.Url, false);
                }
            }
        }

        public static void AddPinInformation(this MediaDatum datum, ITagManager tagManager, EPinType pinType, string pinMode, string itemUrl, string deviceId) {
            if (string.IsNullOrEmpty(itemUrl) || string.IsNullOrEmpty(deviceId)) { return; }

            // The item URL and device id are passed to BuildPinUri under the keys url and
            // deviceId, together with the mode and type.
            Dictionary<string, string> variables = new Dictionary<string, string> {
                { "url", itemUrl },
                { "deviceId", deviceId }
            };
            string pinUri = PinHelpers.BuildPinUri(pinMode, pinType, variables);

            // Mode, type string and built URI are added together, so this method gives a datum
            // either all three pin tags or none.
            datum.Add(tagManager.Pins.Mode, pinMode, false);
            datum.Add(tagManager.Pins.Type, pinType.ToTypeString(), false);
            datum.Add(tagManager.Pins.Uri, pinUri, false);
        }
    }
}
