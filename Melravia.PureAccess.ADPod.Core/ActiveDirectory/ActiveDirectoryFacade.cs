/*
 * Wraps an IActiveDirectoryService so that callers reach directory operations through one object.
 * Each public method forwards its call to the injected service and returns the service's result
 * unchanged. GetChangesFromAD is the only method that reshapes its input: it flattens a field
 * mapping into the list of directory attribute names that the service asks for.
 */
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using static Melravia.PureAccess.ADPod.Entity.PureAccess.ADFieldMapping;
using Melravia.PureAccess.ADPod.Service.ActiveDirectory;
 
namespace Melravia.PureAccess.ADPod.Core.ActiveDirectory
{
    public class ActiveDirectoryFacade : IActiveDirectoryFacade
    {
        /// <summary>
        /// Set once by the constructor and never null-checked. Every method delegates to it, so
        /// passing a null service only fails with a null reference at the first call.
        /// </summary>
        private IActiveDirectoryService activeDirectoryService;
        public string Domain { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }

        public ActiveDirectoryFacade(IActiveDirectoryService activeDirectoryService)
        {
            this.activeDirectoryService = activeDirectoryService;
        }

        public ADConnectionTestResult TestConnection()
        {
            return activeDirectoryService.TestConnection();
        }

        public ADConnectionTestResult TestHostOrIpConnection()
        {
            return activeDirectoryService.TestHostOrIpConnection();
        }

        /// <summary>
        /// usePrincipalContext is passed straight through. This facade does not choose between
        /// lookup methods itself.
        /// </summary>
        public ADGroupsResult GetADGroupsResult(bool usePrincipalContext)
        {
            return activeDirectoryService.GetAllGroups(usePrincipalContext);
        }

        /// <summary>
        /// Gets all the schema attributes
        /// </summary>
        /// <returns></returns>
        public IList<string> GetADFields()
        {
            return activeDirectoryService.GetAllSchemaAttributes();
        }

        /// <summary>
        /// Returns raw DirectoryServices search results rather than SynchUser objects, so callers
        /// read attributes from each result's property collection themselves.
        /// </summary>
        public IList<SearchResult> GetAllUsersForFullSync()
        {
            return activeDirectoryService.GetAllUsersForFullSync();
        }

        /// <summary>
        /// Collects the ADField of each entry in fieldMapping.Result.adFieldMapping, in list order,
        /// and sends them to the service as an array together with deltaSearchToken. For example,
        /// mappings for mail and sn yield the array {"mail", "sn"}. Duplicate entries are kept, and
        /// an empty mapping list sends an empty array.
        /// </summary>
        public PartialSynchResults GetChangesFromAD(ADFieldMapping fieldMapping, byte[] deltaSearchToken)
        {
            IList<string> adAttributes = new List<string>();
            // Loop through each attribute in the entity. (each field mapping)
            fieldMapping.Result.adFieldMapping.ForEach(delegate(AdFieldMapping mapping)
            {
                adAttributes.Add(mapping.ADField);
            });

            return activeDirectoryService.GetChangesFromAD(adAttributes.ToArray(), deltaSearchToken);
        }

        public IList<string> GetAllGroupSchemaAttributes()
        {
            return activeDirectoryService.GetAllGroupSchemaAttributes();
        }

        public IList<SynchUser> GetUsersFromGroup(string guid, bool searchSubGroups)
        {
            return activeDirectoryService.GetUsersFromGroup(guid, searchSubGroups);
        }
        public IList<SynchUser> GetAllUsersFromMappedGroups(ADFieldMapping fieldMapping, ADGroupMapping groupMapping, bool searchSubGroups)
        {
            return activeDirectoryService.GetAllUsersFromMappedGroups(fieldMapping, groupMapping, searchSubGroups);
        }

        /// <summary>
        /// queryText reaches the service unaltered, with no checks made here.
        /// </summary>
        public IList<SearchResult> ExecuteLDAPQuery(string queryText)
        {
            return activeDirectoryService.ExecuteLDAPQuery(queryText);
        }
    }
}
