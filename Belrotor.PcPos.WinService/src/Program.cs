/*
 * When run interactively, this starts hosting directly and returns right after StartHosting;
 * otherwise it hands a PcPosService to the Windows service controller.
 */
namespace Belrotor.PcPos.WinService
{
    using System;
    using System.ServiceProcess;

    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            if (Environment.UserInteractive)
            {
                var service = new PcPosService();
                service.StartHosting();
                return;
            }

            ServiceBase.Run(new ServiceBase[] { new PcPosService() });
        }
    }
}
