using System;
using System.IO;
using System.Net.Sockets;
using System.Collections.Generic;

namespace CyreTro.Http
{
    /// <summary>
    /// Per-request environment: the request path segments plus a string-keyed bag of values.
    /// </summary>
    public interface IHttpEnvironment
    {
        IEnumerable<String> Path { get; }
        Object this[String aKey] { get; set; }
    }

    /// <summary>
    /// Http server providing generic asynchronous service
    /// </summary>
    /// <remarks>Thread safe except where stated otherwise.
    /// </remarks>
    public interface IHttpFramework : IDisposable
    {
        /// <summary>
        /// Start listening for connections
        /// </summary>
        void Start();

        //Unsafe as attempts to write can race with attempts to connect on a different thread
        uint Port { get; set; }

        //snapshot of all connections that can change at any time, entries can be for closed connections
        IEnumerable<CyreTro.Tcp.ITcpSessionDiagnostics> GetTcpDiagnostics();
        /// <summary>
        /// Builds a URI on this server for the given path segments.
        /// </summary>
        String GetUri(IEnumerable<string> aPath);
        //generally safe, but relies on BindableListener.GetPublicIpAddress()
        String Address { get; set; }
    }
}
