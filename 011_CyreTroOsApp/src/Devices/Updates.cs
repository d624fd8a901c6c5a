using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CyreTro.Os.App;

namespace ohOs.Topology.Updates
{
    /// <summary>
    /// A player's firmware update service: whether an update is offered (software status), and
    /// applying it or recovering the firmware. A V1 service shows its progress in the executor
    /// status; a V2 one gives a job id whose progress the job status shows.
    /// </summary>
    public interface IProxyUpdate : IDisposable
    {
        bool SupportsV2 { get; }
        IWatchable<IExecutorStatus> ExecutorStatus { get; }
        IWatchable<ISoftwareStatus> SoftwareStatus { get; }
        IWatchable<IJobStatus> JobStatus { get; }
        Task Apply();
        Task Recover();
        Task<uint> Apply2();
        Task<uint> Recover2();
    }

    public interface IJobStatus
    {
        IEnumerable<IJob> Jobs { get; }
    }

    public interface IJob
    {
        uint Id { get; }
        EJobStatus Status { get; }
        EJobOutcome Outcome { get; }
        string CloseMessage { get; }
    }

    public interface IExecutorStatus
    {
        EExecutorStatus Status { get; }
    }

    public interface ISoftwareStatus
    {
        ESoftwareStatus Status { get; }
        IUpdateInfo UpdateInfo { get; }
    }

    public interface IUpdateInfo
    {
        IEnumerable<ISoftwareUpdate> Updates { get; }
    }

    public interface ISoftwareUpdate
    {
        string Version { get; }
        string Date { get; }
    }

    public enum EJobStatus
    {
        Running,
        Stopped
    }

    public enum EJobOutcome
    {
        Unknown,
        Success
    }

    public enum EExecutorStatus
    {
        eIdle,
        eUpdating,
        eDone,
        eError
    }

    public enum ESoftwareStatus
    {
        eUnknown,
        eChecking,
        eError,
        eUpdateAvailable,
        eUpdatedToLatest
    }
}
