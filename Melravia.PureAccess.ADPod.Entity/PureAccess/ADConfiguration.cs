/*
 * Wraps one settings record under Result: a tenant id and a record id, interval and count values,
 * an update flag, and two timestamps kept both as PADateTime parts and as DateTime.
 */
namespace Melravia.PureAccess.ADPod.Entity.PureAccess
{
    public class ADConfiguration
    {
        public ResultWrapper Result { get; set; }
        public class ResultWrapper
        {
            public long Id { get; set; }
            public long TenantId { get; set; }
            public int PollInterval { get; set; }
            public int SynchInterval { get; set; }
            public int CompileThreshold { get; set; }
            public int UpdateCount { get; set; }
            public PADateTime LastPollTime { get; set; }
            public PADateTime LastSweepTime { get; set; }
            /// <summary>
            /// The Converted values are separate properties with no link to the PADateTime parts,
            /// so code that sets one form must set the other itself.
            /// </summary>
            public System.DateTime ConvertedLastPollTime { get; set; }
            public System.DateTime ConvertedLastSweepTime { get; set; }
            public bool Update { get; set; }
        }
    }
}
