using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.Os.App;
using ohLog;

namespace CyreTro.Os.JalleNex.Authentication
{
    /// <summary>
    /// Signs the user in with the access token from the sign-in redirect (the implicit flow, so the
    /// token endpoint takes no part in signing in): the token must grant the app's scopes, and the
    /// user's id and e-mail are read with it before the signed-in status is published. A refused
    /// token is renewed through the token endpoint when a refresh token is held; otherwise, or when
    /// renewing fails, the user is signed out and signs in again.
    /// </summary>
    public class JalleNexAuthentication : IJalleNexAuthentication
    {
        private readonly IWatchableThread iThread;
        private readonly ITokenEndpoint iTokenEndpoint;
        private readonly UserInfoEndpoint iUserInfoEndpoint;
        private readonly BearerTokenValidator iBearerTokenValidator;
        private readonly ILog iLog;
        private readonly Watchable<IAuthenticationStatus> iStatus;
        private readonly CancellationTokenSource iCancellation = new CancellationTokenSource();
        private bool iDisposed;

        public JalleNexAuthentication(IWatchableThread aThread, ITokenEndpoint aTokenEndpoint, UserInfoEndpoint aUserInfoEndpoint,
                                      BearerTokenValidator aBearerTokenValidator, ILog aLog)
        {
            iThread = aThread;
            iTokenEndpoint = aTokenEndpoint;
            iUserInfoEndpoint = aUserInfoEndpoint;
            iBearerTokenValidator = aBearerTokenValidator;
            iLog = aLog.With(nameof(JalleNexAuthentication), nameof(JalleNexAuthentication));
            iStatus = new Watchable<IAuthenticationStatus>(aThread, "Status", new AuthenticationStatus());
        }

        public IWatchable<IAuthenticationStatus> Status
        {
            get { return iStatus; }
        }

        public void Login(string aAccessToken)
        {
            SignIn(aAccessToken, null);
        }

        public void Logout()
        {
            Publish(new AuthenticationStatus());
        }

        public void TryRenewToken()
        {
            iThread.Schedule(() =>
            {
                if (iDisposed)
                {
                    return;
                }

                var refreshToken = iStatus.Value.RefreshToken;
                if (string.IsNullOrEmpty(refreshToken))
                {
                    iLog.Write("Token refused and no refresh token held: signing out");
                    iStatus.Update(new AuthenticationStatus());
                    return;
                }

                Task.Run(() => iTokenEndpoint.RenewRefreshToken(refreshToken, iCancellation.Token)).ContinueWith(t =>
                {
                    if (t.IsFaulted || t.IsCanceled)
                    {
                        iLog.Write("Token renewal failed: signing out");
                        Logout();
                    }
                    else
                    {
                        SignIn(t.Result.AccessToken, t.Result.RefreshToken);
                    }
                });
            });
        }

        private async void SignIn(string aAccessToken, string aRefreshToken)
        {
            try
            {
                if (iBearerTokenValidator.Validate(aAccessToken))
                {
                    var user = await iUserInfoEndpoint.Get(aAccessToken, iCancellation.Token);
                    Publish(new AuthenticationStatus(aAccessToken, aRefreshToken, user.UserId, user.Email));
                }
            }
            catch (Exception e)
            {
                iLog.Write("Sign-in failed: " + e.Message);
            }
        }

        private void Publish(IAuthenticationStatus aStatus)
        {
            iThread.Schedule(() =>
            {
                if (!iDisposed)
                {
                    iStatus.Update(aStatus);
                }
            });
        }

        public void Dispose()
        {
            iDisposed = true;
            iCancellation.Cancel();
            iStatus.Dispose();
        }
    }
}
