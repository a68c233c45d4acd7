/*
 * Declares the directory operations the core code calls, implemented by ActiveDirectoryFacade.
 * These cover connection tests, group and schema attribute lookups, user retrieval for full,
 * group-based and delta synchronisation, and raw LDAP queries.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using static Melravia.PureAccess.ADPod.Entity.PureAccess.ADFieldMapping;

namespace Melravia.PureAccess.ADPod.Core.ActiveDirectory
{
    public interface IActiveDirectoryFacade
    {
        ADConnectionTestResult TestConnection();
        ADConnectionTestResult TestHostOrIpConnection();
        ADGroupsResult GetADGroupsResult(bool usePrincipalContext);
        /// <summary>
        /// Takes the whole field mapping rather than attribute names. The implementation derives
        /// the attribute list from it.
        /// </summary>
        PartialSynchResults GetChangesFromAD(ADFieldMapping fieldMapping, byte[] deltaSearchToken);
        IList<string> GetAllGroupSchemaAttributes();
        IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups);
        IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping mapping, ADGroupMapping groupMapping, bool searchSubGroups);
        IList<string> GetADFields();
        IList<SearchResult> GetAllUsersForFullSync();
        IList<SearchResult> ExecuteLDAPQuery(string queryText);
    }

}
