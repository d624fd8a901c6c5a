/*
 * Sends REST requests stamped with the application id and, while logged in, the user token. If the
 * first attempt fails with an authentication error, it logs in again and retries once. Both
 * Execute overloads stamp the request through AppendParameters and run it. On that failure, a
 * continuation calls ReAuthenticate, stamps the request again and resends it. Concurrent callers
 * share one login task, and iLock guards that task and iCredentials. Disposing the session
 * disposes the REST API it was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.Qobuz
{
    public class QobuzSession : IStreamingServiceSession, IDisposable
    {
        private readonly IRestApi iRestApi;
        private readonly object iLock;
        private readonly IStreamingServiceAuthenticator<QobuzCredentials> iAuthenticator;
        private readonly string iApplicationToken;
        /// <summary>
        /// Login in progress, shared by every caller that hits an authentication error while it
        /// runs; it is cleared once it completes.
        /// </summary>
        private Task<QobuzCredentials> iReauthenticateTask;
        private QobuzCredentials iCredentials;

        public QobuzSession(IRestApi aRestApi, string aApplicationToken, QobuzCredentials aCredentials,
                            IStreamingServiceAuthenticator<QobuzCredentials> aAuthenticator)
        {
            iApplicationToken = aApplicationToken;
            iRestApi = aRestApi;
            iAuthenticator = aAuthenticator;
            iCredentials = aCredentials;
            iLock = new object();
        }




        /// <summary>
        /// GetBaseException unwraps the aggregate, so a nested authentication error still triggers
        /// the retry. The retry blocks a pool thread on task.Wait, which throws an
        /// AggregateException if the second attempt fails. Under NotOnCanceled, a cancelled first
        /// attempt leaves the returned task cancelled.
        /// </summary>
        public Task<IRestResponse<T>> Execute<T>(IRestRequest aRequest, CancellationToken aCancellationToken)
        {
            AppendParameters(aRequest);
            return iRestApi.Execute<T>(aRequest, aCancellationToken)
                           .ContinueWith(aTask =>
                           {
                               if (aTask.IsFaulted)
                               {
                                   if (aTask.Exception.GetBaseException() is RestAuthenticationError)
                                   {
                                       ReAuthenticate(aCancellationToken);

                                       // Stamp again after login so the retry carries the new user
                                       // token; AppendParameters removes the old one first.
                                       AppendParameters(aRequest);
                                       var task = iRestApi.Execute<T>(aRequest, aCancellationToken);
                                       task.Wait();
                                       return task.Result;
                                   }
                                   throw aTask.Exception;
                               }
                               return aTask.Result;
                           }, aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }
        
        public Task<IRestResponse> Execute(IRestRequest aRequest, CancellationToken aCancellationToken)
        {
            AppendParameters(aRequest);
            return iRestApi.Execute(aRequest, aCancellationToken)
                           .ContinueWith(aTask =>
                           {
                               if (aTask.IsFaulted)
                               {
                                   // This overload checks only the direct inner exception. It also
                                   // treats NotFoundError as a lost login when the URL starts with
                                   // "sessions"; the same NotFoundError on "album/get" is
                                   // rethrown.
                                   if (aTask.Exception.InnerException is RestAuthenticationError
                                       || (aRequest.Url.StartsWith("sessions")
                                           && aTask.Exception.InnerException is NotFoundError))
                                   {
                                       ReAuthenticate(aCancellationToken);
                                       AppendParameters(aRequest);
                                       var task = iRestApi.Execute(aRequest, aCancellationToken);
                                       task.Wait();
                                       return task.Result;
                                   }
                                   throw aTask.Exception;
                               }
                               return aTask.Result;
                           }, aCancellationToken, TaskContinuationOptions.NotOnCanceled, TaskScheduler.Default);
        }

        /// <summary>
        /// Collapses concurrent logins into one. The first caller starts iAuthenticator.Login and
        /// later callers reuse that task. Each caller waits on it outside the lock, so other
        /// requests are not blocked meanwhile.
        /// </summary>
        private void ReAuthenticate(CancellationToken aCancellationToken)
        {
            Task<QobuzCredentials> task = null;
            lock (iLock)
            {
                if (iReauthenticateTask == null)
                {
                    iReauthenticateTask = iAuthenticator.Login(aCancellationToken);
                }
                // The Login task is not awaited here. The wait below blocks, and task.Result
                // rethrows wrapped if the login failed.
                task = iReauthenticateTask;
            }

            // Wait outside the lock, without throwing, so the completed task can be cleared below.
            ((IAsyncResult)task).AsyncWaitHandle.WaitOne();

            lock (iLock)
            {
                // Only a caller that still sees this same completed task clears it, so a newer
                // login started by someone else is kept.
                if (iReauthenticateTask == task && task.IsCompleted)
                {
                    iReauthenticateTask = null;
                }
                // A failed login throws here as an AggregateException, which faults the Execute
                // continuation and skips the retry; iCredentials is then left unchanged.
                iCredentials = task.Result;
            }
        }

        /// <summary>
        /// Removes the first existing app_id and user_auth_token, so a retry replaces rather than
        /// duplicates them. It then adds app_id, and adds the token only while iCredentials reports
        /// authenticated.
        /// </summary>
        private void AppendParameters(IRestRequest request)
        {
            // Build list of parameters to remove
            var queryStringsToRemove = new List<string> {"app_id", "user_auth_token"};


            foreach (var parm in queryStringsToRemove)
            {
                // Remove query strings if they already exist
                if (request.Parameters.Any(p => p.Id == parm))
                {
                    request.RemoveRequestParameter(request.Parameters.FirstOrDefault(p => p.Id == parm));
                }
            }


            lock (iLock)
            {
                request.AddQueryString("app_id", iApplicationToken);

                if (iCredentials.IsAuthenticated)
                {
                    request.AddQueryString("user_auth_token", iCredentials.UserAuthToken);
                }
            }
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

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the REST API is disposed; a call with disposing false does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;

            iRestApi.Dispose();
        }
    }
}
