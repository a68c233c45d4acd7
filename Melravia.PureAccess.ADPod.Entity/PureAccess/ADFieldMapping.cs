/*
 * Holds, under Result, a tenant's list of directory field names and the pairs that map a service
 * field name to a directory field name, plus an Update flag.
 */
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{

    public class ADFieldMapping
    {
        public Root Result { get; set; }
        public class Root
        {
            public List<string> adFields { get; set; }
            public int tenantId { get; set; }
            public int id { get; set; }
            public List<AdFieldMapping> adFieldMapping { get; set; }
            public bool Update { get; set; }
        }

        public class AdFieldMapping
        {
            public string PAField { get; set; }
            public string ADField { get; set; }
        }
    }
}
