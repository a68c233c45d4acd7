/*
 * Runs the supplied action once, synchronously, on the caller's thread.
 */
using System;
using Melravia.PureAccess.ADPod.Entity;

namespace Melravia.PureAccess.ADPod.Service
{
    public static class PollService
    {
        public static void Poll(int pollInterval, Action lambda)
        {
            lambda();
        }
    }
}
