// Stand-in for Peldevio.Kazoo.Info: an artist's biography and profile image, each looked up from
// its web source and published as a watchable query result (pending, then success or error) on
// the source's watchable thread.
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;
using ohLog;

namespace Peldevio.Kazoo.Info
{
    public enum EQueryState
    {
        Pending,
        Success,
        Error
    }

    public interface IQueryResult<T>
    {
        EQueryState State { get; }
        T Result { get; }
    }

    public interface IBiography
    {
        string Text { get; }
    }

    public interface IImage
    {
        Uri Uri { get; }
    }

    public interface IArtistBiography : IDisposable
    {
        IWatchable<IQueryResult<IBiography>> Biography { get; }
        IWatchable<IQueryResult<IImage>> ProfileImage { get; }
    }

    public interface IArtistBiographySource
    {
        Query<IBiography> GetBiography(string aArtist);
    }

    public interface IRelatedImagesSource
    {
        Query<IImage> GetProfileImage(string aArtist);
    }

    public class KazooInfoOptions
    {
        public IArtistBiographySource ArtistBiographySource { get; set; }
        public IRelatedImagesSource RelatedImagesSource { get; set; }
    }

    public class KazooInfo
    {
        private readonly KazooInfoOptions iOptions;

        public KazooInfo(KazooInfoOptions aOptions)
        {
            iOptions = aOptions;
        }

        public IArtistBiography GetArtistBiography(string aArtist)
        {
            return new ArtistBiography(iOptions.ArtistBiographySource.GetBiography(aArtist), iOptions.RelatedImagesSource.GetProfileImage(aArtist));
        }

        private class ArtistBiography : IArtistBiography
        {
            private readonly Query<IBiography> iBiography;
            private readonly Query<IImage> iProfileImage;

            public ArtistBiography(Query<IBiography> aBiography, Query<IImage> aProfileImage)
            {
                iBiography = aBiography;
                iProfileImage = aProfileImage;
            }

            public IWatchable<IQueryResult<IBiography>> Biography { get { return iBiography; } }
            public IWatchable<IQueryResult<IImage>> ProfileImage { get { return iProfileImage; } }

            public void Dispose()
            {
                iBiography.Dispose();
                iProfileImage.Dispose();
            }
        }
    }

    public class QueryResult<T> : IQueryResult<T>
    {
        public QueryResult(EQueryState aState, T aResult)
        {
            State = aState;
            Result = aResult;
        }

        public EQueryState State { get; }
        public T Result { get; }
    }

    public class Biography : IBiography
    {
        public Biography(string aText)
        {
            Text = aText;
        }

        public string Text { get; }
    }

    public class Image : IImage
    {
        public Image(Uri aUri)
        {
            Uri = aUri;
        }

        public Uri Uri { get; }
    }

    /// <summary>
    /// One lookup: Pending until the fetch ends, then Success with its result or Error. Disposing
    /// cancels the fetch; a late result is dropped.
    /// </summary>
    public class Query<T> : Watchable<IQueryResult<T>>
    {
        internal static readonly HttpClient Client = new HttpClient();
        private readonly CancellationTokenSource iCancellation = new CancellationTokenSource();
        private bool iDisposed;

        public Query(IWatchableThread aThread, string aId, ILog aLog, Func<CancellationToken, Task<T>> aFetch)
            : base(aThread, aId, new QueryResult<T>(EQueryState.Pending, default(T)))
        {
            var token = iCancellation.Token;
            Task.Run(async () =>
            {
                IQueryResult<T> result;
                try
                {
                    result = new QueryResult<T>(EQueryState.Success, await aFetch(token));
                }
                catch (Exception e)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    aLog.Write(aId + " failed: " + e.Message);
                    result = new QueryResult<T>(EQueryState.Error, default(T));
                }
                aThread.Schedule(() =>
                {
                    if (!iDisposed)
                    {
                        Update(result);
                    }
                });
            });
        }

        public override void Dispose()
        {
            iDisposed = true;
            iCancellation.Cancel();
            base.Dispose();
        }
    }
}
