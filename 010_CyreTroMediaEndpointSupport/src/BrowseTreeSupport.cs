using System;
using System.Collections.Generic;
using System.Linq;
using CyreTro.Os.App;

namespace CyreTro.MediaEndpoint.Support
{
    public class BrowseTreeSupport : IBrowseTreeSupport
    {
        /// <summary>
        /// Host part of every URI this instance builds, and the prefix Supports matches on.
        /// </summary>
        private readonly string rootId;
        private readonly ITagManager tagManager;

        public BrowseTreeSupport(
            string rootId,
            ITagManager tagManager)
        {
            this.rootId = rootId;
            this.tagManager = tagManager;
        }

        // It's strange that this class needs to know about audio, radio and playlist defaults, but it makes
        // the rest of the code a lot easier to read.
        public MediaDatum CreatePlaylist(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            return CreateDatum(parentContainer, EDatumType.playlist, IdKeyName(EDatumType.playlist), id, additionalParams, tagManager.Playlist.Playlist);
        }

        public MediaDatum CreateAlbum(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            return CreateDatum(parentContainer, EDatumType.album, IdKeyName(EDatumType.album), id, additionalParams, tagManager.Audio.Album);
        }

        public MediaDatum CreateArtist(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            return CreateDatum(parentContainer, EDatumType.artist, IdKeyName(EDatumType.artist), id, additionalParams, tagManager.Audio.Artist, tagManager.Audio.Album);
        }

        public MediaDatum CreateTrack(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            // Tracks are created with no default tags.
            return CreateDatum(parentContainer, EDatumType.track, IdKeyName(EDatumType.track), id, additionalParams, Array.Empty<ITag>());
        }

        public MediaDatum CreateRadioStation(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            return CreateDatum(parentContainer, EDatumType.radioStation, IdKeyName(EDatumType.radioStation), id, additionalParams, tagManager.Radio.Station);
        }

        public MediaDatum CreateRadioShow(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            return CreateDatum(parentContainer, EDatumType.radioShow, IdKeyName(EDatumType.radioShow), id, additionalParams, tagManager.Radio.Show);
        }

        public MediaDatum CreatePodcast(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            return CreateDatum(parentContainer, EDatumType.podcast, IdKeyName(EDatumType.podcast), id, additionalParams, tagManager.Audio.Podcast);
        }

        public MediaDatum CreateEpisode(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            return CreateDatum(parentContainer, EDatumType.episode, IdKeyName(EDatumType.episode), id, additionalParams, tagManager.Audio.Episode);
        }

        public MediaDatum CreateMix(IMediaDatum parentContainer, string id, Dictionary<string, string> additionalParams = null)
        {
            return CreateDatum(parentContainer, EDatumType.mix, IdKeyName(EDatumType.mix), id, additionalParams, tagManager.Audio.Mix);
        }

        public MediaDatum CreateContainer(IMediaDatum parentContainer, string pathKey, string pathValue, params ITag[] type)
        {
            return CreateContainer(parentContainer, pathKey, pathValue, null, type);
        }

        /// <summary>
        /// Containers use a caller-chosen path key rather than one derived from their type, so
        /// GetKeyId refuses them.
        /// </summary>
        public MediaDatum CreateContainer(IMediaDatum parentContainer, string pathKey, string pathValue, Dictionary<string, string> additionalParams, params ITag[] type)
        {
            return CreateDatum(parentContainer, EDatumType.container, pathKey, pathValue, additionalParams, type);
        }

        public bool Supports(IMediaDatum mediaDatum)
        {
            return mediaDatum.Id != null && mediaDatum.Id.StartsWith($"endpoint://{rootId}");
        }
        
        public string Search(IMediaDatum mediaDatum, string pathKey)
        {
            Do.Assert(Supports(mediaDatum));

            // The type lives in the query, not the path; Substring(1) strips the leading '?' that
            // Uri.Query includes.
            if (pathKey == "type")
            {
                var uri = new Uri(mediaDatum.Id);

                var q = Lri.ParseQuery(uri.Query.Substring(1));
                return q["type"];
            }

            // The path alternates keys and values as CreateDatum wrote them, so the segment after
            // the first match of pathKey is its value. For a path albumId/9/trackId/3, "trackId"
            // gives "3"; a missing key, or a key in the last segment, gives null.
            return ParsePath(mediaDatum.Id)
                .SkipWhile(s => s != pathKey)
                .Skip(1)
                .FirstOrDefault();
        }

        public string GetKeyId(IMediaDatum datum)
        {
            Do.Assert(Supports(datum));
            
            var datumType = GetDatumType(datum);
            // Containers have no derived id key, so they cannot be asked for one.
            Do.Assert(datumType != EDatumType.container);

            // The id key is derived from the type, e.g. album gives albumId.
            return Search(datum, IdKeyName(datumType));
        }
        
        public EDatumType GetDatumType(IMediaDatum datum)
        {
            Do.Assert(Supports(datum));
        
            // The type query value must be the name of an EDatumType member, as CreateDatum writes
            // it.
            Do.Assert(Enum.TryParse(Search(datum, "type"), out EDatumType datumType));
            
            return datumType;
        }

        private string IdKeyName(EDatumType datumType)
        {
            // For example, EDatumType.album gives "albumId".
            return $"{datumType}Id";
        }

        private MediaDatum CreateDatum(IMediaDatum parentDatum, EDatumType datumType, string pathKey, string pathValue, Dictionary<string, string> additionalParams, params ITag[] type)
        {
            // A null parent makes a top-level item; otherwise the parent must be one of this
            // root's ids.
            Do.Assert(parentDatum == null || Supports(parentDatum));

            var uri = new UriBuilder("endpoint", rootId);

            IList<string> path = new List<string>();

            if (parentDatum != null)
            {
                // ParsePath returns a new list, so adding to it leaves the parent unchanged; the
                // parent's query parameters are not carried over.
                path = ParsePath(parentDatum.Id);
            }

            // Each key may appear only once in a path, so Search finds a single unambiguous value;
            // nesting the same datum type twice is rejected.
            Do.Assert(!path.Contains(pathKey));

            path.Add(pathKey);
            path.Add(pathValue);

            uri.Path = string.Join("/", path.ToArray());

            var queryParams = new List<string>() { $"type={datumType}" };

            if (additionalParams != null)
            {
                foreach (var param in additionalParams)
                {
                    // Extra parameters are appended as raw key=value pairs after the type.
                    queryParams.Add(param.Key + "=" + param.Value);
                }
            }

            uri.Query = string.Join("&", queryParams);

            return new MediaDatum(uri.Uri.ToString(), type);
        }

        private IList<string> ParsePath(string datumUri)
        {
            var uri = new Uri(datumUri);

            // Splitting PathAndQuery at '?' keeps only the path part before it is parsed.
            return new List<string>(Lri.ParsePath(uri.PathAndQuery.Split('?')[0]));
        }
    }
}
