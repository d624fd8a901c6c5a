/*
 * Defines controllers that each own a recoverable session opened on a media endpoint and run one
 * kind of query on it when asked for a snapshot: list by tag, browse from a datum, follow a link
 * by tag and value, or search by value with or without a tag. The base class opens the session in
 * its constructor, holds the model to update, and releases the session in Dispose. Each
 * GenerateSnapshot passes UpdateSnapshot as the result callback, so results flow from the session
 * into the model, while failures go to the error action given at construction.
 */
using System;

using CyreTro.Os.App;

namespace Kazoo.Core.Controllers
{
    public abstract class SessionController : IDisposableSessionController
    {
        private readonly IUpdateableSessionModel<IMediaDatum> iModel;
        private readonly RecoverableSession iSession;

        public SessionController(string aId, IUpdateableSessionModel<IMediaDatum> aModel, IProxyMediaEndpoint aEndpoint, string[] aLocale)
        {
            iModel = aModel;
            // The session is created eagerly, so building a controller opens a session that stays
            // open until Dispose is called.
            iSession = aEndpoint.CreateRecoverableSession(aId, aLocale, 3);
        }

        public abstract void GenerateSnapshot();

        #region IDisposable Members

        public void Dispose()
        {
            iSession.Dispose();
        }

        #endregion

        protected IRecoverableSession Session
        {
            get { return iSession; }
        }

        /// <summary>
        /// Every subclass passes this method as its result callback, and it hands the snapshot to
        /// the model as received.
        /// </summary>
        protected void UpdateSnapshot(IWatchableSnapshot<IMediaDatum> aSnapshot)
        {
            iModel.UpdateSnapshot(aSnapshot);
        }
    }

    public class SessionListController : SessionController
    {
        private readonly ITag iTag;
        private readonly Action<AggregateException> error;

        public SessionListController(string aId, IUpdateableSessionModel<IMediaDatum> aModel, IProxyMediaEndpoint aEndpoint, ITag aTag, string[] aLocale, Action<AggregateException> error)
            : base(aId, aModel, aEndpoint, aLocale)
        {
            iTag = aTag;
            this.error = error;
        }

        public override void GenerateSnapshot()
        {
            this.Session.List(iTag, UpdateSnapshot, error);
        }
    }

    public class SessionBrowseController : SessionController
    {
        private readonly IMediaDatum iDatum;
        private readonly Action<AggregateException> error;

        public SessionBrowseController(string aId, IUpdateableSessionModel<IMediaDatum> aModel, IProxyMediaEndpoint aEndpoint, IMediaDatum aDatum, string[] aLocale, Action<AggregateException> error)
            : base(aId, aModel, aEndpoint, aLocale)
        {
            iDatum = aDatum;
            this.error = error;
        }

        public override void GenerateSnapshot()
        {
            this.Session.Browse(iDatum, UpdateSnapshot, error);
        }
    }

    public class SessionLinkController : SessionController
    {
        private readonly ITag iTag;
        private readonly string iValue;
        private readonly Action<AggregateException> error;

        public SessionLinkController(string aId, IUpdateableSessionModel<IMediaDatum> aModel, IProxyMediaEndpoint aEndpoint, ITag aTag, string aValue, string[] aLocale, Action<AggregateException> error)
            : base(aId, aModel, aEndpoint, aLocale)
        {
            iTag = aTag;
            iValue = aValue;
            this.error = error;
        }

        public override void GenerateSnapshot()
        {
            this.Session.Link(iTag, iValue, UpdateSnapshot, error);
        }
    }

    public class SessionSearchController : SessionController
    {
        private readonly bool iNoTag;
        private readonly ITag iTag;
        private readonly string iValue;
        private readonly Action<AggregateException> error;

        public SessionSearchController(string aId, IUpdateableSessionModel<IMediaDatum> aModel, IProxyMediaEndpoint aEndpoint, string aValue, string[] aLocale, Action<AggregateException> error)
            : base(aId, aModel, aEndpoint, aLocale)
        {
            // This constructor leaves iTag null and sets iNoTag, which makes GenerateSnapshot call
            // the Search overload that takes no tag.
            iNoTag = true;
            iValue = aValue;
            this.error = error;
        }

        public SessionSearchController(string aId, IUpdateableSessionModel<IMediaDatum> aModel, IProxyMediaEndpoint aEndpoint, ITag aTag, string aValue, string[] aLocale, Action<AggregateException> error)
            : base(aId, aModel, aEndpoint, aLocale)
        {
            // iNoTag keeps its default of false here, so GenerateSnapshot searches within aTag.
            iTag = aTag;
            iValue = aValue;
            this.error = error;
        }

        public override void GenerateSnapshot()
        {
            if (iNoTag)
            {
                this.Session.Search(iValue, UpdateSnapshot, error);
            }
            else
            {
                this.Session.Search(iTag, iValue, UpdateSnapshot, error);
            }
        }
    }
}
