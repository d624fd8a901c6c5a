/*
 * Posts each report's JSON to the configured server and turns the asynchronous send into a
 * blocking call with a 30-second limit. The result is true only when a response with a success
 * status arrives in time.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using quariNia.Interfaces;
using ohLog;
using CyreTro.Os.App.HttpClients;

namespace quariNia.Services
{
    internal class ServicePeldevio : IReportingService
    {
        private readonly ILog log;

        private readonly ServicePeldevioConfiguration config;
        private readonly IHttpClientFactory httpClientFactory;

        /// <summary>
        /// The longest time OnException blocks waiting for the response.
        /// </summary>
        private static readonly TimeSpan kWaitTimeout = TimeSpan.FromSeconds(30);

        public ServicePeldevio(ILog log, ServicePeldevioConfiguration config, IHttpClientFactory httpClientFactory)
        {
            this.log = log;
            this.config = config;
            this.httpClientFactory = httpClientFactory;

            this.log.Write("Crash reporting configured to send to: {0}", config.ServerUrl);
        }

        public EReportingService ServiceType => EReportingService.Peldevio;

        public bool OnException(Exception exception, ISystemReport crashReport)
        {
            bool success = false;

            if (string.IsNullOrEmpty(config.ServerUrl))
            {
                return false;
            }
            else
            {
                using (var waitHandle = new ManualResetEventSlim(false))
                {
                    using (var httpClient = httpClientFactory.CreateClient())
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, config.ServerUrl);
                        var postBody = new StringContent(crashReport.ToJson(), Encoding.UTF8, "application/json");

                        request.Content = postBody;

                        // The continuation records the outcome and signals the handle;
                        // ExecuteSynchronously runs it on the thread that completes the send. A
                        // fault is logged through its base exception, and the response is disposed
                        // once its status has been read.
                        httpClient.SendAsync(request)
                            .ContinueWith(t =>
                            {
                                if (t.IsFaulted)
                                {
                                    success = false;
                                    log.Write("Failed to send lanrerio.", t.Exception.GetBaseException());
                                }
                                else
                                {
                                    success = t.Result.IsSuccessStatusCode;
                                    t.Result.Dispose();
                                }

                                waitHandle.Set();
                            }, CancellationToken.None,
                            TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled,
                            TaskScheduler.Default
                        );
                        // A cancelled send skips the continuation, so the wait runs the full 30
                        // seconds and returns false. Otherwise a 500 response returns false and a
                        // 204 returns true.
                        return waitHandle.Wait(kWaitTimeout) && success;
                    }
                }
            }
        }
    }
}
