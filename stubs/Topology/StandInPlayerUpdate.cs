// Stand-in for a player's firmware and configuration services (a host): the volkano service
// (identity, software version, rebooting into the fallback mode and back), the update service
// (the update offered, applied step by step through its job and executor status, after which the
// player restarts with the new firmware) and the config-app service (room name, source names and
// visibility, streaming-service enables). See README "Mock network".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyreTro.Net.ControlPoint;
using CyreTro.Os.App;
using ohOs.Topology.Updates;

namespace CyreTro.Os
{
    public partial class StandInPlayer
    {
        internal const uint kErrorInvalidValue = 802;
        internal const uint kErrorBootIntoOtherMode = 803;
        private const int kNameLengthMax = 20;
        private static readonly TimeSpan kStepTime = TimeSpan.FromMilliseconds(100);
        private static readonly Type[] kFallbackServices = { typeof(IProxyVolkano), typeof(IProxyUpdate) };

        private readonly Dictionary<string, bool> iStreamingServices = new Dictionary<string, bool>();
        private string iSoftwareVersion = "1.0.0";
        private ISoftwareUpdate iUpdate;
        private bool iUpdaterV1;
        private string iUpdateNeeds;
        internal readonly Watchable<ISoftwareStatus> SoftwareStatus;
        internal readonly Watchable<IExecutorStatus> ExecutorStatus;
        internal readonly Watchable<IJobStatus> JobStatus;

        /// <summary>
        /// In fallback mode a player offers only its volkano and update services.
        /// </summary>
        internal bool InFallback { get; private set; }

        private string Mode { get { return InFallback ? "fallback" : "main"; } }

        private ISoftwareStatus NewSoftwareStatus()
        {
            return iUpdate == null ? new Software(ESoftwareStatus.eUpdatedToLatest, new ISoftwareUpdate[0]) : new Software(ESoftwareStatus.eUpdateAvailable, new[] { iUpdate });
        }

        /// <summary>
        /// The update and configuration commands of the mock network; true when the player restarts.
        /// </summary>
        internal bool ExecuteUpdate(string aCommand, IList<string> a)
        {
            switch (aCommand)
            {
                case "software":
                    iSoftwareVersion = a[0];
                    return true;
                case "update":
                    iUpdate = a[0] == "none" ? null : new SoftwareUpdate(a[0], Arg(a, 1) ?? string.Empty);
                    SoftwareStatus.Update(NewSoftwareStatus());
                    break;
                case "updater": iUpdaterV1 = a[0] == "v1"; break;
                case "needs": iUpdateNeeds = a[0] == "none" ? null : a[0]; break;
                case "service": iStreamingServices[a[0]] = Bool(a[1]); break;
            }
            return false;
        }

        /// <summary>
        /// Installs the update offered (or, to recover, the firmware it runs) as a new job: running,
        /// then stopped with success, and the player restarts in main mode. Where the update needs
        /// the other mode, it fails with 803.
        /// </summary>
        private uint Install(bool aRecover)
        {
            if (iUpdateNeeds != null && iUpdateNeeds != Mode)
            {
                throw new ProxyError(kErrorBootIntoOtherMode, "Boot into " + iUpdateNeeds + " mode to update");
            }
            var version = aRecover || iUpdate == null ? iSoftwareVersion : iUpdate.Version;
            var id = NewId();
            SetJob(new Job(id, EJobStatus.Running, EJobOutcome.Unknown));
            ExecutorStatus.Update(new ExecutorState(EExecutorStatus.eUpdating));
            Later(() =>
            {
                iSoftwareVersion = version;
                if (iUpdate != null && iUpdate.Version == version)
                {
                    iUpdate = null;
                }
                SoftwareStatus.Update(NewSoftwareStatus());
                SetJob(new Job(id, EJobStatus.Stopped, EJobOutcome.Success));
                ExecutorStatus.Update(new ExecutorState(EExecutorStatus.eDone));
                Reboot(false);
            });
            return id;
        }

        private void SetJob(IJob aJob)
        {
            JobStatus.Update(new JobList(JobStatus.Value.Jobs.Where(j => j.Id != aJob.Id).Concat(new[] { aJob }).ToList()));
        }

        /// <summary>
        /// The player leaves the network and comes back a moment later in the mode asked for (once,
        /// should a command have brought it back meanwhile).
        /// </summary>
        private void Reboot(bool aFallback)
        {
            iNetwork.Remove(this);
            Later(() =>
            {
                InFallback = aFallback;
                ExecutorStatus.Update(new ExecutorState(EExecutorStatus.eIdle));
                iNetwork.Remove(this);
                iNetwork.Add(this);
            });
        }

        private void Later(Action aAction)
        {
            Task.Delay(kStepTime).ContinueWith(t => iThread.Schedule(aAction));
        }

        /// <summary>
        /// The config-app keys: the room name, each source's name and visibility (keyed by its
        /// system name without spaces, brackets or underscores) and each streaming service's enable.
        /// </summary>
        private IEnumerable<ConfigKey> ConfigKeys()
        {
            yield return new ConfigKey("ProductRoom", () => Room.Value, v => Room.Update(v));
            yield return new ConfigKey("RadioTuneInUserName", () => iRadioAccount, v => iRadioAccount = v);
            foreach (var source in iSources)
            {
                var key = "Source" + new string(source.SystemName.Where(c => !" ()_".Contains(c)).ToArray());
                yield return new ConfigKey(key + "Name", () => source.Name, v =>
                {
                    source.Name = v;
                    PublishSources();
                });
                yield return new ConfigKey(key + "Visible", () => source.Visible, v =>
                {
                    source.Visible = v;
                    PublishSources();
                });
            }
            foreach (var service in iStreamingServices.Keys.ToList())
            {
                yield return new ConfigKey(service + "Enabled", () => iStreamingServices[service], v => iStreamingServices[service] = v);
            }
        }

        private ConfigKey ConfigKeyNamed(string aKey)
        {
            var key = ConfigKeys().FirstOrDefault(k => k.Key == aKey);
            if (key == null)
            {
                throw new ProxyError(kErrorIdNotFound, "No key " + aKey);
            }
            return key;
        }

        /// <summary>
        /// A text key (1 to 20 characters) or a flag (0 or 1).
        /// </summary>
        private class ConfigKey : IConfigurationKeyValue, IEnumValueMetadata, IStringValueMetadata
        {
            private readonly Func<string> iGet;
            private readonly Action<string> iSet;
            private readonly bool iFlag;

            public ConfigKey(string aKey, Func<string> aGet, Action<string> aSet)
            {
                Key = aKey;
                iGet = aGet;
                iSet = aSet;
            }

            public ConfigKey(string aKey, Func<bool> aGet, Action<bool> aSet)
                : this(aKey, () => aGet() ? "1" : "0", v => aSet(v == "1"))
            {
                iFlag = true;
            }

            public string Key { get; }
            public bool RequiresReboot { get { return false; } }
            public IEnumValueMetadata EnumValueMetadata { get { return iFlag ? this : null; } }
            public IStringValueMetadata StringValueMetadata { get { return iFlag ? null : this; } }
            public IEnumerable<int> Values { get { return new[] { 0, 1 }; } }
            public int MinLength { get { return 1; } }
            public int MaxLength { get { return kNameLengthMax; } }

            public string Get()
            {
                return iGet();
            }

            public void Set(string aValue)
            {
                if (iFlag ? aValue != "0" && aValue != "1" : aValue == null || aValue.Length < MinLength || aValue.Length > MaxLength)
                {
                    throw new ProxyError(kErrorInvalidValue, "Invalid value for " + Key);
                }
                iSet(aValue);
            }
        }

        private class VolkanoProxy : Proxy, IProxyVolkano
        {
            public VolkanoProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public string MacAddress { get { return iPlayer.Udn; } }
            public string ProductId { get { return iPlayer.Udn; } }
            public string SoftwareVersion { get { return iPlayer.iSoftwareVersion; } }
            public Task BootToFallback() { return iPlayer.Invoke(() => iPlayer.Reboot(true)); }
            public Task BootToMain() { return iPlayer.Invoke(() => iPlayer.Reboot(false)); }
        }

        private class UpdateProxy : Proxy, IProxyUpdate
        {
            public UpdateProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public bool SupportsV2 { get { return !iPlayer.iUpdaterV1; } }
            public IWatchable<IExecutorStatus> ExecutorStatus { get { return iPlayer.ExecutorStatus; } }
            public IWatchable<ISoftwareStatus> SoftwareStatus { get { return iPlayer.SoftwareStatus; } }
            public IWatchable<IJobStatus> JobStatus { get { return iPlayer.JobStatus; } }
            public Task Apply() { return iPlayer.Invoke(() => { iPlayer.Install(false); }); }
            public Task Recover() { return iPlayer.Invoke(() => { iPlayer.Install(true); }); }
            public Task<uint> Apply2() { return iPlayer.Invoke(() => iPlayer.Install(false)); }
            public Task<uint> Recover2() { return iPlayer.Invoke(() => iPlayer.Install(true)); }
        }

        private class ConfigAppProxy : Proxy, IProxyConfigApp
        {
            public ConfigAppProxy(StandInPlayer aPlayer) : base(aPlayer) { }

            public Task<IEnumerable<IConfigurationKeyValue>> GetKeys()
            {
                return iPlayer.Invoke(() => iPlayer.ConfigKeys().Cast<IConfigurationKeyValue>().ToList().AsEnumerable());
            }

            public Task<string> GetValue(string aKey)
            {
                return iPlayer.Invoke(() => iPlayer.ConfigKeyNamed(aKey).Get());
            }

            public Task SetValue(string aKey, string aValue)
            {
                return iPlayer.Invoke(() => iPlayer.ConfigKeyNamed(aKey).Set(aValue));
            }
        }

        private class Software : ISoftwareStatus, IUpdateInfo
        {
            public Software(ESoftwareStatus aStatus, IEnumerable<ISoftwareUpdate> aUpdates)
            {
                Status = aStatus;
                Updates = aUpdates;
            }

            public ESoftwareStatus Status { get; }
            public IUpdateInfo UpdateInfo { get { return this; } }
            public IEnumerable<ISoftwareUpdate> Updates { get; }
        }

        private class SoftwareUpdate : ISoftwareUpdate
        {
            public SoftwareUpdate(string aVersion, string aDate)
            {
                Version = aVersion;
                Date = aDate;
            }

            public string Version { get; }
            public string Date { get; }
        }

        private class ExecutorState : IExecutorStatus
        {
            public ExecutorState(EExecutorStatus aStatus)
            {
                Status = aStatus;
            }

            public EExecutorStatus Status { get; }
        }

        private class JobList : IJobStatus
        {
            public JobList(IEnumerable<IJob> aJobs)
            {
                Jobs = aJobs;
            }

            public IEnumerable<IJob> Jobs { get; }
        }

        private class Job : IJob
        {
            public Job(uint aId, EJobStatus aStatus, EJobOutcome aOutcome)
            {
                Id = aId;
                Status = aStatus;
                Outcome = aOutcome;
                CloseMessage = aStatus == EJobStatus.Stopped ? "Updated" : string.Empty;
            }

            public uint Id { get; }
            public EJobStatus Status { get; }
            public EJobOutcome Outcome { get; }
            public string CloseMessage { get; }
        }
    }
}
