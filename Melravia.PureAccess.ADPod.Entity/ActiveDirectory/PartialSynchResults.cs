/*
 * Carries a search token as a byte array together with a list of search results for changed users.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class PartialSynchResults
    {
        public PartialSynchResults()
        {
            // The list starts empty so callers can add to it at once; assigning null later removes
            // that guarantee.
            this.ChangedUsersList = new List<SearchResult>();
        }
        public byte[] SearchToken { get; set; }
        public IList<SearchResult> ChangedUsersList { get; set; }
    }
}
