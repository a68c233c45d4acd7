using System.ServiceProcess;
using log4net.Config;
using Melravia.PureAccess.ADPod.Core;
using Melravia.PureAccess.ADPod.Common;

namespace UIService {
    public class Main : ServiceBase {

        // Main Service that runs all processes
        private MainService _mainService = null;

        private System.ComponentModel.IContainer components = null;

        public Main() {
            InitializeComponent();
            // Logging is configured before MainService is built, so anything it logs during
            // construction already goes to the configured appenders.
            XmlConfigurator.Configure();
            _mainService = new MainService();
        }

        /// <summary>
        /// StartInThread hands the processing to its own thread, letting OnStart return before the
        /// service control manager's start timeout.
        /// </summary>
        protected override void OnStart(string[] args) {
            LogUtil.Info("Starting...");

            // Start service processing
            _mainService.StartInThread();

            LogUtil.Info("Started...");
        }

        /// <summary>
        /// The "Stopped" entry is written only after Stop returns, so its time shows how long
        /// shutdown took.
        /// </summary>
        protected override void OnStop() {
            LogUtil.Info("Stopping...");

            // Stop service processing
            _mainService.Stop();

            LogUtil.Info("Stopped...");
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            // Managed components are released only on an explicit dispose, not from a finalizer.
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            // 
            // Main
            // 
            ServiceName = "Pure Access AD Pod";
        }

        #endregion
    }
}
