/*
 * Drives a login modal for a streaming service. The service id from the navigation parameters
 * selects, through the model, the OAuth handler that supplies the login URL and cookie domains and
 * that recognises the redirect that ends the login. The view passes each navigated URI to Finish,
 * which closes the modal once the handler parses that URI successfully. Disposal only sets a flag,
 * and after that Finish returns false.
 */
using System;
using System.Collections.Generic;

using MvvmCross.Core.ViewModels;

using Kazoo.Core.Models;
using Kazoo.Core.ViewModels.Types;

namespace Kazoo.Core
{
    /// <summary>
    /// ViewModel for login modal
    /// </summary>
    public class OAuthLoginViewModel : NavigableViewModel<StreamingServiceNavigationParameters>, IOAuthLoginViewModel, IDisposable
    {
        private bool disposed = false;

        public OAuthLoginViewModel(IModel aModel)
            : base(aModel)
        {
            CommandClose = new MvxCommand(DoClose);
        }

        public override bool IsRoot => true;

        public string LoginButtonIcon { get; } = string.Empty;

        /// <summary>
        /// This is computed on every read, so it reflects the handler the model holds for the
        /// service id at that moment rather than a cached value.
        /// </summary>
        public string LoginUrl => GetLoginUrl();

        public string LoginTitle => GetLoginTitle();

        public IEnumerable<string> CookieDomains => GetCookieDomains();

        public IMvxCommand CommandClose { get; }

        public bool Finish(Uri uri)
        {
            return DoCheckFinish(uri);
        }

        private string GetLoginUrl()
        {
            return iModel.GetStreamingServiceFor(Parameters.ServiceId).OAuthHandler.GetLoginUrl();
        }

        /// <summary>
        /// Only one service id is recognised; any other id throws instead of returning a title.
        /// </summary>
        private string GetLoginTitle()
        {
            string title = null;
            
            if (Parameters.ServiceId == "tidalhifi.com")
            {
                title = "TIDAL";
            }
            else
            {
                throw new Exception("Unknown service...");
            }

            return $"Login with {title}";
        }

        private IEnumerable<string> GetCookieDomains()
        {
            return iModel.GetStreamingServiceFor(Parameters.ServiceId).OAuthHandler.CookieDomains;
        }

        private bool DoCheckFinish(Uri uri)
        {
            if (disposed)
            {
                return false;
            }

            // The model is looked up again on each call, so Parameters must already be set by the
            // time the view starts reporting URIs.
            var handled = iModel.GetStreamingServiceFor(Parameters.ServiceId).OAuthHandler.TryParseRedirectUrl(uri).Success;

            if (handled)
            {
                Close();
            }

            return handled;
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !disposed)
            {
                disposed = true;
            }
        }

        #endregion IDisposable

        private void DoClose()
        {
            Close(this);
        }
    }
}
