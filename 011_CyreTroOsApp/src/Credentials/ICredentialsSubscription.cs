using System;
using System.Threading.Tasks;

namespace CyreTro.Os.App
{
    /// <summary>
    /// A watch on one service's credentials; disposing it ends the watch.
    /// </summary>
    public interface ICredentialsSubscription : IDisposable
    {
        ECredentialsType Type { get; }
        IWatchable<ICredentials> Credentials { get; }
    }

    /// <summary>
    /// A credentials subscription on a player's credentials service: the stored username and password
    /// are set, logged in with and cleared. Login and ReLogin give the player's log-in reply, the
    /// session token the app's own requests to the service carry.
    /// </summary>
    public interface ICredentialsServiceSubscription : ICredentialsSubscription
    {
        Task Set(string aUsername, string aPassword);
        Task<string> Login();
        Task<string> ReLogin();
        Task Clear();
        Task SetEnabled(bool aEnabled);
    }
}
