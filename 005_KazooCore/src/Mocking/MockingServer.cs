/*
 * Runs an HTTP endpoint through which a client drives the mocks at run time. The constructor
 * registers the auto-update, ticketing, registration and network mocks with a Mockable under named
 * keys, then starts the server. Each request body is run as a script against those mocks and
 * answered with a JSON success flag and message. Devices injected through the network mock are
 * tracked, so Wait can check them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ohLog;
using CyreTro.Http;
using CyreTro.Os;
using CyreTro.Os.App;

namespace Kazoo.Core.Mocking
{
    public class MockingServer : IDisposable
    {
        private const uint kMaxHttpConnections = 20;
        public const uint kDefaultPort = 12055;
        private readonly IWatchableThread watchableThread;
        private readonly ILog iLog;
        private readonly IHttpFramework iHttpFramework;
        private readonly IList<IInjectorDevice> iDeviceList;
        private readonly MockModelAutoUpdate iModelAutoUpdate;
        private readonly MockTicketFactory iTicketFactory;
        private readonly MockRegistrationEndpoint iRegistrationEndpoint;

        public MockingServer(IWatchableThread watchableThread, TopologyNetwork topologyNetwork, IHttpFrameworkFactory aHttpFrameworkFactory, ILog aLog, uint aPort)
        {
            this.watchableThread = watchableThread;
            this.iLog = aLog;
            this.iDeviceList = new List<IInjectorDevice>();

            Mockable mockable = new Mockable();

            // The mocks are built with the topology network as their watchable thread, not the
            // watchableThread argument.
            iModelAutoUpdate = new MockModelAutoUpdate(topologyNetwork);
            mockable.Add("autoupdate", iModelAutoUpdate);

            iTicketFactory = new MockTicketFactory(topologyNetwork);
            mockable.Add("ticketing", iTicketFactory);

            iRegistrationEndpoint = new MockRegistrationEndpoint(topologyNetwork);
            mockable.Add("registration", iRegistrationEndpoint);

            // Injected devices are added to and removed from both iDeviceList, read by
            // WaitDevices, and the topology network.
            mockable.Add("network", new InjectorMock(topologyNetwork, aHttpFrameworkFactory,
                d => {
                    iDeviceList.Add(d);
                    topologyNetwork.Add(d);
                },
                d => {
                    iDeviceList.Remove(d);
                    topologyNetwork.Remove(d);
                },
                iLog
                ));

            this.iHttpFramework = aHttpFrameworkFactory.Create(handler =>
            {
                return Task.Factory.StartNew(() =>
                {
                    HttpRequest request = new HttpRequest(new HttpEnvironment(handler).Environment());

                    MockingResult result = new MockingResult();
                    // Any exception from the script becomes a failed result carrying its message;
                    // a response is sent in both cases.
                    try
                    {
                        using (var reader = new StreamReader(request.RequestBody))
                        {
                            // Wait is passed to the runner, which may call it while the script
                            // runs.
                            new MockableScriptRunner().Run(Wait, reader, mockable);
                        }
                        result.Success = true;
                        result.Message = string.Empty;
                    }
                    catch (Exception exception)
                    {
                        result.Success = false;
                        result.Message = exception.Message;
                    }
                    iLog.Write("MockingServer response {0} - {1}:", result.Success, result.Message);
                    request.Send(System.Text.Encoding.UTF8.GetBytes(result.ToJson()), "application/json");
                });

            }, kMaxHttpConnections);

            iHttpFramework.Port = aPort;
            iHttpFramework.Start();
        }

        public IModelAutoUpdate AutoUpdate
        {
            get
            {
                return iModelAutoUpdate;
            }
        }

        public ITicketFactory TicketFactory
        {
            get
            {
                return iTicketFactory;
            }
        }

        public peldevioRegistration.IRegistrationEndpoint RegistrationEndpoint
        {
            get
            {
                return iRegistrationEndpoint;
            }
        }

        /// <summary>
        /// Returns only when two device checks in one pass both succeed, each preceded by an empty
        /// action sent through watchableThread.Execute. While devices report not ready, it keeps
        /// looping.
        /// </summary>
        private void Wait()
        {
            while (true)
            {
                watchableThread.Execute(()=>
                {
                });

                if (WaitDevices())
                {
                    watchableThread.Execute(() =>
                    {
                    });

                    if (WaitDevices())
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Calls Wait on every device even after one returns false, since &amp;= does not
        /// short-circuit. An empty list counts as ready.
        /// </summary>
        private bool WaitDevices()
        {
            bool devicesReady = true;
            foreach (IInjectorDevice device in iDeviceList)
            {
                devicesReady &= device.Wait();
            }
            return devicesReady;
        }

        /// <summary>
        /// Only the HTTP framework is released; the mocks are left as they are.
        /// </summary>
        public void Dispose()
        {
            iHttpFramework.Dispose();
        }
    }
}
