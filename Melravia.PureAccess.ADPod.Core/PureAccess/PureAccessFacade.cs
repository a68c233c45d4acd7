/*
 * Wraps an IPureAccessService and supplies the tenant id that most service calls need. The
 * constructor authenticates and fetches the tenant once, then caches it. Afterwards each
 * tenant-scoped method passes the Id of the first entry in that cached result, so these methods
 * depend on construction having succeeded. GetTenant instead asks the service again and leaves the
 * cache as it was.
 */
using System;
using System.Collections.Generic;
using Melravia.PureAccess.ADPod.Entity.ActiveDirectory;
using Melravia.PureAccess.ADPod.Entity.PureAccess;
using static Melravia.PureAccess.ADPod.Entity.PureAccess.ADFieldMapping;
using Melravia.PureAccess.ADPod.Service.PureAccess;
using RestSharp;

namespace Melravia.PureAccess.ADPod.Core.PureAccess
{
    public class PureAccessFacade : IPureAccessFacade
    {
        private readonly IPureAccessService pureAccessService;
        /// <summary>
        /// Filled by InitializeFacade, and only element 0 of its Result is ever read. If the
        /// service returned null here, every tenant-scoped call fails with a null reference.
        /// </summary>
        private Tenant tenant;

        public Auth AuthenticatedUser { get; set; }

        public PureAccessFacade(IPureAccessService pureAccessService)
        {
            this.pureAccessService = pureAccessService;
            // Runs inside the constructor, so creating the facade already calls the service twice.
            // Any failure in those calls surfaces from the constructor itself.
            InitializeFacade();
        }

        public AuthenticationResult TestConnection()
        {
            return pureAccessService.Authenticate();
        }

        public IRestResponse SendUsersPartialSync(IList<SynchUser> users, ADFieldMapping mapping)
        {
            // Same pattern as the other tenant-scoped methods: the cached first tenant's Id is
            // appended to the caller's arguments.
            return pureAccessService.SendUsersPartialSync(users, mapping, tenant.Result[0].Id);
        }

        public IRestResponse SendUsersFullSync(IList<SynchUser> users, ADFieldMapping mapping)
        {
            return pureAccessService.SendUsersFullSync(users, mapping, tenant.Result[0].Id);
        }

        public IRestResponse SaveAdGroups(ADGroupsResult groups)
        {
            return pureAccessService.SaveAdGroups(groups, tenant.Result[0].Id);
        }

        public IRestResponse SaveADFields(IList<string> attributes)
        {
            return pureAccessService.SaveADFields(attributes, tenant.Result[0].Id);
        }

        /// <summary>
        /// Unlike the other save methods, no tenant id is passed to the service.
        /// </summary>
        public IRestResponse SaveADGroupFields(IList<string> attributes)
        {
            return pureAccessService.SaveADGroupFields(attributes);
        }

        /// <summary>
        /// Fetches a fresh Tenant from the service on each call. The cached tenant field is not
        /// updated.
        /// </summary>
        public Tenant GetTenant()
        {
            return pureAccessService.GetTenant();
        }

        /// <summary>
        /// Reads the cached tenant rather than calling the service, so it reflects the tenant as it
        /// was at construction.
        /// </summary>
        public long GetTenantId()
        {
            return tenant.Result[0].Id;
        }

        public ADConfiguration GetADConfiguration()
        {
            return pureAccessService.GetADConfiguration(tenant.Result[0].Id);
        }

        public ADFieldMapping GetFieldMapping()
        {
            return pureAccessService.GetFieldMapping(tenant.Result[0].Id);
        }

        public ADGroupMapping GetGroupMapping()
        {
            return pureAccessService.GetGroupMapping(tenant.Result[0].Id);
        }

        public void SendGroups(List<ADGroup> groups)
        {
        }

        private void InitializeFacade()
        {
            // Authentication comes before the tenant lookup, and the AuthenticationResult it
            // returns is not inspected. The tenant request is made whatever that result was.
            pureAccessService.Authenticate();
            tenant = pureAccessService.GetTenant();
        }

        public IRestResponse SendUsersInitialFullSync(IList<SynchUser> users, ADFieldMapping mapping)
        {
            return pureAccessService.SendUsersInitialFullSync(users, mapping, tenant.Result[0].Id);
        }

        public IRestResponse SendMessageToPureAccess(string message)
        {
            // Prefixes the message with "ADException" with no separator, so "timeout" is sent as
            // "ADExceptiontimeout".
            return pureAccessService.SendMessageToPureAccess("ADException" + message);
        }

        #region Event Handlers

        public void AppExceptionThrown(object sender, EventArgs e)
        {
        } 
        #endregion
    }
}
