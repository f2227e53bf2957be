using System;
using log4net;
using Belrotor.PcPos.WcfService;

namespace Belrotor.PcPos.WinService
{
    using System.ServiceProcess;

    /// <summary>
    /// Windows service shell; all hosting work is delegated to Hoster.
    /// </summary>
    public class PcPosService : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        public PcPosService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Called when this service is started.
        /// </summary>
        /// <param name="args">
        /// The command-line arguments with which the service was started.
        /// Not used by this service.
        /// </param>
        protected override void OnStart(string[] args)
        {
            // Unlike OnStop, failures here are not caught, so an exception from StartHosting stops
            // the service from starting.
            StartHosting();
        }

        /// <summary>
        /// Called when this service is stopped.
        /// </summary>
        protected override void OnStop()
        {
            // A failure while stopping is only logged, so the stop request still completes.
            try
            {
                Hoster.StopHosting();
            }
            catch(Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Starts up the host services in this service.
        /// </summary>
        public void StartHosting()
        {
            Hoster.StartHosting();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Must equal the installer's ServiceName, which is used to find, stop and start this
        /// service.
        /// </summary>
        private void InitializeComponent()
        {
            ServiceName = "PcPos Service";
        }

        private static readonly ILog Log = LogManager.GetLogger(typeof(PcPosService));
    }
}
