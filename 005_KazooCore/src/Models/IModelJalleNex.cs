using System;
using System.Collections.Generic;
using CyreTro.Os.App;
using CyreTro.Os.JalleNex.Authentication;
using CyreTro.Os.JalleNex.DeviceAssociation;

namespace Kazoo.Core.Models
{
    /// <summary>
    /// The cloud account: sign-in state and the players associated with it (ModelJalleNex).
    /// </summary>
    public interface IModelJalleNex : IDisposable
    {
        IWatchable<IEnumerable<IAssociatedLocalDevice>> Devices { get; }
        IWatchable<IModelAuthStatus> Status { get; }
        string[] CookieDomains { get; }
        bool Login(Uri uri);
        void Logout();
        void Refresh();
    }

    public interface IModelAuthStatus
    {
        IAuthenticationStatus AuthStatus { get; }
        string Uri { get; }
    }
}
