/*
 * Has the same shape as FullSynchUser: one directory search result plus a dictionary of string
 * keys and values for its groups.
 */
using System.Collections.Generic;
using System.DirectoryServices;

namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{

    public class SynchUser
    {
        private Dictionary<string, string> groups;
        public SearchResult BaseUser { get; set; }
        /// <summary>
        /// If the field is null, whether because it was never set or because null was assigned,
        /// reading this property stores and returns a new empty dictionary.
        /// </summary>
        public Dictionary<string, string> Groups
        {
            get
            {
                if (groups == null)
                    groups = new Dictionary<string, string>();
                return groups;
            }
            set
            {
                groups = value;
            }
        }

    }
}
