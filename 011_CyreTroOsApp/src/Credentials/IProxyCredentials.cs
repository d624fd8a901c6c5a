using System;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A player's credentials service. Create hands a subscription for the service id to the callback
    /// once it is ready.
    /// </summary>
    public interface IProxyCredentials
    {
        void Create(string aServiceId, Action<ICredentialsSubscription> aCallback);
    }
}
