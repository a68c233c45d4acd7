/*
 * Holds a Result list of pairs, each naming a service field and the directory field mapped to it.
 */
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{

    public class FieldMapping
    {
        public List<ResultWrapper> Result { get; set; }
        public class ResultWrapper
        {
            public string PAField { get; set; }
            public string ADField { get; set; }
        }
    }
}
