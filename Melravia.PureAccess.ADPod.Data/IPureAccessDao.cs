/*
 * Declares the REST operations used to talk to the remote server: fetching tenant, configuration
 * and mappings, saving groups and fields, pushing user lists as partial or chunked full syncs, and
 * posting messages. Each call returns the raw IRestResponse for the caller to parse.
 * SetRequestTokens performs a login, and UseBasicAuth selects whether requests carry login cookies
 * or basic credentials.
 */
using System;
using System.Collections.Generic;
using RestSharp;
using Melravia.PureAccess.ADPod.Entity.PureAccess;

namespace Melravia.PureAccess.ADPod.Data
{
    public interface IPureAccessDao
    {
        RestRequest GenerateRequest(String restEndPoint, Dictionary<string, string> parameters, Method method);
        IRestResponse UpdateGroups();
        IRestResponse UpdateFields();
        IRestResponse UpdateConfig();
        IRestResponse GetTenant();
        IRestResponse GetADConfiguration(long tenantId);
        IRestResponse SaveAdGroups(string groups, long tenantId, bool isFirstGroupChunk);
        IRestResponse SaveADFields(string fields, long tenantId);
        IRestResponse SaveADGroupFields(string fields);
        IRestResponse GetFieldMapping(long tenantId);
        IRestResponse GetGroupMapping(long tenantId);
        IRestResponse SendUsersPartialSync(string userListJson, long tenantId);
        IRestResponse SendUsersInitialFullSync(string userListJson, long tenantId, bool fullSyncComplete);
        IRestResponse SendMessageToPureAccess(String message);
        AuthenticationResult SetRequestTokens();
        bool UseBasicAuth { get; set; }
    }
}
