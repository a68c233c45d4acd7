/*
 * Reports whether a connection test succeeded, along with a message.
 */
namespace Melravia.PureAccess.ADPod.Entity.ActiveDirectory
{
    public class ADConnectionTestResult
    {
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
