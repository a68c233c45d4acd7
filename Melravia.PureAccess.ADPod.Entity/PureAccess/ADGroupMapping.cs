/*
 * Holds, under Result, a tenant's links from a service group id and name to a directory group
 * GUID, plus an Update flag.
 */
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class ADGroupMapping
    {
        public Root Result { get; set; }
        public class Root
        {
            public int tenantId { get; set; }
            public int id { get; set; }
            public List<GroupMapping> AdGroupMapping { get; set; }
            public bool Update { get; set; }
        }

        public class Adgroup
        {
            public string guid { get; set; }
            public string name { get; set; }
        }

        public class GroupMapping
        {
            public string PAGroupId { get; set; }
            /// <summary>
            /// The GUID is a string here while ADGroup.GUID is a System.Guid, so matching the two
            /// needs a parse or a format step.
            /// </summary>
            public string ADGroupGUID { get; set; }
            public int TenantId { get; set; }
            public string PAName { get; set; }
        }
    }
}
