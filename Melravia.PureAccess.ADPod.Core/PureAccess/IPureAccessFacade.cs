/*
 * Declares the calls the core code makes toward PureAccess. These cover authenticating, pushing
 * synchronised users in partial, full and initial full modes, and saving discovered groups and
 * attribute names. They also cover reading back the tenant, its AD configuration and its field and
 * group mappings. Results come back as RestSharp responses or typed entity objects.
 */
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using static Melravia.PureAccess.ADPod.Entity.PureAccess.ADFieldMapping;
using RestSharp;

namespace Melravia.PureAccess.ADPod.Core.PureAccess
{
    public interface IPureAccessFacade
    {
        AuthenticationResult TestConnection();
        IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping);
        IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping);
        IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping);
        IRestResponse SaveAdGroups(ADGroupsResult groups);
        IRestResponse SaveADFields(IList<string> attributes);
        IRestResponse SaveADGroupFields(IList<string> attributes);
        Tenant GetTenant();
        /// <summary>
        /// Returns only the id, unlike GetTenant, which returns the whole tenant object.
        /// </summary>
        long GetTenantId();
        ADConfiguration GetADConfiguration();
        ADFieldMapping GetFieldMapping();
        ADGroupMapping GetGroupMapping();
        void SendGroups(List<ADGroup> groups);
        IRestResponse SendMessageToPureAccess(string message);
    }
}
