/*
 * Answers the sync service's directory queries through a data-access object, with a translator
 * that turns group results into ADGroup entities. Connection tests and group listing catch
 * exceptions and report them through Success and Message on a result object.
 * GetAllSchemaAttributes logs failures and returns null, and the remaining methods let exceptions
 * propagate. Incremental sync pages through DirSync responses, carrying each response's cookie
 * into the next request, and then resolves every changed entry to a user by distinguished name.
 * Group-based fetches first resolve a GUID to a distinguished name and then ask the data layer for
 * the members.
 */
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;

using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.Translation;

using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.Protocols;
using System.Linq;

namespace Melravia.PureAccess.ADPod.Service.ActiveDirectory
{
    public class ActiveDirectoryService : IActiveDirectoryService
    {
        /// <summary>
        /// Converts either searcher results or principal search results into ADGroup lists, one for
        /// each of the two paths in GetAllGroups.
        /// </summary>
        private readonly ADGroupTranslator groupTranslator;
        /// <summary>
        /// Every directory read goes through this object, and the service adds paging, logging and
        /// result shaping on top.
        /// </summary>
        private Data.IActiveDirectoryDao activeDirectoryDao;

        public ActiveDirectoryService(Data.IActiveDirectoryDao activeDirectoryDao, ADGroupTranslator groupTranslator)
        {
            this.activeDirectoryDao = activeDirectoryDao;
            this.groupTranslator = groupTranslator;
        }

        public ADConnectionTestResult TestConnection()
        {

            ADConnectionTestResult results;
            try
            {
                results = new ADConnectionTestResult { Success = true, Message = string.Empty };
            }
            catch(Exception ex)
            {
                results = new ADConnectionTestResult { Success = false, Message = ex.Message };
            }
            return results;
        }

        public ADConnectionTestResult TestHostOrIpConnection()
        {

            ADConnectionTestResult results;
            try
            {
                // Reading the schema attribute list serves as the reachability check. A non-empty
                // list reports success, an empty list is reported as an authentication failure,
                // and an exception's message is returned instead.
                var list = activeDirectoryDao.GetAllSchemaAttributes();
                results = new ADConnectionTestResult { Success = list.Count > 0, Message = list.Count > 0 ? "Success" : "Authentication Failed" };
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error connecting to active directory using the supplied hostname or ip address", ex);
                results = new ADConnectionTestResult { Success = false, Message = ex.Message };
            }
            return results;
        }

        public IList<string> GetAllSchemaAttributes()
        {
            // Stays null if the data layer throws, so callers get null rather than an exception
            // and must check for it.
            IList<string> attributes = null;
            try
            {
                attributes = activeDirectoryDao.GetAllSchemaAttributes();
           }
            catch (Exception ex)
            {
                LogUtil.Error("Error connecting to active directory using the supplied hostname or ip address", ex);
            }
            return attributes;
        }

        /// <summary>
        /// usePrincipalContext picks the source: false reads through the data layer's searcher path
        /// and true through its principal path, and both results go through groupTranslator.
        /// </summary>
        public ADGroupsResult GetAllGroups(bool usePrincipalContext)
        {
            ADGroupsResult results;
            try
            {
                List<ADGroup> groups = new List<ADGroup>();
                if (!usePrincipalContext)
                {
                    var entries = activeDirectoryDao.GetAllGroups();
                    // A null collection is reported as a failed result rather than being treated
                    // as zero groups.
                    if (entries == null)
                    {
                        return new ADGroupsResult() { Success = false, Message = "activeDirectoryDao.GetAllGroups() returned null" };
                    }
                    if (entries.Count > 0)
                    {
                        LogUtil.Info("Get_All_Groups returned " + entries.Count + " results");
                    }

                    groups = groupTranslator.Translate(entries);
                }
                else
                {
                    var principalSearchResults = activeDirectoryDao.GetAllGroupsUsingPrincipal();
                    groups = groupTranslator.Translate(principalSearchResults);
                }
                results = new ADGroupsResult { Success = true, Groups = groups };
            }
            catch (Exception ex)
            {
                // Any exception from either path or from the translator becomes a failed result
                // that carries only the message, with Groups left unset.
                results = new ADGroupsResult { Success = false, Message = ex.Message };
            }

            return results;
        }

        public SearchResponse TestGetChangesFromAD(byte[] searchDeltaToken)
        {
            // Requests only the dn attribute and returns the first raw response without following
            // MoreData. It shows whether a token is accepted and what the first page holds.
            List<string> attributes = new List<string>();
            attributes.Add("dn");
            return activeDirectoryDao.GetChangesFromAD(attributes.ToArray(), searchDeltaToken);
        }

        public PartialSynchResults GetChangesFromAD(string[] userAttributesToReturn, byte[] searchDeltaToken)
        {
            PartialSynchResults partialResults = new PartialSynchResults();
            List<SearchResultEntry> totalEntries = new List<SearchResultEntry>();
            SearchResponse response = activeDirectoryDao.GetChangesFromAD(userAttributesToReturn, searchDeltaToken);
            byte[] searchToken = null;
            bool moreData = true;
            while (moreData)
            {
                // The DirSyncResponseControl holds the cookie to resume from and whether the
                // server has more pages. Only the first such control in a response is read.
                foreach (DirectoryControl control in response.Controls)
                {
                    if (control is DirSyncResponseControl)
                    {
                        DirSyncResponseControl dSResponse = control as DirSyncResponseControl;
                        searchToken = dSResponse.Cookie;
                        moreData = dSResponse.MoreData;
                        break;
                    }
                }

                if (response.Entries != null)
                {
                    for (int i = 0; i < response.Entries.Count; i++)
                    {
                        totalEntries.Add(response.Entries[i]);
                    }
                }

                if (moreData)
                {
                    // Each follow-up request passes the newest cookie, so the server continues
                    // after the entries already received instead of starting over.
                    response = activeDirectoryDao.GetChangesFromAD(userAttributesToReturn, searchToken);
                }
            }

            foreach (SearchResultEntry entry in totalEntries)
            {
                // Each changed entry is re-read by distinguished name, and entries for which that
                // lookup returns null are left out of ChangedUsersList.
                var user = GetUserByDistinguishedName(entry.DistinguishedName);
                if (user != null)
                {
                    partialResults.ChangedUsersList.Add(user);
                }
            }

            // The cookie from the last page is returned so the caller can pass it back as
            // searchDeltaToken and receive only later changes.
            partialResults.SearchToken = searchToken;
            return partialResults;
        }

        public IList<string> GetAllGroupSchemaAttributes()
        {
            IList<string> attributes = new List<string>();

            System.DirectoryServices.ActiveDirectory.ReadOnlyActiveDirectorySchemaPropertyCollection adSchemaAttributes = activeDirectoryDao.GetAllGroupSchemaAttributes();
            // A null schema collection yields an empty list rather than null, and only each
            // property's Name is kept.
            if (adSchemaAttributes != null)
            {
                foreach (System.DirectoryServices.ActiveDirectory.ActiveDirectorySchemaProperty entry in adSchemaAttributes)
                    attributes.Add(entry.Name);
            }
            return attributes;
        }

        public IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups)
        {
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting group for GUID " + guid);
            var group = activeDirectoryDao.GetGroup(guid);
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting group for GUID returned " + (group == null ? "null" : "not null"));
            string DN = string.Empty;
            // When the group is not found this returns null rather than an empty list, and
            // GetAllUsersFromMappedGroups treats null as no users.
            if (group != null && group.Properties["distinguishedname"] != null)
            {
                // Only the first value is read, since distinguishedName holds a single value in
                // Active Directory.
                DN = group.Properties["distinguishedname"][0].ToString();
            }
            else
            {
                LogUtil.Info("distinguished name is null for null GUID...continuing");
                return null;
            }
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup group DN is " + (DN == null || DN == string.Empty ? "null or empty" : DN));
            LogUtil.Info("ActiveDirectoryService_GetUsersFromGroup getting users returned " + (group == null ? "null" : "not null"));
            // searchSubGroups chooses the data-layer call that also collects members of nested
            // groups.
            if(searchSubGroups)
                return activeDirectoryDao.GetUsersFromGroupAndAllSubGroupsByDN(DN);
            else
                return activeDirectoryDao.GetUsersFromGroupByDN(DN);
        }

        public SearchResult GetUserByDistinguishedName(string distinguishedName)
        {
            return activeDirectoryDao.GetUserByDistinguishedName(distinguishedName);
        }

        /// <summary>
        /// Concatenates the members of every mapped group into one list. A user in two mapped
        /// groups appears once per group, because nothing removes duplicates. groupMapping.Result
        /// must be non-null, since its AdGroupMapping list is enumerated directly.
        /// </summary>
        public IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping, bool searchSubGroups)
        {
            List<SynchUser> synchUsers = new List<SynchUser>();

            LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_Getting All Users From Mapped Groups");
            LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_groupMapping.Result is " + (groupMapping.Result == null ? "null" : "not null"));
            foreach (var result in groupMapping.Result.AdGroupMapping)
            {
                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups_ADGroupMapping.GroupMapping is " + (result == null ? "null" : "not null"));
                var nullCheck = result.ADGroupGUID == null ? "true" : "false";
                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID is " + nullCheck);

                // Mapping entries without a group GUID are logged and skipped rather than looked
                // up.
                if (result.ADGroupGUID != null)
                {
                    LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID=" + result.ADGroupGUID);
                }
                else
                {
                    LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups result.ADGroupGUID is null...continuing");
                    continue;
                }
                var users = GetUsersFromGroup(result.ADGroupGUID, searchSubGroups);
                LogUtil.Info("ActiveDirectoryService_GetAllUsersFromMappedGroups GetUsersFromGroup returned " + (users == null ? "null" : "not null"));

                if (users != null)
                {
                    foreach (var u in users)
                    {
                        synchUsers.Add(u);
                    }
                }
                users = null;
                // Runs after every group, including groups whose lookup returned null, so a full
                // collection is forced once per mapped group.
                GC.Collect();
            }
            return synchUsers;
        }

        public IList<SearchResult> GetAllUsersForFullSync()
        {
            // Returns the data layer's user list unchanged, with no group filtering applied here.
            return activeDirectoryDao.GetUsers();
        }

        public IList<SearchResult> ExecuteLDAPQuery(string queryText)
        {
            // The query text is handed to the data layer exactly as received.
            return activeDirectoryDao.ExecuteLDAPQuery(queryText);
        }
    }
}
