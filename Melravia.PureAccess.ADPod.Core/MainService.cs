/*
 * Hosts the polling loop of the AD pod. Start resolves the facades, config access and poll manager
 * from a Creator, and checks the local settings, the Pure Access connection, the Active Directory
 * connection and the AD configuration. Every 15 seconds it then polls Pure Access and hands the
 * returned interval, override flag and mappings to the full sync manager. The next full sync time
 * is kept in the local config and shared with FullSyncManager, and Stop ends the loop through a
 * volatile flag.
 */
using System;
using System.Threading;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Core
{
    /// <summary>
    ///     Call Start() to run the service in current thread, or StartInThread() to
    ///     start service in its own thread.
    /// </summary>
    public class MainService
    {
        #region VARIABLES

        /// <summary>
        /// Set only by InitializeService, so Run depends on Start having initialised successfully.
        /// </summary>
        Creator creator;

        private IActiveDirectoryFacade activeDirectoryFacade;
        private IPureAccessFacade pureAccessFacade;
        private ILocalConfigDao localConfigManager;
        private IPureAccessPollManager pollManager;
        private ADConfiguration adConfiguration;
        /// <summary>
        /// Pause in milliseconds before each cycle, so cycles start 15 seconds plus the length of
        /// the previous run apart.
        /// </summary>
        private const int SLEEPYTIME = 15000;
        /// <summary>
        /// Hours used when the configured interval is zero or negative.
        /// </summary>
        internal const int DEFAULT_FULL_SYNC_INTERVAL = 24;

        /// <summary>
        /// Volatile so that a Stop called from another thread is seen by the loop, which notices it
        /// only after its current sleep and run finish.
        /// </summary>
        volatile bool _on = true;
        #endregion VARIABLES

        #region METHODS

        /// <summary>
        ///     Start the service in current thread.
        /// </summary>
        public void Start()
        {
            try
            {
                // A failed check inside InitializeService calls Stop and returns normally, which
                // leaves _on false, so the while loop below never starts.
                InitializeService();
            }
            catch (Exception e)
            {
                LogUtil.Debug("Error initializing service", e);
                return;
            }

            while (_on)
            {
                try
                {
                    // Because the sleep comes before Run, the first poll happens 15 seconds after
                    // start.
                    Thread.Sleep(SLEEPYTIME);
                    Run();
                }
                catch (Exception e)
                {
                    // An error in one cycle is logged and the loop moves on to the next.
                    LogUtil.Error("Something Went Wrong", e);
                }
            }
        }

        private void Run()
        {
            // Resolved on each cycle, but the singleton registration returns the same
            // FullSyncManager every time, so its NextRunTime and mappings carry over between
            // cycles.
            IFullSyncManager fullSyncManager = creator.Create<IFullSyncManager>();
            PureAccessPollResult pollResult = this.pollManager.Run();
            // The polled interval is stored first so that SetNextFullSyncTime can compare it with
            // the interval last kept in adConfiguration.
            fullSyncManager.RunInterval = pollResult.Configuration.Result.SynchInterval;
            SetNextFullSyncTime(fullSyncManager);

            bool run_full_sync = pollResult.Configuration.Result.Update;

            // Setting NextRunTime one second in the past passes RunInitial's DateTime.Now <=
            // NextRunTime check. The flag is read on every poll, so it forces a run on each cycle
            // for as long as it stays set.
            if (run_full_sync)
                fullSyncManager.NextRunTime = DateTime.Now.AddSeconds(-1);

            LogUtil.Debug("Override Full Sync: " + run_full_sync.ToString());
            LogUtil.Debug("Next Full Sync " + fullSyncManager.NextRunTime.ToShortDateString() + " " +
                          fullSyncManager.NextRunTime.ToShortTimeString());
            // The mappings must be set before RunInitial, which checks and uses them.
            fullSyncManager.GroupMapping = pollResult.GroupMappings;
            fullSyncManager.UserFieldMappings = pollResult.FieldMappings;
            fullSyncManager.RunInitial();
        }

        /// <summary>
        ///     Start the service in a new thread.
        /// </summary>
        public void StartInThread()
        {
            // No reference to the thread is kept; Stop ends it by clearing _on.
            Thread t = new Thread(Start);
            t.Start();
        }

        /// <summary>
        ///     Stop the service.
        /// </summary>
        public void Stop()
        {
            LogUtil.Info("Stopping service");
            _on = false;
        }

        private void InitializeService()
        {
            creator = new Creator();
            activeDirectoryFacade = creator.Create<IActiveDirectoryFacade>();
            pureAccessFacade = creator.Create<IPureAccessFacade>();
            localConfigManager = creator.Create<ILocalConfigDao>();
            pollManager = creator.Create<IPureAccessPollManager>();

            if (!IsLocalConfigValid())
            {
                LogUtil.Error("Local Configuration: INVALID");
                Stop();
                return;
            }

            LogUtil.Debug("Local configuration: VALID");

            AuthenticationResult connectionTest = pureAccessFacade.TestConnection();

            if (connectionTest.Success == false)
            {
                LogUtil.Debug("Pure Access Connection: INVALID");
                Stop();
                return;
            }

            LogUtil.Debug("Pure Access Connection: VALID");

            ADConnectionTestResult adConnectionTest = activeDirectoryFacade.TestHostOrIpConnection();

            if (adConnectionTest.Success == false)
            {
                LogUtil.Debug("Active Directory Connection: INVALID: " + adConnectionTest.Message);
                Stop();
                return;
            }

            LogUtil.Debug("Active Directory Connection: VALID");

            adConfiguration = pureAccessFacade.GetADConfiguration();

            if (adConfiguration.Result == null)
            {
                LogUtil.Error("Could not retrieve configuration from pure access.");
                Stop();
                return;
            }

            LogUtil.Debug("Retrieved AD configuration from Pure Access");
        }

        private void SetNextFullSyncTime(IFullSyncManager fullSyncManager)
        {
            bool intervalChanged = false;

            // A polled interval that differs from the stored one is copied into adConfiguration
            // and causes a reschedule from now.
            if (adConfiguration.Result.SynchInterval != fullSyncManager.RunInterval)
            {
                adConfiguration.Result.SynchInterval = fullSyncManager.RunInterval;
                intervalChanged = true;
            }
            
            int fullSyncInterval = 0;

            // Example: an interval of 0 falls back to 24, so a change from 12 to 0 books the next
            // sync 24 hours from now.
            if (adConfiguration.Result.SynchInterval > 0)
            {
                fullSyncInterval = adConfiguration.Result.SynchInterval;
            }
            else
            {
                fullSyncInterval = DEFAULT_FULL_SYNC_INTERVAL;
            }
 
            DateTime nextFullSync = localConfigManager.LocalConfig.NextFullSync;

            // MinValue means no next sync was ever saved. Otherwise the saved time is kept even if
            // it has already passed, and RunInitial then treats the run as due.
            if (nextFullSync == DateTime.MinValue || intervalChanged)
            {
                nextFullSync = DateTime.Now.AddHours(fullSyncInterval);
                fullSyncManager.NextRunTime = nextFullSync;
                localConfigManager.LocalConfig.NextFullSync = nextFullSync;
                localConfigManager.SaveLocalConfig();
            }

            fullSyncManager.NextRunTime = nextFullSync;
            // Overwrites the polled value, so FullSyncManager's own rescheduling after a run also
            // uses the default for non-positive intervals.
            fullSyncManager.RunInterval = fullSyncInterval;
            LogUtil.Debug("Next Full Sync " + nextFullSync.ToShortDateString() + " " + nextFullSync.ToShortTimeString());
        }

        private bool IsLocalConfigValid()
        {
            // All six AD and Pure Access settings must be non-empty; a single null or empty value
            // stops the service.
            if
            (
                string.IsNullOrEmpty(localConfigManager.LocalConfig.ADDomain) ||
                string.IsNullOrEmpty(localConfigManager.LocalConfig.ADUsername) ||
                string.IsNullOrEmpty(localConfigManager.LocalConfig.ADPassword) ||
                string.IsNullOrEmpty(localConfigManager.LocalConfig.PAUrl) ||
                string.IsNullOrEmpty(localConfigManager.LocalConfig.PAUsername) ||
                string.IsNullOrEmpty(localConfigManager.LocalConfig.PAPassword)
            )
            {
                return false;
            }

            return true;
        }

        #endregion METHODS
    }
}
