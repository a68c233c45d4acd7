/*
 * Holds a Result list of tenants, each with a name and a long id.
 */
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{

    public class Tenant
    {
        public List<ResultWrapper> Result { get; set; }
        public class ResultWrapper
        {
            public string Name { get; set; }
            public long Id { get; set; }
        }
    }
}
