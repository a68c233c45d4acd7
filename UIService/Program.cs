using System.ServiceProcess;

namespace UIService {
    internal static class Program {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main() {
            var servicesToRun = new ServiceBase[] 
			{ 
				new UIService.Main() 
			};
            // Run blocks until every listed service has stopped, keeping the process alive while
            // the service runs.
            ServiceBase.Run(servicesToRun);
        }
    }
}
