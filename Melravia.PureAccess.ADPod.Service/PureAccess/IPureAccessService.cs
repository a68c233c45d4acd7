/*
 * Declares the calls to the remote access service: authentication, tenant and directory
 * configuration lookup, pushing synchronized users in partial, full or initial full mode along
 * with a field mapping, saving discovered groups and attribute names, reading field and group
 * mappings, and sending text messages. Seven of its twelve methods return the raw RestSharp
 * response, which leaves status checks to the caller.
 */
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Service.PureAccess
{
    public interface IPureAccessService
    {
        AuthenticationResult Authenticate();
        Tenant GetTenant();
        ADConfiguration GetADConfiguration(long tenantId);
       RestSharp.IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);
        RestSharp.IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);
        RestSharp.IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping, long tenantId);
        RestSharp.IRestResponse SaveAdGroups(ADGroupsResult groups, long tenantId);
        RestSharp.IRestResponse SaveADFields(IList<string> attributes, long tenantId);
        RestSharp.IRestResponse SaveADGroupFields(IList<string> attributes);
        ADFieldMapping GetFieldMapping(long tenantId);
        ADGroupMapping GetGroupMapping(long tenantId);
        RestSharp.IRestResponse SendMessageToPureAccess(string message);
    }
}
