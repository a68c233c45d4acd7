/*
 * Moves data between Active Directory and Pure Access through an IPureAccessDao: outgoing users,
 * groups and field lists are serialized to JSON, and incoming tenant, configuration and mapping
 * responses are deserialized into entities. Users pass through MappingTranslationService first,
 * which turns each one into a flat dictionary and drops any that cannot be mapped. Groups and
 * initial full-sync users go out in chunks of 400, with a flag that tells the DAO which chunk is
 * the first or the last. Authentication either checks basic-auth credentials by fetching the
 * tenant or has the DAO set request tokens.
 */
using RestSharp;
using RestSharp.Serialization.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Data;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using Melravia.PureAccess.ADPod.Service.Translation;

namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    public class PureAccessService : IPureAccessService
    {
        private readonly IPureAccessDao pureAccessDao;

        /// <summary>
        /// Maximum users per request in SendUsersInitialFullSync; a chunk is sent each time the
        /// buffered count reaches a multiple of this value.
        /// </summary>
        private readonly int USER_CHUNK_SIZE = 400;
        /// <summary>
        /// Maximum group entries per request in SaveAdGroups.
        /// </summary>
        private readonly int GROUP_CHUNK_SIZE = 400;

        public PureAccessService(IPureAccessDao pureAccessDao)
        {
            this.pureAccessDao = pureAccessDao;
        }

        public AuthenticationResult Authenticate()
        {
            var result = new AuthenticationResult();
            // Basic auth has no token exchange, so a tenant that deserializes successfully is the
            // proof that the credentials work; otherwise Success keeps its default.
            if (pureAccessDao.UseBasicAuth)
            {
                var tenant = GetTenant();
                if (tenant != null)
                    result.Success = true;
                return result;
            }
            // Without basic auth, the DAO's token result is returned unchanged.
            return pureAccessDao.SetRequestTokens();
        }

        public IRestResponse UpdateConfig()
        {
            return pureAccessDao.UpdateConfig();
        }

        public IRestResponse UpdateFields()
        {
            return pureAccessDao.UpdateFields();
        }

        public IRestResponse UpdateGroups()
        {
            return pureAccessDao.UpdateGroups();
        }

        public Tenant GetTenant()
        {
            var response = pureAccessDao.GetTenant();
            var deserializer = new JsonDeserializer();
            // RestSharp's JsonDeserializer maps the response content onto Tenant.
            return deserializer.Deserialize<Tenant>(response);
        }

        public ADConfiguration GetADConfiguration(long tenantId)
        {
            var response = pureAccessDao.GetADConfiguration(tenantId);
            var deserializer = new JsonDeserializer();
            var output = deserializer.Deserialize<ADConfiguration>(response);

            // A response with no Result body is thrown as an error instead of being returned
            // half-filled.
            if (null == output.Result)
            {
                throw new Exception("settings was not serialized properly");
            }

            // The split date parts become DateTime values; a null or invalid PADateTime becomes
            // DateTime.MinValue.
            output.Result.ConvertedLastPollTime = PureAccessUtility.ConvertFromPaDateTime(output.Result.LastPollTime);
            output.Result.ConvertedLastSweepTime = PureAccessUtility.ConvertFromPaDateTime(output.Result.LastSweepTime);

            return output;
        }

        /// <summary>
        /// All users go out in one request with no chunking; users that fail mapping are already
        /// dropped by TranslateUsers.
        /// </summary>
        public IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId)
        {
            List<Dictionary<string, string>> SerializablePAUsers = MappingTranslationService.TranslateUsers(users, mapping);
            var serializer = new JsonSerializer();
            var json_users = serializer.Serialize(SerializablePAUsers);
            return pureAccessDao.SendUsersPartialSync(json_users, tenantId);
        }

        public IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId)
        {
            return null;
        }

        public IRestResponse SaveAdGroups(ADGroupsResult groups, long tenantId)
        {
            if(null == groups)
            {
                // A null result gives null before anything is sent, the same value the method
                // returns on every other path.
                LogUtil.Debug("SaveADGroups:  ADGroupsResult is null.  Not sending groups to Pure Access.");
                return null;
            }

            List<Dictionary<string, string>> groupsChunk = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> groupNamesChunk = new List<Dictionary<string, string>>();
            bool isFirstGroupChunk = true;

            int chunkIteratorCounter = 1;
            foreach(ADGroup group in groups.Groups)
            {
                Dictionary<string, string> groupNamesList = new Dictionary<string, string>();

                if (null == group)
                {
                    LogUtil.Debug("SaveADGroups: group is null...continue");
                    continue;
                }
                // Groups without a GUID or with an empty name are skipped; the guid entry is added
                // before the name check, and that dictionary is discarded when the check fails.
                if (null == group.GUID)
                {
                    LogUtil.Debug("SaveADGroups: group.GUID is null...continue");
                    continue;
                }
                //Send group name and GUID
                groupNamesList.Add("guid", group.GUID.ToString());
                if (string.IsNullOrEmpty(group.Name))
                {
                    LogUtil.Debug("SaveADGroups: group.Name is null...continue");
                    continue;
                }
                groupNamesList.Add("name", group.Name);
                groupNamesChunk.Add(groupNamesList);

                //chunk the group list
                if(groupNamesChunk.Count % GROUP_CHUNK_SIZE == 0)
                {
                    // Example: with 900 valid groups, chunks of 400 are sent at the 400th and
                    // 800th group, the first with isFirstGroupChunk true and the second with
                    // false; the last 100 go out after the loop.
                    LogUtil.Debug("SaveADGroups:  Syncing group chunk " + ((chunkIteratorCounter-1) * GROUP_CHUNK_SIZE) + " to " + (chunkIteratorCounter * GROUP_CHUNK_SIZE) + ". isFirstGroupChunk = "+ isFirstGroupChunk.ToString());
                    SyncADGroupsWithPureAccess(groupNamesChunk, tenantId, isFirstGroupChunk);
                    chunkIteratorCounter++;
                    isFirstGroupChunk = false;
                    groupNamesChunk.Clear();
                }
            }
            LogUtil.Debug("SaveADGroups:  Syncing group chunk " + ((chunkIteratorCounter - 1) * GROUP_CHUNK_SIZE) + " to " + (((chunkIteratorCounter - 1) * GROUP_CHUNK_SIZE) + groupNamesChunk.Count) + ". isFirstGroupChunk = " + isFirstGroupChunk.ToString());
            // The remainder is always sent, even when it is empty after an exact multiple of 400;
            // if the loop sent nothing, this call is also the first chunk.
            SyncADGroupsWithPureAccess(groupNamesChunk, tenantId, isFirstGroupChunk);
            return null;
        }

        private IRestResponse SyncADGroupsWithPureAccess(List<Dictionary<string, string>> groupNamesChunk, long tenantId, bool isFirstGroupChunk)
        {
            var serializer = new JsonSerializer();
            var json_groups = serializer.Serialize(groupNamesChunk);
                
            // Only one chunk is serialized per call; isFirstGroupChunk is passed through so the
            // DAO can tell the first chunk from the ones that follow.
            return pureAccessDao.SaveAdGroups(json_groups, tenantId,isFirstGroupChunk);
        }

        public IRestResponse SaveADFields(IList<string> attributes, long tenantId)
        {
            var serializer = new JsonSerializer();
            var string_attributes = serializer.Serialize(attributes);

            return pureAccessDao.SaveADFields(string_attributes, tenantId);
        }

        public IRestResponse SaveADGroupFields(IList<string> attributes)
        {
            var serializer = new JsonSerializer();
            var string_attributes = serializer.Serialize(attributes);

            return pureAccessDao.SaveADGroupFields(string_attributes);
        }

        public ADFieldMapping GetFieldMapping(long tenantId)
        {
            var response = pureAccessDao.GetFieldMapping(tenantId);
            // The endpoint's arrays are unwrapped from their quoted string form: text such as
            // "[{\"k\":\"v\"}]" inside quotes becomes the array [{"k":"v"}]. Removing every
            // backslash also strips any other escapes in the content.
            string content = response.Content.Replace("\"[", "[");
            content = content.Replace("]\"", "]");
            content = content.Replace("\\", "");
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ADFieldMapping>(content);
        }
        public ADFieldMapping GetFieldMappingTest(long tenantId)
        {
            // Same unwrapping and deserialization steps as GetFieldMapping.
            var response = pureAccessDao.GetFieldMapping(tenantId);
            string content = response.Content.Replace("\"[", "[");
            content = content.Replace("]\"", "]");
            content = content.Replace("\\", "");
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ADFieldMapping>(content);
        }

        public ADGroupMapping GetGroupMapping(long tenantId)
        {
            // Applies the same quoted-array unwrapping before deserializing into ADGroupMapping.
            var response = pureAccessDao.GetGroupMapping(tenantId);
            string content = response.Content.Replace("\"[", "[");
            content = content.Replace("]\"", "]");
            content = content.Replace("\\", "");
            return Newtonsoft.Json.JsonConvert.DeserializeObject<ADGroupMapping>(content);
        }

        public IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId)
        {
            IRestResponse response;
            List<Dictionary<string, string>> SerializablePAUsers;

            var serializer = new JsonSerializer();
            string json_users = string.Empty;

            //chunk the user list
            IList<SynchUser> usersChunk = new List<SynchUser>();
            // Full chunks are sent with the last flag false, then the leftover buffer is always
            // sent with true, and only that final response is returned. Example: 1000 users give
            // two calls of 400 marked false and one call of 200 marked true; 800 users give two
            // false calls and an empty true call.
            foreach(SynchUser user in users)
            {
                usersChunk.Add(user);
                if(usersChunk.Count % USER_CHUNK_SIZE == 0)
                {
                    SerializablePAUsers = MappingTranslationService.TranslateUsers(usersChunk, mapping);
                    json_users = serializer.Serialize(SerializablePAUsers);
                    response = pureAccessDao.SendUsersInitialFullSync(json_users, tenantId, false);
                    // The chunk is cleared only after serialization, so the same list can collect
                    // the next batch.
                    usersChunk.Clear();
                    SerializablePAUsers.Clear();
                }
            }
            SerializablePAUsers = MappingTranslationService.TranslateUsers(usersChunk, mapping);
            json_users = serializer.Serialize(SerializablePAUsers);
            response = pureAccessDao.SendUsersInitialFullSync(json_users, tenantId, true);

            return response;
        }

        public IRestResponse SendMessageToPureAccess(string message)
        {
            return pureAccessDao.SendMessageToPureAccess(message);
        }

    }
}
