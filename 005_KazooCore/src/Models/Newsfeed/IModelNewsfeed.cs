using CyreTro.Os.App;

namespace Kazoo.Core.Models.Newsfeed
{
    /// <summary>
    /// The news item to show now, if any, and its acknowledgement (ModelNewsfeed).
    /// </summary>
    public interface IModelNewsfeed
    {
        IWatchable<INullableValue<IModelNewsItem>> Current { get; }
        void Acknowledge(IModelNewsItem aNewsItem);
    }

    public interface IModelNewsItem
    {
        string LocalisedMessage { get; }
        string Uri { get; }
        uint CampaignId { get; }
        bool IsAcknowledged { get; }
    }

    /// <summary>
    /// Remembers which campaigns the user has acknowledged (NewsfeedStorage).
    /// </summary>
    public interface INewsfeedStorage
    {
        void Acknowledge(uint aCampaignId);
        bool IsAcknowledged(uint aCampaignId);
    }
}
