/*
 * Carries a list of groups with a success flag and a message; Groups has no default, so it can be
 * null.
 */
using System.Collections.Generic;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class ADGroupsResult
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<ADGroup> Groups { get; set; }
    }
}
