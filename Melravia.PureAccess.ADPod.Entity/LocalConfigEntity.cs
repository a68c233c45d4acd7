/*
 * Holds the same settings as the two configuration elements in one flat object; names prefixed AD
 * and PA line up with the directory and service elements, and two integer intervals are added.
 */
using System;

namespace Melravia.PureAccess.ADPod.Entity
{
    public class LocalConfigEntity
    {
        public string ADUsername { get; set; }
        public string ADPassword { get; set; }
        public string ADDomain { get; set; }
        public string ADPort { get; set; }
        public string ADHostname { get; set; }
        public string ADIpAddress { get; set; }
        public string ADDeltaSearchToken { get; set; }
        public string PAUsername { get; set; }
        public string PAPassword { get; set; }
        public string PAUrl { get; set; }
        public DateTime NextPollTime { get; set; }
        public DateTime NextFullSync { get; set; }
        public string ADAllGroupsQuery { get; set; }
        public bool UsePrincipalContext { get; set; }
        public string PartialSyncServer { get; set; }
        public string PartialSyncRoot { get; set; }
        public bool SearchSubGroupsForUsers { get; set; }
        /// <summary>
        /// PollInterval and SynchInterval are public fields rather than properties, so any binding
        /// or serialization that looks only at properties passes over them.
        /// </summary>
        public int PollInterval;
        public int SynchInterval;


    }
}
