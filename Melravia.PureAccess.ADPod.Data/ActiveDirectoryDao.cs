/*
 * Reads users, groups and schema from Active Directory for a sync process, taking server, port and
 * credentials from the shared local config on every call. Most queries build a DirectorySearcher
 * over an LDAP entry for the configured domain and set a filter whose values pass through
 * EscapeLdapFilterValue. They run inside try/catch/finally, so errors are logged and a null, empty
 * or partial result is returned. The entry is held in a field so that Close can release it in each
 * finally block. Schema lookups go through a DirectoryContext, and group listing can use a
 * PrincipalContext instead; both are bound to the first resolved server address. Incremental
 * changes are fetched separately over a raw LDAP connection with a DirSync control and a cookie
 * that the caller keeps.
 */
using Melravia.PureAccess.ADPod.Common;
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;

namespace Melravia.PureAccess.ADPod.Data
{
    public class ActiveDirectoryDao : IActiveDirectoryDao
    {
        /// <summary>
        /// Source of every connection setting; LocalConfig is read again on each call, so edits to
        /// it apply to the next query without rebuilding this object.
        /// </summary>
        private readonly ILocalConfigDao localConfigDao;

        /// <summary>
        /// Entry most recently made by CreateSearcher or CreateDirectoryEntry; each public search
        /// closes and clears it in its finally block, so the next call starts with a fresh entry.
        /// </summary>
        private DirectoryEntry entry;

        public ActiveDirectoryDao(ILocalConfigDao localConfigDao)
        {
            this.localConfigDao = localConfigDao;
        }

        /// <summary>
        /// Probes the connection by looking up the configured user by userPrincipalName. It returns
        /// the match, or null when the user is not found or the search throws, so null alone does
        /// not tell those two cases apart.
        /// </summary>
        public SearchResult TestConnection()
        {
            var directorySearcher = CreateSearcher();
            SearchResult result = null;
            try
            {
                directorySearcher.Filter = "(&(userPrincipalName=" + EscapeLdapFilterValue(localConfigDao.LocalConfig.ADUsername) + "))";
                result = directorySearcher.FindOne();
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error in Test Connection: " + ex.Message, ex);
            }
            finally
            {
                Close();
            }

            return result;
        }


        /// <summary>
        /// Lists the names of all attributes the schema allows on the User class, as
        /// GetAllProperties returns them. Any failure, from resolving the server to reading the
        /// schema, is logged, and the list is returned empty if the failure came before the loop.
        /// </summary>
        public IList<string> GetAllSchemaAttributes()
        {
            IList<string> returnValue = new List<string>();
            try
            {
                var context = CreateDirectoryContext();
                var schema = ActiveDirectorySchema.GetSchema(context);

                var classObj = schema.FindClass("User");
                var props = classObj.GetAllProperties();
                foreach (ActiveDirectorySchemaProperty p in props)
                    returnValue.Add(p.Name);
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error connecting to active directory using the supplied hostname or ip address", ex);
            }
            finally
            {
                // No entry is created here, so Close only clears one that might be left in the
                // field.
                Close();
            }

            return returnValue;
        }

        /// <summary>
        /// Runs the configured all-groups filter, or matches every group object when none is set;
        /// returns null on error.
        /// </summary>
        public SearchResultCollection GetAllGroups()
        {
            SearchResultCollection result = null;
            try
            {
                using (var s = CreateSearcher())
                {
                    // A null or empty ADAllGroupsQuery falls back to objectCategory=group; any
                    // other value is used as the whole filter, without escaping.
                    s.Filter = string.IsNullOrEmpty(localConfigDao.LocalConfig.ADAllGroupsQuery)
                        ? "(&(objectCategory=group))"
                        : localConfigDao.LocalConfig.ADAllGroupsQuery;
                    result = s.FindAll();
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error getting all groups", ex);
            }
            finally
            {
                Close();
            }

            return result;
        }


        /// <summary>
        /// Lists groups through the account-management API: a GroupPrincipal with no properties set
        /// acts as a query-by-example template that matches every group in the context. The context
        /// is created before the try block, so IP parsing and DNS failures reach the caller instead
        /// of being logged.
        /// </summary>
        public PrincipalSearchResult<Principal> GetAllGroupsUsingPrincipal()
        {
            PrincipalSearchResult<Principal> result = null;
            var context = CreatePrincipalContext();
            GroupPrincipal qbeGroup = new GroupPrincipal(context);

            PrincipalSearcher srch = new PrincipalSearcher(qbeGroup);
            try
            {
                result = srch.FindAll();
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error getting all groups using Principal", ex);
            }
            finally
            {
                Close();
            }
            return result;
        }


        /// <summary>
        /// Fetches person objects changed since the given DirSync cookie, over an LDAP v3
        /// connection bound with NTLM using the configured account. Nothing is caught here, so port
        /// parsing, bind and network failures reach the caller.
        /// </summary>
        public SearchResponse GetChangesFromAD(string[] attributesToReturn, byte[] searchDeltaToken)
        {
            // Port defaults to 389 when unset; a non-numeric value makes Convert.ToInt32 throw a
            // FormatException.
            var port = !string.IsNullOrEmpty(localConfigDao.LocalConfig.ADPort) ? localConfigDao.LocalConfig.ADPort : "389";
            // PartialSyncServer, if set, replaces the domain as the host for this request only.
            var server = string.IsNullOrEmpty(localConfigDao.LocalConfig.PartialSyncServer)
                ? localConfigDao.LocalConfig.ADDomain
                : localConfigDao.LocalConfig.PartialSyncServer;
            var identifier = new LdapDirectoryIdentifier(server, Convert.ToInt32(port), false, false);

            using (var connection = new LdapConnection(identifier))
            {
                connection.AuthType = AuthType.Ntlm;
                connection.Credential = new NetworkCredential(localConfigDao.LocalConfig.ADUsername, localConfigDao.LocalConfig.ADPassword);
                connection.SessionOptions.ProtocolVersion = 3;
                connection.Bind();

                // PartialSyncRoot, if set, is the search base; otherwise BuildBaseDn turns the
                // domain into a DC= path.
                var searchRoot = string.IsNullOrEmpty(localConfigDao.LocalConfig.PartialSyncRoot)
                    ? BuildBaseDn(localConfigDao.LocalConfig.ADDomain)
                    : localConfigDao.LocalConfig.PartialSyncRoot;
                var request = new SearchRequest(searchRoot, "(objectClass=person)", System.DirectoryServices.Protocols.SearchScope.Subtree, attributesToReturn);
                // The cookie tells the server where the previous sync stopped. IncrementalValues
                // asks for changed values of multi-valued attributes rather than whole value
                // lists, and int.MaxValue sets the control's size limit to the highest value an
                // int allows.
                var dirSyncControl = new DirSyncRequestControl(searchDeltaToken, System.DirectoryServices.Protocols.DirectorySynchronizationOptions.IncrementalValues, int.MaxValue);
                request.Controls.Add(dirSyncControl);

                return (SearchResponse)connection.SendRequest(request);
            }
        }


        /// <summary>
        /// Lists all attributes allowed on the Group schema class. Unlike GetAllSchemaAttributes,
        /// it resolves the server from ADDomain only, ignoring any configured IP or hostname. It
        /// has no try/catch, so DNS, bind and schema failures reach the caller.
        /// </summary>
        public ReadOnlyActiveDirectorySchemaPropertyCollection GetAllGroupSchemaAttributes()
        {
            var serverIPs = Dns.GetHostAddresses(localConfigDao.LocalConfig.ADDomain);
            var serverPort = !string.IsNullOrEmpty(localConfigDao.LocalConfig.ADPort) ? ":" + localConfigDao.LocalConfig.ADPort : string.Empty;

            var context = new DirectoryContext(DirectoryContextType.DirectoryServer,
                                                serverIPs[0] + serverPort,
                                                localConfigDao.LocalConfig.ADUsername,
                                                localConfigDao.LocalConfig.ADPassword);
            var schema = ActiveDirectorySchema.GetSchema(context);
            var classObj = schema.FindClass("Group");
            return classObj.GetAllProperties();
        }


        /// <summary>
        /// Finds a group by GUID string, reads its distinguished name, then searches for users
        /// whose memberOf holds that name, which covers direct members only. The same searcher
        /// serves both searches, so the second filter replaces the first. If the group is missing,
        /// reading its properties throws, the error is logged and null is returned.
        /// </summary>
        public SearchResultCollection GetUsersFromGroup(string groupGuid)
        {
            var searcher = CreateSearcher();
            SearchResultCollection result = null;
            try
            {
                var group = GetGroup(searcher, groupGuid);
                var distinguishedName = group.Properties["distinguishedname"][0].ToString();
                searcher.Filter = "(&(objectCategory=user)(memberOf=" + EscapeLdapFilterValue(distinguishedName) + "))";
                result = searcher.FindAll();
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error in GetUsersFromGroup: ", ex);
            }
            finally
            {
                Close();
            }

            return result;
        }


        /// <summary>
        /// Matches any object with that exact distinguished name, not only users; returns null when
        /// none is found or on error.
        /// </summary>
        public SearchResult GetUserByDistinguishedName(string distinguishedName)
        {
            var searcher = CreateSearcher();
            SearchResult user = null;
            try
            {
                searcher.Filter = "(&(distinguishedName=" + EscapeLdapFilterValue(distinguishedName) + "))";
                user = searcher.FindOne();
            }
            catch (Exception ex)
            {
                LogUtil.Error("Error getting user by distinguished name", ex);
            }
            finally
            {
                Close();
            }

            return user;
        }


        /// <summary>
        /// Returns the direct Person members of the group, each wrapped in a SynchUser that holds
        /// the raw search result. On error the list built so far is returned, so callers get an
        /// empty or partial list rather than null.
        /// </summary>
        public IList<Entity.ActiveDirectory.SynchUser> GetUsersFromGroupByDN(string groupDistinguishedName)
        {
            var searcher = CreateSearcher();
            IList<Entity.ActiveDirectory.SynchUser> result = new List<Entity.ActiveDirectory.SynchUser>();

            try
            {
                searcher.Filter = "(&(objectCategory=Person)(memberof=" + EscapeLdapFilterValue(groupDistinguishedName) + "))";

                using (var searchResults = searcher.FindAll())
                {
                    if (searchResults != null)
                    {
                        LogUtil.Info("ActiveDirectoryDao_GetusersFromGroupByDN: returned " + searchResults.Count + " users.");
                    }

                    foreach (System.DirectoryServices.SearchResult searchResult in searchResults)
                    {
                        result.Add(new Entity.ActiveDirectory.SynchUser { BaseUser = searchResult });
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("Error in GetUsersFromGroupByDN", e);
            }
            finally
            {
                Close();
            }

            return result;
        }





        /// <summary>
        /// Works like GetUsersFromGroupByDN, but the memberof test uses the LDAP matching rule in
        /// chain, which the server evaluates transitively. Members of nested groups at any depth
        /// are therefore included.
        /// </summary>
        public IList<Entity.ActiveDirectory.SynchUser> GetUsersFromGroupAndAllSubGroupsByDN(string groupDistinguishedName)
        {
            var searcher = CreateSearcher();
            IList<Entity.ActiveDirectory.SynchUser> result = new List<Entity.ActiveDirectory.SynchUser>();

            try
            {
                searcher.Filter = "(&(objectCategory=Person)(memberof:1.2.840.113556.1.4.1941:=" + EscapeLdapFilterValue(groupDistinguishedName) + "))";

                using (var searchResults = searcher.FindAll())
                {
                    if (searchResults != null)
                    {
                        LogUtil.Info("ActiveDirectoryDao_GetUsersFromGroupAndAllSubGroupsByDN: returned " + searchResults.Count);
                    }

                    foreach (System.DirectoryServices.SearchResult searchResult in searchResults)
                    {
                        result.Add(new Entity.ActiveDirectory.SynchUser { BaseUser = searchResult });
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("ActiveDirectoryDao:GetUsersFromGroupAndAllSubGroupsByDN: Error", e);
            }
            finally
            {
                Close();
            }
            return result;
        }

        /// <summary>
        /// Reads every Person object in the domain. The PageSize set in CreateSearcher makes the
        /// search paged, so results arrive in batches instead of stopping after one page. Results
        /// are copied into the list before the collection is disposed, and an error returns what
        /// was copied so far.
        /// </summary>
        public IList<SearchResult> GetUsers()
        {
            var searcher = CreateSearcher();
            IList<SearchResult> result = new List<SearchResult>();

            try
            {
                searcher.Filter = "(&(objectCategory=Person))";

                using (var searchResults = searcher.FindAll())
                {
                    foreach (SearchResult searchResult in searchResults)
                    {
                        result.Add(searchResult);
                    }
                }
            }
            catch (Exception e)
            {
                LogUtil.Error("ActiveDirectoryDao_GetUsers: Error", e);
            }
            finally
            {
                Close();
            }
            return result;
        }


        /// <summary>
        /// Public wrapper for the GUID lookup that creates the searcher's entry and closes it; a
        /// malformed GUID or a search error is logged and null is returned.
        /// </summary>
        public SearchResult GetGroup(string guid)
        {
            var searcher = CreateSearcher();
            SearchResult result = null;
            try
            {
                result = GetGroup(searcher, guid);
            }
            catch (Exception ex)
            {
                LogUtil.Error("ActiveDirectoryDao::GetGroup", ex);
            }
            finally
            {
                Close();
            }

            return result;
        }


        /// <summary>
        /// Runs a caller-supplied filter unchanged from the domain root; callers must pass a
        /// complete, valid filter string. Errors are logged and the entries copied so far are
        /// returned.
        /// </summary>
        public IList<SearchResult> ExecuteLDAPQuery(string queryText)
        {
            var searcher = CreateSearcher();
            IList<SearchResult> result = new List<SearchResult>();
            try
            {
                // define search filter syntax
                searcher.Filter = queryText;

                // search the directory
                using (var searchResults = searcher.FindAll())
                {
                    // get (set) search results
                    foreach (SearchResult searchResult in searchResults)
                    {
                        result.Add(searchResult);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Error("ActiveDirectoryDao::Error executing LDAP query.", ex);
            }
            finally
            {
                Close();
            }

            return result;
        }


        /// <summary>
        /// Turns a GUID string into the escaped byte sequence that objectGUID is matched against.
        /// The string form shows the first three GUID fields with their bytes in reverse of stored
        /// order, so bytes 0-3, 4-5 and 6-7 are swapped back while the last eight stay in order.
        /// Example: 00112233-4455-6677-8899-aabbccddeeff becomes
        /// \33\22\11\00\55\44\77\66\88\99\aa\bb\cc\dd\ee\ff. Fewer than 32 hex digits, or an odd
        /// count, makes the indexing or Substring throw.
        /// </summary>
        private static SearchResult GetGroup(DirectorySearcher searcher, string guid)
        {
            guid = guid.Replace("-", "");

            // split the hex string into an array of 2 character hex strings, then prepend each of those with a '\'
            string[] hexArray = Enumerable.Range(0, guid.Length).Where(x => x % 2 == 0).Select(x => @"\" + guid.Substring(x, 2)).ToArray();
            string activeDirectoryGuid = hexArray[3] + hexArray[2] + hexArray[1] + hexArray[0] +
                hexArray[5] + hexArray[4] +
                hexArray[7] + hexArray[6] +
                hexArray[8] + hexArray[9] +
                hexArray[10] + hexArray[11] + hexArray[12] + hexArray[13] + hexArray[14] + hexArray[15];


            // The value is already in \xx form, so it skips EscapeLdapFilterValue, which would
            // turn each backslash into \5c.
            searcher.Filter = "(&(objectCategory=group)(objectGUID=" + activeDirectoryGuid + "))";
            return searcher.FindOne();
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP filters (backslash, star, parentheses
        /// and NUL) as \xx hex, so the value is matched literally. For example, a(b)* becomes
        /// a\28b\29\2a. Null or empty input is returned unchanged.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            var builder = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\':
                        builder.Append(@"\5c");
                        break;
                    case '*':
                        builder.Append(@"\2a");
                        break;
                    case '(':
                        builder.Append(@"\28");
                        break;
                    case ')':
                        builder.Append(@"\29");
                        break;
                    case '\0':
                        builder.Append(@"\00");
                        break;
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// The server is chosen in this order: an explicit IP, then the hostname's DNS lookup, then
        /// the domain's. Only the first resolved address is used. IPAddress.Parse throws on a
        /// malformed address.
        /// </summary>
        private PrincipalContext CreatePrincipalContext()
        {
            // Find the ip address of the Active Directory server
            IPAddress[] serverIPs = null;

            if (!string.IsNullOrEmpty(localConfigDao.LocalConfig.ADIpAddress))
            {
                LogUtil.Info("Get DirectoryContext by ip address: " + localConfigDao.LocalConfig.ADIpAddress);
                serverIPs = new[] { IPAddress.Parse(localConfigDao.LocalConfig.ADIpAddress) };
            }
            else if (!string.IsNullOrEmpty(localConfigDao.LocalConfig.ADHostname))
            {
                LogUtil.Info("Get Directory Context by hostname: " + localConfigDao.LocalConfig.ADHostname);
                serverIPs = Dns.GetHostAddresses(localConfigDao.LocalConfig.ADHostname);
            }
            else
            {
                LogUtil.Info("Get DirectoryContext by domain: " + localConfigDao.LocalConfig.ADDomain);
                serverIPs = Dns.GetHostAddresses(localConfigDao.LocalConfig.ADDomain);
            }

            var serverPort = !string.IsNullOrEmpty(localConfigDao.LocalConfig.ADPort) ? ":" + localConfigDao.LocalConfig.ADPort : string.Empty;

            // Establish context
            return new PrincipalContext(
                ContextType.Domain,
                serverIPs[0] + serverPort,
                localConfigDao.LocalConfig.ADUsername,
                localConfigDao.LocalConfig.ADPassword);
        }

        /// <summary>
        /// Builds a fresh entry on the domain root with the configured account and ServerBind, and
        /// stores it in the field for Close. It returns a searcher paged at 500 entries per page.
        /// Constructing the entry does not contact the server; binding happens at the first search.
        /// </summary>
        private DirectorySearcher CreateSearcher()
        {
            entry = new DirectoryEntry("LDAP://" + localConfigDao.LocalConfig.ADDomain, localConfigDao.LocalConfig.ADUsername, localConfigDao.LocalConfig.ADPassword, AuthenticationTypes.ServerBind);
            return new DirectorySearcher(entry) { PageSize = 500 };
        }

        /// <summary>
        /// Builds the same entry as CreateSearcher but returns it bare; it is also stored in the
        /// field, so Close releases it.
        /// </summary>
        private DirectoryEntry CreateDirectoryEntry()
        {
            entry = new DirectoryEntry("LDAP://" + localConfigDao.LocalConfig.ADDomain, localConfigDao.LocalConfig.ADUsername, localConfigDao.LocalConfig.ADPassword, AuthenticationTypes.ServerBind);
            return entry;
        }

        /// <summary>
        /// Resolves the server the same way as CreatePrincipalContext (IP, then hostname, then
        /// domain, first address only), but returns a DirectoryServer context, which the schema
        /// lookup needs. IPAddress.Parse and DNS failures throw to the caller.
        /// </summary>
        private DirectoryContext CreateDirectoryContext()
        {
            // Find the ip address of the Active Directory server
            IPAddress[] serverIPs = null;

            if (!string.IsNullOrEmpty(localConfigDao.LocalConfig.ADIpAddress))
            {
                LogUtil.Info("Get DirectoryContext by ip address: " + localConfigDao.LocalConfig.ADIpAddress);
                serverIPs = new[] { IPAddress.Parse(localConfigDao.LocalConfig.ADIpAddress) };
            }
            else if (!string.IsNullOrEmpty(localConfigDao.LocalConfig.ADHostname))
            {
                LogUtil.Info("Get Directory Context by hostname: " + localConfigDao.LocalConfig.ADHostname);
                serverIPs = Dns.GetHostAddresses(localConfigDao.LocalConfig.ADHostname);
            }
            else
            {
                LogUtil.Info("Get DirectoryContext by domain: " + localConfigDao.LocalConfig.ADDomain);
                serverIPs = Dns.GetHostAddresses(localConfigDao.LocalConfig.ADDomain);
            }

            var serverPort = !string.IsNullOrEmpty(localConfigDao.LocalConfig.ADPort) ? ":" + localConfigDao.LocalConfig.ADPort : string.Empty;

            // Establish context
            return new DirectoryContext(DirectoryContextType.DirectoryServer,
                                                serverIPs[0] + serverPort,
                                                localConfigDao.LocalConfig.ADUsername,
                                                localConfigDao.LocalConfig.ADPassword);
        }

        /// <summary>
        /// Turns a dotted domain into a base DN; for example, corp.example.com becomes
        /// DC=corp,DC=example,DC=com, with a comma added before every part except the first. An
        /// empty string yields DC= alone.
        /// </summary>
        private string BuildBaseDn(string domain)
        {
            var parts = domain.Split('.');
            string basedn = string.Empty;
            foreach (var part in parts)
            {
                if (!string.IsNullOrEmpty(basedn))
                {
                    basedn += ",";
                }

                basedn += "DC=" + part;
            }

            return basedn;
        }

        /// <summary>
        /// Releases the tracked entry, if any, and clears the field, so a second call does nothing.
        /// </summary>
        private void Close()
        {
            if (entry != null)
            {
                entry.Close();
                entry = null;
            }
        }
    }
}
