using System;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A player's cloud service: whether it is associated with an account ("Unknown", "Associated",
    /// "NotAssociated", "Unclaimed"), the id of that account, whether it is connected to the cloud,
    /// and associating or disassociating it with the account that owns the bearer token.
    /// </summary>
    public interface IProxyCloud : IDisposable
    {
        IWatchable<string> AssociationStatus { get; }
        IWatchable<string> AccountId { get; }
        IWatchable<bool> Connected { get; }
        Task SetAssociated(string aBearerToken, bool aAssociated);
    }
}
