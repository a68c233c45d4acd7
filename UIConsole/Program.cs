/*
 * Starts a MainService built by Creator, then parks the main thread on a shared reset event until
 * Ctrl+C sets it, and only then stops the service.
 */
using System;
using System.Threading;
using Melravia.PureAccess.ADPod.Common;
using Melravia.PureAccess.ADPod.Core;

namespace UIConsole
{
    public class Program
    {
        /// <summary>
        /// Starts unsignaled, so WaitOne blocks until the cancel handler sets it.
        /// </summary>
        private static readonly ManualResetEvent _resetEvent = new ManualResetEvent(false);

        private static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();
            LogUtil.Info("Starting");

            Console.CancelKeyPress += (sender, eventArgs) =>
            {
                _resetEvent.Set();

                // cancel the cancellation to allow the program to shutdown cleanly
                eventArgs.Cancel = true;
            };

            Creator creator = new Creator();
            MainService s = creator.Create<MainService>();
            s.StartInThread();
            LogUtil.Info("Service is running");
            // Main stays here while the service runs; Stop is reached only after Ctrl+C.
            _resetEvent.WaitOne();
            LogUtil.Info("Shutting Down");
            s.Stop();
        }
    }
}
