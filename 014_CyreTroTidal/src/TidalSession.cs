/*
 * Sends each request through IRestApi with the current credentials stamped on it, and recovers
 * from an authentication failure by logging in again and sending the request once more. iLock
 * guards iCredentials and iReauthenticateTask. Each request remembers the credentials it was
 * stamped with, so ReAuthenticate can tell whether another caller has already replaced them.
 * Concurrent failures with the same credentials await one shared Login task, which is cleared when
 * it finishes so a later failure starts a new one. Disposing the session disposes iRestApi.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Tidal
{
    /// <summary>
    /// Wraps an IRestApi and stamps each request with the user's bearer token and country. On an
    /// authentication failure it logs in again (once for concurrent callers) and resends the
    /// request once; a second failure propagates.
    /// </summary>
    public class TidalSession : IStreamingServiceSession, IDisposable
    {
        private readonly IRestApi iRestApi;
        private readonly IStreamingServiceAuthenticator<TidalCredentials> iAuthenticator;
        private readonly object iLock;
        /// <summary>
        /// Set only while a login is running. Every caller that failed with the current credentials
        /// awaits this same task.
        /// </summary>
        private Task<TidalCredentials> iReauthenticateTask;
        /// <summary>
        /// Replaced only after a successful login, and compared by reference in ReAuthenticate.
        /// </summary>
        private TidalCredentials iCredentials;

        public TidalSession(IRestApi aRestApi, TidalCredentials aCredentials, IStreamingServiceAuthenticator<TidalCredentials> aAuthenticator)
        {
            iRestApi = aRestApi;
            iCredentials = aCredentials;
            iAuthenticator = aAuthenticator;
            iLock = new object();
        }

        public bool IsAuthenticated
        {
            get
            {
                lock (iLock)
                {
                    return iCredentials.IsAuthenticated;
                }
            }
        }

        public string UserId
        {
            get
            {
                lock (iLock)
                {
                    return iCredentials.UserId;
                }
            }
        }

        public Task<IRestResponse<T>> Execute<T>(IRestRequest aRequest, CancellationToken aCancellationToken)
        {
            // The delegate calls iRestApi again each time it is invoked, so the same request can
            // be sent a second time after it is restamped.
            return Execute(aRequest, aCancellationToken, () => iRestApi.Execute<T>(aRequest, aCancellationToken));
        }

        public Task<IRestResponse> Execute(IRestRequest aRequest, CancellationToken aCancellationToken)
        {
            return Execute(aRequest, aCancellationToken, () => iRestApi.Execute(aRequest, aCancellationToken));
        }

        private async Task<TResponse> Execute<TResponse>(IRestRequest aRequest, CancellationToken aCancellationToken, Func<Task<TResponse>> aSend)
        {
            // Captured before the send, so a failure is attributed to the credentials the request
            // actually carried.
            var credentials = AppendParameters(aRequest);
            try
            {
                return await aSend().ConfigureAwait(false);
            }
            catch (Exception e) when (e.GetBaseException() is RestAuthenticationError)
            {
                // If Login faults or is cancelled, that exception propagates and the request is
                // not resent.
                await ReAuthenticate(credentials, aCancellationToken).ConfigureAwait(false);
                // Restamps the request with the newest token and country; the returned credentials
                // are not needed here.
                AppendParameters(aRequest);
                // This second send is not caught, so a second authentication failure reaches the
                // caller.
                return await aSend().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The REST layer wraps its errors, so the base exception tells an authentication failure.
        /// Callers that failed with the same credentials share one login; a caller that failed
        /// with credentials already replaced just resends.
        /// </summary>
        private async Task ReAuthenticate(TidalCredentials aFailed, CancellationToken aCancellationToken)
        {
            Task<TidalCredentials> task;
            lock (iLock)
            {
                // Example: requests A and B are both stamped with C1 and both fail. A logs in and
                // stores C2. B arrives later, sees C2 rather than C1, and returns to resend
                // without a second login.
                if (iCredentials != aFailed)
                {
                    return;
                }
                if (iReauthenticateTask == null)
                {
                    // The login runs with the first failing caller's token, so cancelling that
                    // caller also cancels the login for every caller sharing the task.
                    iReauthenticateTask = iAuthenticator.Login(aCancellationToken);
                }
                task = iReauthenticateTask;
            }

            try
            {
                // If the login throws, iCredentials keeps the old credentials and the finally
                // block still clears the task.
                var credentials = await task.ConfigureAwait(false);
                lock (iLock)
                {
                    iCredentials = credentials;
                }
            }
            finally
            {
                lock (iLock)
                {
                    // The task is cleared only if it is still the one awaited here, so a newer
                    // login task is not dropped.
                    if (iReauthenticateTask == task)
                    {
                        iReauthenticateTask = null;
                    }
                }
            }
        }

        /// <summary>
        /// Earlier stamps are removed first, so a resent request carries one current copy.
        /// </summary>
        private TidalCredentials AppendParameters(IRestRequest aRequest)
        {
            // ToList copies the matches before any removal, so the parameter collection is not
            // changed while it is being enumerated.
            foreach (var parameter in aRequest.Parameters.Where(p => p.Id == "Authorization" || p.Id == "countryCode").ToList())
            {
                aRequest.RemoveRequestParameter(parameter);
            }

            lock (iLock)
            {
                // With unauthenticated credentials the old stamps are still removed and none are
                // added.
                if (iCredentials.IsAuthenticated)
                {
                    aRequest.AddHeader("Authorization", "Bearer " + iCredentials.AccessToken);
                    // An empty or null country code adds no countryCode query parameter.
                    if (!string.IsNullOrEmpty(iCredentials.CountryCode))
                    {
                        aRequest.AddQueryString("countryCode", iCredentials.CountryCode);
                    }
                }
                return iCredentials;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                iRestApi.Dispose();
            }
        }
    }
}
