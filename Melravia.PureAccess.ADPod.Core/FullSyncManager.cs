/*
 * Runs a full synchronisation of Active Directory users into Pure Access once a scheduled time has
 * passed. The caller sets UserFieldMappings, GroupMapping, RunInterval and NextRunTime, then calls
 * RunInitial. RunInitial checks that first and last names are mapped and that the group mapping is
 * not empty, and fetches users from all mapped groups. It then tags each user with the Pure Access
 * groups whose AD group contains it, sends the users that have at least one group, and books the
 * next run. Users are matched across lookups by comparing their objectGUID bytes, and failures
 * inside a run are logged rather than passed back to the caller.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Core.ActiveDirectory;
using Melravia.PureAccess.ADPod.Core.PureAccess;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using GroupMapping = Melravia.PureAccess.ADPod.Entity.PureAccess.ADGroupMapping.GroupMapping;

namespace Melravia.PureAccess.ADPod.Core
{
    public class FullSyncManager : IFullSyncManager, IDisposable
    {
        #region VARIABLES

        private ILocalConfigDao localConfigManager;
        private IPureAccessFacade pureAccessFacade;
        private IActiveDirectoryFacade activeDirectoryFacade;
        /// <summary>
        /// The time after which RunInitial performs a sync; MainService may set it one second in
        /// the past to force one.
        /// </summary>
        private DateTime nextRunTime;
        /// <summary>
        /// Hours between runs, added to the current time by ScheduleNextRunTime.
        /// </summary>
        private int runInterval;
        #endregion

        #region PROPERTIES

        public DateTime NextRunTime
        {
            get { return nextRunTime; }
            set { nextRunTime = value; }
        }

        public int RunInterval
        {
            get { return runInterval; }
            set { runInterval = value; }
        }

        public Entity.PureAccess.ADFieldMapping UserFieldMappings { get; set; }

        public Entity.PureAccess.ADGroupMapping GroupMapping { get; set; }
        #endregion

        #region CONSTRUCTORS
        public FullSyncManager(IPureAccessFacade pureAccessFacade, IActiveDirectoryFacade activeDirectoryFacade,
            ILocalConfigDao localConfigManager)
        {
            this.localConfigManager = localConfigManager;
            this.pureAccessFacade = pureAccessFacade;
            this.activeDirectoryFacade = activeDirectoryFacade;
        }

        #endregion CONSTRUCTORS

        #region METHODS

        /// <summary>
        /// Compares propertyName with each entry's PAField using case-sensitive Equals, so
        /// "FirstName" does not match "firstName". A missing mapping, result or list gives false,
        /// and any exception, such as one from a null PAField, is logged and also gives false.
        /// </summary>
        private bool IsPropertyInFieldMapping(string propertyName)
        {
            try
            {
                if (UserFieldMappings?.Result?.adFieldMapping == null)
                {
                    return false;
                }

                return
                    UserFieldMappings.Result.adFieldMapping.Exists(map => map.PAField.Equals(propertyName));
            }
            catch (Exception e)
            {
                LogUtil.Debug("Couldn't Get Properties in the Field Map for Initial Full Sync", e.GetBaseException());
                return false;
            }
        }

        private bool IsGroupMappingEmpty()
        {
            try
            {
                // True only when the list exists and holds zero entries: a null GroupMapping or
                // Result makes the comparison null == 0, which is false, so a missing mapping
                // counts as not empty.
                return GroupMapping?.Result?.AdGroupMapping?.Count == 0 && GroupMapping?.Result?.AdGroupMapping != null;
            }
            catch (Exception e)
            {
                LogUtil.Debug("Couldn't Get Groups from Group Mapping for Initial Full Sync", e.GetBaseException());
                // On an exception the mapping is treated as empty, which makes RunInitial skip the
                // sync.
                return true;
            }
        }

        /// <summary>
        /// A failure is logged and thrown on, so that no run is booked; the facade itself may
        /// still return null.
        /// </summary>
        IList<SynchUser> BuildUsersAndGroup()
        {
            IList<SynchUser> usersAndGroups = new List<SynchUser>();

            try
            {
                LogUtil.Debug("FullSyncManager_BuildUsersAndGroup_Getting All Users From Mapped Groups");
                // Passes both mappings and the local SearchSubGroupsForUsers setting to the
                // facade; its result replaces the empty list created above.
                usersAndGroups = activeDirectoryFacade.GetAllUsersFromMappedGroups(UserFieldMappings,
                    GroupMapping, localConfigManager.LocalConfig.SearchSubGroupsForUsers);
                LogUtil.Debug("FullSyncManager_BuildUsersAndGroup_Done Getting All Users From Mapped Groups returned " + (usersAndGroups == null ? " null" : "not null"));
            }
            catch (Exception ex)
            {
                LogUtil.Error("Failed to Build UsersAndGroups", ex);
                throw;
            }

            return usersAndGroups;
        }

        /// <summary>
        /// Get users from all mapped groups
        /// 
        /// </summary>
        /// <param name="usersAndGroups"> Users from AD, it mustn't include the group information</param>
        /// <returns> List of users with group included</returns>
        IList<SynchUser> BuildListWithProcessedGroups(IList<SynchUser> usersAndGroups)
        {
            IList<SynchUser> list;
            try
            {
                // For each mapping, the AD group's members are fetched again by ADGroupGUID and
                // matched against the full user list, so the work grows with mappings × group
                // members × users. The passed list is updated in place and also returned.
                foreach (GroupMapping groupMapping in GroupMapping.Result.AdGroupMapping)
                {
                    list = activeDirectoryFacade.GetUsersFromGroup(groupMapping.ADGroupGUID, localConfigManager.LocalConfig.SearchSubGroupsForUsers);
                    if (list == null)
                        LogUtil.Error("No users were found in group " + groupMapping.PAName + "::" +
                                      groupMapping.ADGroupGUID);
                    else
                        foreach (SynchUser userFromAD in list)
                        {
                            foreach (SynchUser user in usersAndGroups)
                            {
                                if (AreGuidsEqual(
                                    userFromAD.BaseUser.Properties["objectGUID"],
                                    user.BaseUser.Properties["objectGUID"]))

                                {
                                    // Groups is keyed by PAGroupId, and this check stops a second
                                    // Add when a user is found again, for example when two
                                    // mappings point at the same Pure Access group.
                                    if (!user.Groups.ContainsKey(groupMapping.PAGroupId))
                                        user.Groups.Add(groupMapping.PAGroupId, groupMapping.PAName);
                                }
                            }
                        }
                }
            }
            catch (Exception ex)
            {
                // A failure part-way through is thrown on, so the partly filled list is not sent.
                LogUtil.Error("Couldn't Process Groups For Users", ex);
                throw;
            }
            finally
            {
                // Drops the last group's member list and forces a collection, whether or not the
                // loop failed.
                list = null;
                GC.Collect();
            }
            return usersAndGroups;
        }

        public void ScheduleNextRunTime()
        {
            try
            {
                // Example: RunInterval 24 at 09:00 gives 09:00 the next day. The time is also
                // written to the local config, where MainService's SetNextFullSyncTime reads it
                // back on later cycles.
                NextRunTime = DateTime.Now.AddHours(RunInterval);
                localConfigManager.LocalConfig.NextFullSync = NextRunTime;
                localConfigManager.SaveLocalConfig();
                LogUtil.Debug("Next Full Sync at " + NextRunTime.ToShortDateString() + " " + NextRunTime.ToShortTimeString());
            }
            catch (Exception ex)
            {
                // A failure here is only logged, so NextRunTime may already have moved even though
                // the saved value did not.
                LogUtil.Error("Couldn't Schedule Next Run Time", ex);
            }
        }

        public void RunInitial()
        {
            IList<SynchUser> usersAndGroups = null;
            try
            {
                // The exact names "firstName" and "lastName" must both be mapped and the group
                // mapping must not be empty; otherwise only the Info message below is written.
                if (IsPropertyInFieldMapping("firstName") && IsPropertyInFieldMapping("lastName") &&
                    !IsGroupMappingEmpty())
                {
                    // Returns while the run is not yet due; a time exactly equal to NextRunTime
                    // still counts as not due. The finally block runs either way.
                    if (DateTime.Now <= NextRunTime) return;

                    LogUtil.Debug("Running Full Sync");
                    IList<SynchUser> users = BuildUsersAndGroup();
                    usersAndGroups = BuildListWithProcessedGroups(users);
                    // An empty result skips the send but still books the next run.
                    if (usersAndGroups.Count > 0)
                    {
                        // Users that matched no mapped group are left out of what is sent.
                        pureAccessFacade.SendUsersInitialFullSync((usersAndGroups.Where(
                            user => user.Groups != null && user.Groups.Count > 0)).ToList(), UserFieldMappings);
                    }
                    // Reached only when the build and send did not throw; after an earlier failure
                    // NextRunTime stays unchanged, so a later call finds the run still due.
                    ScheduleNextRunTime();

                    LogUtil.Debug("Full Sync - Complete");
                }
                else
                {
                    LogUtil.Info("Some of the Fields Required for the Initial Full Sync are Missing.\nFirst Name Mapped: " + IsPropertyInFieldMapping("firstName").ToString() + ", Last Name Mapped: " + IsPropertyInFieldMapping("lastName").ToString() + ", Group Mapping Mapped: " + IsGroupMappingEmpty().ToString());
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the run are logged here and not rethrown to the caller.
                LogUtil.Error("Couldn't Complete Full Sync", ex);
            }
            finally
            {
                usersAndGroups = null;
                GC.Collect();
            }

        }

        private bool AreGuidsEqual(ResultPropertyValueCollection guid1, ResultPropertyValueCollection guid2)
        {
            // BitConverter.ToString turns each first value into hyphenated hex text, so equal
            // strings mean equal byte sequences. An empty collection or a value that is not a byte
            // array throws, and the caller's catch handles it.
            return BitConverter.ToString((byte[])guid1[0]) == BitConverter.ToString((byte[])guid2[0]);
        }

        public void Dispose()
        {
            // Only drops references to the injected collaborators; it does not dispose them.
            this.localConfigManager = null;
            this.pureAccessFacade = null;
            this.activeDirectoryFacade = null;
            GC.Collect();
        }
        #endregion METHODS
    }
}
