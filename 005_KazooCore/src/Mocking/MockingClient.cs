/*
 * Sends scripts as the body of HTTP POST requests to a server at a given address and port, and
 * returns each reply as a success flag with a message. The constructor starts a background probe
 * that posts the script "empty" until the server answers with success or the timeout passes. Every
 * Execute first runs the same probe under a shared lock, so a call waits for a probe that is still
 * running and skips probing once the server has answered. Post runs the asynchronous request, and
 * DoPost blocks on an event until one of Post's callbacks has filled in the result.
 */
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System;
using ohLog;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Kazoo.Core.Mocking
{
    /// <summary>
    /// Result of one script run, carried as a JSON object with the keys Success and Message in both
    /// directions.
    /// </summary>
    public class MockingResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public string ToJson()
        {
            return new JObject
            {
                ["Success"] = this.Success,
                ["Message"] = this.Message
            }.ToString();
        }
        /// <summary>
        /// Reads the server's reply and takes both keys from it; a body that is not a JSON object
        /// throws in JObject.Parse.
        /// </summary>
        public static MockingResult ParseJson(string aJson)
        {
            var o = JObject.Parse(aJson);
            return new MockingResult
            {
                Success = o["Success"].Value<bool>(),
                Message = o["Message"].Value<string>()
            };
        }
    }

    public class MockingClient : IDisposable
    {
        public const uint kDefaultPort = 12055;
        /// <summary>
        /// Deadline for the constructor's probe and for the one-argument Execute.
        /// </summary>
        public const uint kTimeoutMilliseconds = 5000;

        readonly string iUri;
        bool iStarted;
        readonly object iAwaitLock;

        ILog iLog;

        public MockingClient(string aAddress, uint aPort, ILog aLog)
        {
            iLog = aLog;
            // The URI holds only scheme, host and port, so every post targets the server root.
            iUri = string.Format(@"http://{0}:{1}", aAddress, aPort);
            iLog.Write(string.Format(@"Mocking Client using uri: {0}", iUri));
            iStarted = false;
            iAwaitLock = new object();
            // The task is not awaited. The probe runs on a pool thread and holds iAwaitLock for
            // its whole loop, so an Execute called soon after construction blocks until the probe
            // ends.
            Task.Factory.StartNew(() => AwaitServer(kTimeoutMilliseconds));
        }

        public MockingResult Execute(string aScript)
        {
            return Execute(aScript, kTimeoutMilliseconds);
        }

        public MockingResult Execute(string aScript, uint aTimeoutMilliseconds)
        {
            // Returns a timeout result without posting the script when the server has not answered
            // a probe within the given time.
            if (!AwaitServer(aTimeoutMilliseconds))
            {
                iLog.Write(@"MockingClient timed out");
                return new MockingResult { Success = false, Message = "Mocking Server Timeout" };
            }
            return DoPost(aScript);
        }

        /// <summary>
        /// Once iStarted is set it is never cleared, so later calls return true at once. Otherwise
        /// it posts "empty" again and again, and checks the deadline only after each post returns,
        /// so a slow post can carry the wait past aTimeoutMilliseconds. Example: with 5000 ms and
        /// posts that each fail after 1 s, five probes run and the result is false.
        /// </summary>
        bool AwaitServer(uint aTimeoutMilliseconds)
        {
            lock (iAwaitLock)
            {
                if (!iStarted)
                {
                    DateTime startTime = DateTime.Now;
                    do
                    {
                        if (DoPost("empty").Success)
                        {
                            iStarted = true;
                        }
                    } while (!iStarted && DateTime.Now < startTime.AddMilliseconds(aTimeoutMilliseconds));
                }
                return iStarted;
            }
        }

        MockingResult DoPost(string aScript)
        {
            // Turns the callback-based Post into a blocking call. Each callback stores the result
            // before it sets the event, so WaitOne returns only after result has been assigned.
            using (ManualResetEvent waitHandle = new ManualResetEvent(false))
            {
                MockingResult result = null;
                Post(
                 iUri,
                 aScript,
                 (success) =>
                 {
                     result = MockingResult.ParseJson(success);
                     waitHandle.Set();
                 },
                 (failure) =>
                 {
                     // Network and parse errors become a failed result that carries the exception
                     // message; they do not propagate to the caller.
                     iLog.Write("MockingClient script failed to run: " + failure.Message);
                     result = new MockingResult { Success = false, Message = failure.Message};
                     waitHandle.Set();
                 }
             );
                waitHandle.WaitOne();
                return result;
            }
        }

        void Post(string aEndpoint, string aPayload, Action<string> aResponse, Action<Exception> aFailure)
        {
            var httpWebRequest = (HttpWebRequest)WebRequest.Create(aEndpoint);
            httpWebRequest.Method = "POST";

            try
            {
                // Three try blocks send errors to aFailure: errors raised when the request starts,
                // while the payload is written, and while the reply is read.
                httpWebRequest.BeginGetRequestStream(asyncResult =>
             {
                 // send the data, end the request
                 try
                 {
                     using (var streamWriter = new StreamWriter(httpWebRequest.EndGetRequestStream(asyncResult)))
                     {
                         // The body is the raw script text, and no content type is set.
                         streamWriter.Write(aPayload);
                         streamWriter.Flush();
                     }

                     httpWebRequest.BeginGetResponse(goGetResult =>
                    {
                        try
                        {
                            // get and return the response
                            using (var streamReader = new StreamReader(((HttpWebResponse)httpWebRequest.EndGetResponse(goGetResult)).GetResponseStream()))
                            {
                                string jsonResponse = streamReader.ReadToEnd();
                                // This call sits inside the try, so an exception thrown by the
                                // callback, such as a JSON parse failure, is caught below and
                                // reported through aFailure.
                                aResponse(jsonResponse);
                            }
                        }
                        catch (Exception ex)
                        {
                            aFailure(ex);
                        }
                    }, httpWebRequest);

                 }
                 catch (Exception ex)
                 {
                     aFailure(ex);
                 }
             }, httpWebRequest);

            }
            catch (Exception ex)
            {
                aFailure(ex);
            }
        }

        public void Dispose()
        {
        }
    }
}
