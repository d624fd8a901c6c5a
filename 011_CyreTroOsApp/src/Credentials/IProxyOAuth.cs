using System.Collections.Generic;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A player's OAuth service: the services it supports, the tokens it holds for each, and setting and
    /// clearing them.
    /// </summary>
    public interface IProxyOAuth
    {
        IEnumerable<string> SupportedServiceIds { get; }
        IWatchable<IServiceStatus> ServiceStatus { get; }
        Task SetToken(string aServiceId, string aTokenId, string aRefreshToken, bool aIsLongLived);
        Task ClearShortLivedToken(string aServiceId, string aTokenId);
    }

    public interface IServiceStatus
    {
        IEnumerable<IServiceStatusService> Services { get; }
    }

    public interface IServiceStatusService
    {
        string Id { get; }
        bool Visible { get; }
        IEnumerable<IServiceStatusToken> Tokens { get; }
    }

    public interface IServiceStatusToken
    {
        string Id { get; }
        bool IsLongLived { get; }
    }
}
