/*
 * Declares the contracts for the scheduled full and partial sync managers and the poll manager.
 * Each sync manager carries its next run time, run interval and the field and group mappings it
 * syncs with. The partial manager also holds a delta search token between runs.
 */
using System;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core
{
    /// <summary>
    /// Only this manager is IDisposable, so whoever owns it must dispose it when finished.
    /// </summary>
    public interface IFullSyncManager : IDisposable
    {
        DateTime NextRunTime { get; set; }
        int RunInterval { get; set; }
        ADFieldMapping UserFieldMappings { get; set; }
        ADGroupMapping GroupMapping { get; set; }

        void RunInitial();
    }

    public interface IPartialSynchManager
    {
        DateTime NextRunTime { get; set; }
        int RunInterval { get; set; }
        void Run();
        void RunInitial();
        ADFieldMapping UserFieldMappings { get; set; }
        ADGroupMapping GroupMapping { get; set; }

        byte[] DeltaSearchToken { get; set; }
    }

    public interface IPureAccessPollManager
    {
        PureAccessPollResult Run();
    }
}
