/*
 * Each Run asks the access system for three things: the directory configuration, the field
 * mappings and the group mappings. It logs what came back, and sends the directory's fields or
 * groups back when a mapping's Update flag asks for them. It then copies the poll and sync
 * intervals into the shared local config. MainService calls Run on every poll and hands the
 * returned result to FullSyncManager, which reads the mappings from it.
 */
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Data;
using System.Linq;

namespace Melravia.PureAccess.ADPod.Core
{
    /// <summary>
    /// One poll of the access system: reads config and mappings, sends back directory fields or
    /// groups when the access system asks, and updates the poll and sync intervals in the local
    /// config.
    /// </summary>
    public class PureAccessPollManager : IPureAccessPollManager
    {
        #region VARIABLES

        /// <summary>
        /// These come from the Creator container, where each is registered as one shared instance,
        /// so the local config changed here is the same object MainService and FullSyncManager
        /// read.
        /// </summary>
        private readonly IPureAccessFacade pureAccessFacade;
        private readonly IActiveDirectoryFacade activeDirectoryFacade;
        private readonly ILocalConfigDao localConfigManager;

        #endregion VARIABLES

        #region PROPERTIES

        public ADConfiguration ADConfiguration { get; set; }

        public ADGroupMapping GroupMappings { get; set; }

        public ADFieldMapping FieldMappings { get; set; }

        # endregion PROPERTIES

        #region CONSTRUCTORS
        public PureAccessPollManager(IPureAccessFacade pureAccessFacade, IActiveDirectoryFacade activeDirectoryFacade, ILocalConfigDao localConfigManager)
        {
            this.pureAccessFacade = pureAccessFacade;
            this.activeDirectoryFacade = activeDirectoryFacade;
            this.localConfigManager = localConfigManager;
        }

        #endregion CONSTRUCTORS

        #region METHODS
        /// <summary>
        /// MainService.Run reads Configuration.Result.SynchInterval from this result without a null
        /// check, so a poll whose configuration has no Result fails there and is logged by the
        /// Start loop.
        /// </summary>
        public PureAccessPollResult Run()
        {
            // All three requests are made before anything is checked; any of the results may come
            // back with a null Result.
            PureAccessPollResult pollResult = new PureAccessPollResult
            {
                Configuration = pureAccessFacade.GetADConfiguration(),
                FieldMappings = pureAccessFacade.GetFieldMapping(),
                GroupMappings = pureAccessFacade.GetGroupMapping()
            };

            // Logging comes before the sends, so the mappings received are recorded even when a
            // later send throws.
            LogFieldAndGroupMappings(pollResult);

            // A set Update flag is the access system's request for the current directory field
            // list. A missing Result skips the send without any log line.
            if (pollResult.FieldMappings?.Result != null && pollResult.FieldMappings.Result.Update)
            {
                LogUtil.Debug("Sending field mappings to pure access");
                var ADFields = activeDirectoryFacade.GetADFields();
                pureAccessFacade.SaveADFields(ADFields);
            }

            if (pollResult.GroupMappings?.Result != null && pollResult.GroupMappings.Result.Update)
            {
                LogUtil.Debug("Sending group mappings to pure access");
                // The local config's UsePrincipalContext flag is passed straight to the group
                // lookup, and the whole result is forwarded unchanged.
                var adGroupsResult = activeDirectoryFacade.GetADGroupsResult(localConfigManager.LocalConfig.UsePrincipalContext);
                pureAccessFacade.SaveAdGroups(adGroupsResult);
            }

            if (pollResult.Configuration?.Result != null)
            {
                // Defaults of 5 and 24 apply when the value is zero or negative; these are changed
                // only in memory, because SaveLocalConfig is not called here.
                localConfigManager.LocalConfig.PollInterval = (pollResult.Configuration.Result.PollInterval > 0) ? pollResult.Configuration.Result.PollInterval : 5;
                // For example, a reported SynchInterval of 0 stores 24 here, while
                // MainService.SetNextFullSyncTime applies the same default on its own copy.
                localConfigManager.LocalConfig.SynchInterval = (pollResult.Configuration.Result.SynchInterval > 0) ? pollResult.Configuration.Result.SynchInterval : MainService.DEFAULT_FULL_SYNC_INTERVAL;
            }

            return pollResult;
        }

        /// <summary>
        /// Only writes debug lines. Mapping entries with a null name or id are skipped rather than
        /// logged, and a null list is reported as null.
        /// </summary>
        private void LogFieldAndGroupMappings(PureAccessPollResult result)
        {
            if(result == null)
            {
                LogUtil.Debug("PureAccessPollResult is null.");
                return;
            }

            if (result.FieldMappings != null && result.FieldMappings.Result != null && result.FieldMappings.Result.adFieldMapping != null)
            {
                LogUtil.Debug("Field Mappings:");
                result.FieldMappings.Result.adFieldMapping.ForEach(mapping =>
                {
                    if(mapping != null && mapping.PAField != null && mapping.ADField != null)
                    {
                        LogUtil.Debug($"PA Field: {mapping.PAField} -- ADField: {mapping.ADField}");
                    }
                });
            }
            else
            {
                LogUtil.Debug("Field Mappings from Pure Access are null");
            }

            if (result.GroupMappings != null && result.GroupMappings.Result != null && result.GroupMappings.Result.AdGroupMapping != null)
            {
                LogUtil.Debug("Group Mappings:");
                result.GroupMappings.Result.AdGroupMapping.ForEach(mapping =>
                {
                    if (mapping != null && mapping.PAName != null && mapping.ADGroupGUID != null)
                    {
                        LogUtil.Debug($"PA Group: {mapping.PAName} -- AD Group: {mapping.ADGroupGUID}");
                    }
                });
            }
            else
            {
                LogUtil.Debug("Group Mappings from Pure Access are null");
            }
        }

        #endregion METHODS
    }
}
