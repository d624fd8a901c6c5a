/*
 * Checks the synchronous actions of CpProxyBelbeTixExakt22 against StandInExakt, a DeviceService
 * answering in process through a CpDevice. Successful actions read and change UpdateStatus;
 * failures reach the caller as ProxyError carrying the service's error code.
 */
using CyreTro.Net.ControlPoint;
using CyreTro.Net.ControlPoint.Proxies;
using Xunit;

namespace AppTests.ControlPointProxies
{
    // A player's update service, answering in process: it reports its update status, and applying
    // an update either starts it or fails with the error the test sets.
    internal class StandInExakt : DeviceService
    {
        public string UpdateStatus = "{\"status\":\"available\"}";
        /// <summary>
        /// Zero lets ApplyUpdate succeed; any other value is reported as the action's error code.
        /// </summary>
        public uint ApplyError;

        public StandInExakt()
            : base("belbe.tix", "Exakt2", 2)
        {
            EnableAction("GetUpdateStatus", a => a.SetOutput("UpdateStatus", UpdateStatus));
            EnableAction("ApplyUpdate", a =>
            {
                // On error the status is left as it was, which the failure test checks.
                if (ApplyError != 0)
                {
                    a.ReportError(ApplyError, "Requires boot into alternate");
                    return;
                }
                UpdateStatus = "{\"status\":\"applying\"}";
            });
        }
    }

    public class CpProxyBelbeTixExakt22Tests
    {
        [Fact]
        public void SyncActionsReadAndApplyTheUpdate()
        {
            var service = new StandInExakt();
            using (var proxy = new CpProxyBelbeTixExakt22(new CpDevice(service)))
            {
                // Status is read before and after applying, so the change made by ApplyUpdate
                // shows.
                proxy.SyncGetUpdateStatus(out string before);
                proxy.SyncApplyUpdate();
                proxy.SyncGetUpdateStatus(out string after);

                Assert.Equal("{\"status\":\"available\"}", before);
                Assert.Equal("{\"status\":\"applying\"}", after);
            }
        }

        [Fact]
        public void FailedActionsReachTheCallerAsProxyError()
        {
            // 803 makes ApplyUpdate fail with that code.
            var service = new StandInExakt { ApplyError = 803 };
            using (var proxy = new CpProxyBelbeTixExakt22(new CpDevice(service)))
            using (var missing = new CpProxyBelbeTixExakt22(new CpDevice()))
            {
                Assert.Equal(803u, Assert.Throws<ProxyError>(() => proxy.SyncApplyUpdate()).Code);
                Assert.Equal("{\"status\":\"available\"}", service.UpdateStatus);
                // An action the service does not offer, and a device without the service.
                Assert.Equal(401u, Assert.Throws<ProxyError>(() => proxy.SyncGetChannelMap(out string map)).Code);
                Assert.Equal(404u, Assert.Throws<ProxyError>(() => missing.SyncGetUpdateStatus(out string status)).Code);
            }
        }
    }
}
