/*
 * A family of navigation parameter classes that carry ids, titles, presentation flags and
 * screen-specific fields between views. Each class pairs a virtual Clone, which constructs a fresh
 * instance of its own type, with a protected CloneFrom that first calls the base CloneFrom and
 * then copies its own fields, so a clone copies the whole chain. Merge takes only flags and
 * selection state from another parameter object, and adds subclass fields when that object
 * implements the matching interface. ToString renders the fields for logging.
 */
using MvvmCross.Platform;
using MvvmCross.Platform.Platform;
using CyreTro.Os.App;

namespace Kazoo.Core.Models
{
    public class NavigationParameters : INavigationParameters
    {
        /// <summary>
        /// CloneFrom never copies Id, so every instance, clones included, carries its own fresh
        /// GUID unless Id is set afterwards.
        /// </summary>
        public NavigationParameters()
        {
            Id = System.Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Subclasses override this to construct their own type. A subclass without an override
        /// would be cloned as a plain NavigationParameters and lose its own fields.
        /// </summary>
        public virtual INavigationParameters Clone()
        {
            return new NavigationParameters().CloneFrom(this);
        }

        /// <summary>
        /// Copies everything except Id and returns this, so Clone can construct and copy in one
        /// expression.
        /// </summary>
        protected NavigationParameters CloneFrom(NavigationParameters aOriginal)
        {
            ParentId = aOriginal.ParentId;
            Title = aOriginal.Title;
            PreventNavigateDownOnFirstItem = aOriginal.PreventNavigateDownOnFirstItem;
            PreventAnimationOnClose = aOriginal.PreventAnimationOnClose;
            PreventAnimationOnOpen = aOriginal.PreventAnimationOnOpen;
            IsReplayed = aOriginal.IsReplayed;
            return this;
        }

        /// <summary>
        /// Takes only the four flags; the receiver keeps its own Id, ParentId and Title.
        /// </summary>
        public virtual void Merge(INavigationParameters aParams)
        {
            PreventAnimationOnOpen = aParams.PreventAnimationOnOpen;
            PreventAnimationOnClose = aParams.PreventAnimationOnClose;
            PreventNavigateDownOnFirstItem = aParams.PreventNavigateDownOnFirstItem;
            IsReplayed = aParams.IsReplayed;
        }

        public string ParentId { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public bool PreventNavigateDownOnFirstItem { get; set; }
        public bool PreventAnimationOnClose { get; set; }
        public bool PreventAnimationOnOpen { get; set; }
        public bool IsReplayed { get; set; }

        public override string ToString()
        {
            return string.Format("{0} - Id:{1}, ParentId:{2}, Title:{3}, PreventNavigateDownOnFirstItem:{4}, PreventAnimationOnClose:{5}, PreventAnimationOnOpen:{6}, IsReplayed:{7}",
                GetType().Name, Id, ParentId, Title, PreventNavigateDownOnFirstItem, PreventAnimationOnClose, PreventAnimationOnOpen, IsReplayed);
        }
    }

    public class StreamingServiceNavigationParameters : NavigationParameters, IStreamingServiceNavigationParameters
    {
        public StreamingServiceNavigationParameters()
            : base()
        {
        }

        public override INavigationParameters Clone()
        {
            // Because the receiver is typed as StreamingServiceNavigationParameters, overload
            // resolution picks the CloneFrom below, which calls the base version first.
            return new StreamingServiceNavigationParameters().CloneFrom(this);
        }

        protected StreamingServiceNavigationParameters CloneFrom(StreamingServiceNavigationParameters aOriginal)
        {
            base.CloneFrom(aOriginal);
            ServiceId = aOriginal.ServiceId;
            return this;
        }

        public string ServiceId { get; set; }

        public override string ToString()
        {
            return string.Format("{0}, ServiceId:{1}", base.ToString(), ServiceId);
        }
    }

    public class MediaEndpointNavigationParameters : NavigationParameters, IMediaEndpointNavigationParameters
    {
        public MediaEndpointNavigationParameters()
        {
            SelectedIndex = -1;
        }

        public override INavigationParameters Clone()
        {
            return new MediaEndpointNavigationParameters().CloneFrom(this);
        }

        protected MediaEndpointNavigationParameters CloneFrom(MediaEndpointNavigationParameters aOriginal)
        {
            base.CloneFrom(aOriginal);
            MediaEndpointId = aOriginal.MediaEndpointId;
            DatumJson = aOriginal.DatumJson;
            MediaEndpointType = aOriginal.MediaEndpointType;
            SelectedDatumJson = aOriginal.SelectedDatumJson;
            SelectedIndex = aOriginal.SelectedIndex;
            return this;
        }

        public string MediaEndpointId { get; set; }
        public string DatumJson { get; set; }
        public MediaEndpointType MediaEndpointType { get; set; }
        public string SelectedDatumJson { get; set; }
        public int SelectedIndex { get; set; }

        public System.Collections.Generic.IEnumerable<string> TabContent { get; set; }

        /// <summary>
        /// The endpoint id and type stay unchanged. Only the datum and selection fields are taken,
        /// and only when the other object implements IMediaEndpointNavigationParameters.
        /// </summary>
        public override void Merge(INavigationParameters aParams)
        {
            base.Merge(aParams);

            if(aParams is IMediaEndpointNavigationParameters)
            {
                IMediaEndpointNavigationParameters e = aParams as IMediaEndpointNavigationParameters;
                DatumJson = e.DatumJson;
                SelectedIndex = e.SelectedIndex;
                SelectedDatumJson = e.SelectedDatumJson;
            }
        }

        /// <summary>
        /// Logs the datum Id in place of the raw JSON when an IModel is registered and has a
        /// TagManager. If either is missing, or deserializing yields null, the raw JSON string is
        /// printed instead.
        /// </summary>
        public override string ToString()
        {
            string datumId = DatumJson;
            string selectedId = SelectedDatumJson;
            string tabContentString = string.Empty;
            IModel model;

            if(Mvx.TryResolve(out model))
            {
                CyreTro.Os.App.ITagManager tm = model.TagManager;
                if (tm != null)
                {
                    IMediaDatum datum = tm.DeserializeDatum(DatumJson);
                    if (datum != null)
                    {
                        datumId = datum.Id;
                    }
                    datum = tm.DeserializeDatum(SelectedDatumJson);
                    if (datum != null)
                    {
                        selectedId = datum.Id;
                    }
                }
            }

            // A null TabContent prints as an empty string; entries "Albums" and "Tracks" print as
            // Albums;Tracks.
            if(TabContent != null)
            {
                tabContentString = string.Join(";", TabContent);
            }

            return string.Format("{0}, MediaEndpointId:{1}, DatumId:{2}, MediaEndpointType:{3}, SelectedDatumId:{4}, SelectedIndex:{5}, TabContent:{6}",
                base.ToString(), MediaEndpointId, datumId, MediaEndpointType, selectedId, SelectedIndex, tabContentString);
        }
    }

    public class TabbedNavigationParameters : NavigationParameters, ITabbedNavigationParameters
    {
        public TabbedNavigationParameters() : base()
        {
        }

        public override INavigationParameters Clone()
        {
            return new TabbedNavigationParameters().CloneFrom(this);
        }

        /// <summary>
        /// Only Selected is merged; TagId keeps the receiver's value.
        /// </summary>
        public override void Merge(INavigationParameters aParams)
        {
            base.Merge(aParams);

            if(aParams is ITabbedNavigationParameters)
            {
                var tabParams = aParams as ITabbedNavigationParameters;
                Selected = tabParams.Selected;
            }
        }

        protected TabbedNavigationParameters CloneFrom(TabbedNavigationParameters aOriginal)
        {
            base.CloneFrom(aOriginal);
            TagId = aOriginal.TagId;
            Selected = aOriginal.Selected;

            return this;
        }

        public uint TagId { get; set; }
        public bool Selected { get; set; }

        public override string ToString()
        {
            return string.Format("{0}, TagId:{1}, Selected:{2}", base.ToString(), TagId, Selected);
        }
    }

    /// <summary>
    /// Derives from the media endpoint class, so it declares TagId and Selected itself instead of
    /// inheriting them from TabbedNavigationParameters.
    /// </summary>
    public class MediaEndpointTabbedNavigationParameters : MediaEndpointNavigationParameters, ITabbedNavigationParameters
    {
        public MediaEndpointTabbedNavigationParameters() : base()
        {
        }

        public override INavigationParameters Clone()
        {
            return new MediaEndpointTabbedNavigationParameters().CloneFrom(this);
        }

        /// <summary>
        /// base.CloneFrom resolves to the media endpoint CloneFrom, which in turn reaches
        /// NavigationParameters, so all three levels are copied.
        /// </summary>
        protected MediaEndpointTabbedNavigationParameters CloneFrom(MediaEndpointTabbedNavigationParameters aOriginal)
        {
            base.CloneFrom(aOriginal);
            TagId = aOriginal.TagId;
            Selected = aOriginal.Selected;

            return this;
        }

        public override void Merge(INavigationParameters aParams)
        {
            // Runs the media endpoint merge first, then takes Selected when the other object is
            // tabbed.
            base.Merge(aParams);

            if(aParams is ITabbedNavigationParameters)
            {
                var tabParams = aParams as ITabbedNavigationParameters;
                Selected = tabParams.Selected;
            }
        }

        public uint TagId { get; set; }
        public bool Selected { get; set; }

        public override string ToString()
        {
            return string.Format("{0}, TagId:{1}, Selected:{2}", base.ToString(), TagId, Selected);
        }
    }

    /// <summary>
    /// Inherits Merge unchanged, so TileId, Search and PresentationHintSimpleView are copied by
    /// Clone but are not taken by Merge.
    /// </summary>
    public class MediaEndpointSearchTabbedNavigationParameters : MediaEndpointTabbedNavigationParameters, ISearchTabbedNavigationParameters
    {
        public MediaEndpointSearchTabbedNavigationParameters() : base()
        {
        }

        public override INavigationParameters Clone()
        {
            return new MediaEndpointSearchTabbedNavigationParameters().CloneFrom(this);
        }

        /// <summary>
        /// Four-level chain: this class, then the tabbed endpoint, then the endpoint, then the base
        /// class.
        /// </summary>
        protected MediaEndpointSearchTabbedNavigationParameters CloneFrom(MediaEndpointSearchTabbedNavigationParameters aOriginal)
        {
            base.CloneFrom(aOriginal);
            TileId = aOriginal.TileId;
            Search = aOriginal.Search;
            PresentationHintSimpleView = aOriginal.PresentationHintSimpleView;

            return this;
        }

        public string TileId { get; set; }
        public string Search { get; set; }
        public bool PresentationHintSimpleView { get; set; }

        public override string ToString()
        {
            return string.Format("{0}, TileId:{1}, Search:{2}, PresentationHintSimpleView:{3}", base.ToString(), TileId, Search, PresentationHintSimpleView);
        }
    }

    public class RoomNavigationParameters : NavigationParameters, IRoomNavigationParameters
    {
        public RoomNavigationParameters() : base()
        {
        }

        public override INavigationParameters Clone()
        {
            return new RoomNavigationParameters().CloneFrom(this);
        }

        protected RoomNavigationParameters CloneFrom(RoomNavigationParameters aOriginal)
        {
            base.CloneFrom(aOriginal);
            RoomName = aOriginal.RoomName;

            return this;
        }

        public string RoomName
        {
            get;
            set;
        }
        public override string ToString()
        {
            return string.Format("{0}, RoomName:{1}", base.ToString(), RoomName);
        }
    }

    public static class MediaEndpointTypeExtensions
    {
        /// <summary>
        /// True for the four listed types; every other value falls to the default branch and
        /// returns false.
        /// </summary>
        public static bool IsMyMusicEndpoint(this MediaEndpointType aMediaEndpointType)
        {
            switch (aMediaEndpointType)
            {
                case MediaEndpointType.Device:
                case MediaEndpointType.Itunes:
                case MediaEndpointType.KazooServer:
                case MediaEndpointType.UPnP:
                    return true;
                default:
                    return false;

            }
        }
    }
}
