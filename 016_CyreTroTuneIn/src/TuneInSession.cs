using System;
using System.Threading;
using System.Threading.Tasks;
using CyreTro.MediaEndpoint.Support;

namespace CyreTro.TuneIn
{
    /// <summary>
    /// Wraps an IRestApi and asks every request for JSON, with the partner id and, once known, the
    /// user name. The password is sent only with requests that need it (presets and folders). The
    /// session counts as authenticated when it has both user name and password.
    /// </summary>
    public class TuneInSession : IDisposable
    {
        private readonly IRestApi iRestApi;
        private readonly TuneInSessionOptions iOptions;
        private readonly object iLock;
        private string iUsername;
        private string iPassword;

        public TuneInSession(IRestApi aRestApi, TuneInSessionOptions aOptions)
        {
            iRestApi = aRestApi;
            iOptions = aOptions;
            iLock = new object();
        }

        public bool IsAuthenticated
        {
            get
            {
                lock (iLock)
                {
                    return !string.IsNullOrEmpty(iUsername) && !string.IsNullOrEmpty(iPassword);
                }
            }
        }

        public string Username
        {
            get
            {
                lock (iLock)
                {
                    return iUsername;
                }
            }
            set
            {
                lock (iLock)
                {
                    iUsername = value;
                }
            }
        }

        public string Password
        {
            set
            {
                lock (iLock)
                {
                    iPassword = value;
                }
            }
        }

        public Task<IRestResponse<T>> Execute<T>(IRestRequest aRequest, CancellationToken aCancellationToken, bool aPasswordRequired = false)
        {
            AppendParameters(aRequest, aPasswordRequired);
            return iRestApi.Execute<T>(aRequest, aCancellationToken);
        }

        public Task<IRestResponse> Execute(IRestRequest aRequest, CancellationToken aCancellationToken, bool aPasswordRequired = false)
        {
            AppendParameters(aRequest, aPasswordRequired);
            return iRestApi.Execute(aRequest, aCancellationToken);
        }

        /// <summary>
        /// A request that needs the password is sent without one while none is set, and the
        /// service refuses it.
        /// </summary>
        private void AppendParameters(IRestRequest aRequest, bool aPasswordRequired)
        {
            aRequest.AddQueryString("render", "json");
            if (!string.IsNullOrEmpty(iOptions.PartnerId))
            {
                aRequest.AddQueryString("partnerId", iOptions.PartnerId);
            }

            lock (iLock)
            {
                if (!string.IsNullOrEmpty(iUsername))
                {
                    aRequest.AddQueryString("username", iUsername);
                }
                if (aPasswordRequired && !string.IsNullOrEmpty(iPassword))
                {
                    aRequest.AddQueryString("password", iPassword);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the wrapped IRestApi, which the session therefore owns.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                iRestApi.Dispose();
            }
        }
    }
}
