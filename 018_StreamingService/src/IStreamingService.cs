/*
 * Public face of one streaming service, identified by ServiceId. Each aspect is an observable
 * stream: supported and preferred login methods, device support, OAuth and username/password login
 * states, current username, the media endpoint and a combined state collection. The two handlers
 * perform the login actions, and Logout ends the session.
 */
using System;
using CyreTro.Os.App;
using CyreTro.MediaEndpoint.Support;
using System.Threading.Tasks;

namespace StreamingService
{
    public interface IStreamingService
    {
        string ServiceId { get; }

        IObservable<bool> SupportsOAuthLogin { get; }
        IObservable<bool> SupportsUsernamePasswordLogin { get; }

        IObservable<EPreferredLoginMethod> PreferredLoginMethod { get; }

        IObservable<EDeviceSupportState> DeviceSupportState { get; }

        IObservable<EOAuthLoginState> OAuthLoginState { get; }

        IObservable<EUsernamePasswordLoginState> UsernamePasswordLoginState { get; }

        IOAuthStreamingServiceHandler OAuthHandler { get; }
        IUsernamePasswordStreamingServiceHandler UsernamePasswordHandler { get; }

        IObservable<string> CurrentUsername { get; }

        IObservable<IProxyMediaEndpoint> Endpoint { get; }

        IObservable<StreamingServiceStateCollection> CombinedState { get; }

        Task Logout();
    }
}
