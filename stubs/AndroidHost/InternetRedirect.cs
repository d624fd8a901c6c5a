// Stand-in for this machine's network reaching the web: while it lives, every HttpClient request of
// the process for https://<host>/<path> is sent to the Internet stand-in at <address><host>/<path>
// (through the HTTP handler's diagnostic events, so no request code changes). Requests to 127.0.0.1
// (the stand-in itself, the app's mocking server) are left alone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;

namespace AndroidHost
{
    public sealed class InternetRedirect : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>, IDisposable
    {
        private readonly string iAddress;
        private readonly List<IDisposable> iSubscriptions = new List<IDisposable>();

        public InternetRedirect(string aAddress)
        {
            iAddress = aAddress.TrimEnd('/') + "/";
            lock (iSubscriptions)
            {
                iSubscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));
            }
        }

        public void OnNext(DiagnosticListener aListener)
        {
            if (aListener.Name == "HttpHandlerDiagnosticListener")
            {
                lock (iSubscriptions)
                {
                    iSubscriptions.Add(aListener.Subscribe(this));
                }
            }
        }

        public void OnNext(KeyValuePair<string, object> aEvent)
        {
            if (aEvent.Key == "System.Net.Http.HttpRequestOut.Start"
                && aEvent.Value?.GetType().GetProperty("Request")?.GetValue(aEvent.Value) is HttpRequestMessage request
                && request.RequestUri.IsAbsoluteUri && !request.RequestUri.IsLoopback)
            {
                request.RequestUri = new Uri(iAddress + request.RequestUri.Host + request.RequestUri.PathAndQuery);
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception aError)
        {
        }

        public void Dispose()
        {
            lock (iSubscriptions)
            {
                iSubscriptions.ForEach(s => s.Dispose());
                iSubscriptions.Clear();
            }
        }
    }
}
