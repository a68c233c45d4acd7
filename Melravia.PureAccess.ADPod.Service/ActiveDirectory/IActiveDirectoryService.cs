/*
 * Declares the directory operations used by the sync service: connection tests, schema attribute
 * listing, group listing, group-membership and full user fetches, DirSync change tracking with a
 * byte-array token, and raw LDAP queries. ActiveDirectoryService implements it by delegating to
 * the data-access layer.
 */
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;


namespace Melravia.PureAccess.ADPod.Service.ActiveDirectory
{
    public interface IActiveDirectoryService
    {

        ADConnectionTestResult TestConnection();
        ADConnectionTestResult TestHostOrIpConnection();
        ADGroupsResult GetAllGroups(bool usePrincipalContext);
        IList<string> GetAllSchemaAttributes();
        /// <summary>
        /// searchDeltaToken is the cookie returned as SearchToken by a previous call, and the
        /// result carries the next cookie.
        /// </summary>
        PartialSynchResults GetChangesFromAD(string[] userAttributesToReturn, byte[] searchDeltaToken);

        IList<string> GetAllGroupSchemaAttributes();
        IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups);
        IList<SynchUser> GetAllUsersFromMappedGroups(Entity.PureAccess.ADFieldMapping mapping, Entity.PureAccess.ADGroupMapping groupMapping, bool searchSubGroups);
        SearchResult GetUserByDistinguishedName(string distinguishedName);
        SearchResponse TestGetChangesFromAD(byte[] searchDeltaToken);
        IList<SearchResult> GetAllUsersForFullSync();
        IList<SearchResult> ExecuteLDAPQuery(string queryText);

    }
}
