/*
 * Shows the details of one media item named in the navigation parameters. OnInitialised
 * deserializes the item from JSON through the tag manager, then builds a list of tag and value
 * pairs in a fixed order, keeping only non-empty values. It also watches the media endpoint when
 * the parameter's id is "tunein". Dispose drops the endpoint watcher and the detail list.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using CyreTro.Os.App;
using CyreTro.TuneIn.MediaEndpoint;
using Kazoo.Core.Models;
using Kazoo.Core.ValueConverters;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    public class InformationViewModel : NavigableViewModel<MediaEndpointNavigationParameters>, IDisposable
    {
        readonly IModel iModel;

        /// <summary>
        /// Null when the parameters carry no datum JSON; in that case TrackDetails also stays null.
        /// </summary>
        IMediaDatum iDatum;
        /// <summary>
        /// Null until InitTrackDetails runs with a datum, and again after Dispose.
        /// </summary>
        IList<KeyValuePair<ITag, string>> iTrackDetails;
        /// <summary>
        /// Only created for the "tunein" endpoint id, so it can be null when disposing.
        /// </summary>
        IDisposable iEndpointWatcher;
        ITuneInEndpoint iTuneInMediaEndpoint;

        bool disposed;

        public InformationViewModel(IModel aModel) : base(aModel)
        {
            iModel = aModel;
        }

        public override bool IsRoot
        {
            get
            {
                return false;
            }
        }

        public void Dispose()
		{
			Dispose(true);
            GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// A repeated call does nothing, and the null-conditional covers the case where no
			// endpoint watcher was created.
			if (disposing && !disposed)
			{
				disposed = true;
			    iEndpointWatcher?.Dispose();
			    iEndpointWatcher = null;
			    iTrackDetails = null;
			}
		}

        protected override void OnInitialised()
        {
            base.OnInitialised();

            // The datum must be read before InitTrackDetails, which builds the list from it.
            if (!string.IsNullOrEmpty(Parameters.DatumJson))
            {
                iDatum = iModel.TagManager.DeserializeDatum(Parameters.DatumJson);
            }

            InitTrackDetails();

            if (!string.IsNullOrEmpty(Parameters.MediaEndpointId))
            {
                // Other non-empty ids leave the endpoint unwatched.
                if (Parameters.MediaEndpointId == "tunein")
                {
                    iEndpointWatcher = iModel.MediaEndpointManager.MediaEndpoint(Parameters.MediaEndpointId)
                        .CreateWatcher(UpdateMediaEndpoint);
                }
            }
        }

        public IMediaDatum Metadata
        {
            get
            {
                return iDatum;
            }
        }

        public IList<KeyValuePair<ITag, string>> TrackDetails
        {
            get
            {
                return iTrackDetails;
            }
        }

        /// <summary>
        /// The order of the AddInfo calls below is the order the details are listed in; tags that
        /// are missing or empty are dropped.
        /// </summary>
        void InitTrackDetails()
        {
            if (iDatum == null)
            {
                return;
            }

            //create list of tags
            var tagManager = iModel.TagManager;
            var tra = tagManager.Audio;
            var trp = tagManager.Container;
            var trl = tagManager.Playlist;

            iTrackDetails = new List<KeyValuePair<ITag, string>>();

            AddInfo(GetInfo(tra.Title));
            AddInfo(GetInfo(trp.Title));
            AddInfo(GetInfo(trl.Title));
            AddInfo(GetInfo(trl.PlaylistTitle));
            AddInfo(GetInfo(tra.AlbumTitle));
            AddInfo(GetInfo(tra.Artist));
            AddInfo(GetInfo(tra.AlbumArtist));
            AddInfo(GetInfo(tra.Album));
            AddInfo(GetInfo(tra.Genre));
            AddInfo(GetInfo(tra.AlbumGenre));
            AddInfo(GetInfo(tra.Year));
            AddInfo(GetInfo(tra.Composer));
            AddInfo(GetInfo(tra.Conductor));
            AddInfo(GetInfo(tra.Track));
            AddInfo(GetInfo(tra.Tracks));
            AddInfo(GetInfo(tra.AlbumArtworkFilename));
            AddInfo(GetInfo(tra.AlbumArtworkCodec));
            AddInfo(GetInfo(tra.AlbumDiscs));
            AddInfo(GetInfo(tra.AlbumYear));
            AddInfo(GetInfo(tra.Type));
            AddInfo(GetInfo(tra.Description));
            AddInfo(GetInfo(tra.Channels));
            AddInfo(GetInfo(tra.Bitdepth));
            AddInfo(GetInfo(tra.Samplerate));
            AddInfo(GetInfo(tra.Bitrate));
            // Duration is parsed as whole seconds before formatting: "125" passes 125 to the
            // converter, while "abc" or "-5" fails uint parsing and yields an empty string, which
            // AddInfo drops.
            AddInfo(GetInfo(tra.Duration, v =>
            {
                var timeConverter = new TimeInMinutesAndSecondsValueConverter();

                uint seconds;
                if (!uint.TryParse(v, out seconds))
                {
                    return string.Empty;
                }
                return timeConverter.Convert(seconds, typeof(uint), null, null) as string;
            }));
            AddInfo(GetInfo(tra.Codec));
            AddInfo(GetInfo(tra.Bpm));
            AddInfo(GetInfo(tra.Disc));
            AddInfo(GetInfo(tra.Grouping));
            AddInfo(GetInfo(tra.Weight));
            AddInfo(GetInfo(tra.Artwork));
            AddInfo(GetInfo(tra.Uri));
            AddInfo(GetInfo(tra.Lyrics));
            AddInfo(GetInfo(tagManager.Audio.Availability));

            RaisePropertyChanged(() => TrackDetails);
        }

        /// <summary>
        /// Null and empty values never reach the list.
        /// </summary>
        void AddInfo(KeyValuePair<ITag, string> aValue)
        {
            if (!string.IsNullOrEmpty(aValue.Value))
            {
                iTrackDetails.Add(aValue);
            }
        }

        KeyValuePair<ITag, string> GetInfo(ITag aTag)
        {
            return GetInfo(aTag, v => v);
        }

        /// <summary>
        /// A tag absent from the datum gives a null value without calling aFormat; otherwise
        /// aFormat receives the stored text.
        /// </summary>
        KeyValuePair<ITag, string> GetInfo(ITag aTag, Func<string, string> aFormat)
        {
            return new KeyValuePair<ITag, string>(aTag, iDatum[aTag] != null ? aFormat(iDatum[aTag].Value) : null);
        }

        void UpdateMediaEndpoint(INeverNull<IProxyMediaEndpoint> aMediaEndpoint)
        {
            // The cast yields null when the endpoint is not a TuneIn endpoint.
            iTuneInMediaEndpoint = aMediaEndpoint.Value as ITuneInEndpoint;
            CollectSchedule();
        }

        void CollectSchedule()
        {
        }
    }
}
