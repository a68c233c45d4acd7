/*
 * Declares the directory reads the rest of the program relies on. They cover a connection test,
 * schema attribute lookups, group and user searches by GUID or distinguished name, raw LDAP
 * queries, and change tracking through GetChangesFromAD. That method takes the attributes to
 * return and a byte token, and answers with a protocol-level SearchResponse. Results come back as
 * System.DirectoryServices, Protocols or AccountManagement types.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;

using System.DirectoryServices.Protocols;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;

namespace Melravia.PureAccess.ADPod.Data
{
    public interface IActiveDirectoryDao
    {
        SearchResult TestConnection();
        IList<string> GetAllSchemaAttributes();
        SearchResultCollection GetAllGroups();
        SearchResponse GetChangesFromAD(string[] attributesToReturn, byte[] searchDeltaToken);
        ReadOnlyActiveDirectorySchemaPropertyCollection GetAllGroupSchemaAttributes();
        SearchResultCollection GetUsersFromGroup(String groupGuid);
        SearchResult GetGroup(String guid);
        IList<SynchUser> GetUsersFromGroupByDN(String groupDistinguishedName);
        IList<SynchUser> GetUsersFromGroupAndAllSubGroupsByDN(String groupDistinguishedName);
        SearchResult GetUserByDistinguishedName(String distinguishedName);
        IList<SearchResult> GetUsers();
        IList<SearchResult> ExecuteLDAPQuery(String queryText);
        PrincipalSearchResult<Principal> GetAllGroupsUsingPrincipal();
    }
}
