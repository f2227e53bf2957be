/*
 * Installs and removes the Windows service and adjusts its files around those steps. Before
 * install, an existing service of the same name is stopped, uninstalled through the inner
 * ServiceInstaller, and polled until it disappears. After install, HTTP and HTTPS addresses are
 * built from the IP, HttpPort and HttpsPort installer parameters, written into the WCF config
 * beside the assembly and into index.html, and the service is started. Before uninstall, SSL port
 * bindings for the HTTPS endpoint are removed; after uninstall, the assembly folder is deleted and
 * the certificate is dropped if no port still uses it. Most failures are logged and swallowed so
 * later steps still run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Configuration.Install;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using System.Threading;
using log4net;
using Configuration = System.Configuration.Configuration;

namespace Belrotor.PcPos.WinService
{
    using System.IO;
    using WcfService.Crypto;

    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class PcPosServiceInstaller : Installer
    {
        /// <summary>
        /// Set by si_AfterUninstall so the polling loop in BeforeInstall can stop early once the
        /// inner uninstall reports completion.
        /// </summary>
        private bool uninstalled;

        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public PcPosServiceInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns the first IPv4 address of the local host, or null when no network is available.
        /// </summary>
        private IPAddress LocalIpAddress()
        {
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return null;
            }

            var host = Dns.GetHostEntry(Dns.GetHostName());
            return host.AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <summary>
        /// Rewrites the service's base addresses and the addresses of the endpoints named
        /// httpEndpoint and httpsEndpoint (case-insensitive); endpoints with other names are
        /// re-added unchanged.
        /// </summary>
        private void ChangeConfig(string httpAddress, string httpsAddress)
        {
            var map = new ExeConfigurationFileMap();
            // For a Location of "C:\Svc\PcPos.exe" this opens "C:\Svc\PcPos.exe.config".
            var path = Assembly.GetExecutingAssembly().Location + ".config";
            map.ExeConfigFilename = path;

            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            var serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
            if (null != serviceModel)
            {
                var service = serviceModel.Services.Services["Belrotor.PcPos.WcfService.BelrotorPcPos"];
    
                service.Host.BaseAddresses.Clear();
                service.Host.BaseAddresses.Add(new BaseAddressElement() { BaseAddress = httpAddress });
                service.Host.BaseAddresses.Add(new BaseAddressElement() { BaseAddress = httpsAddress });

                var seList = new List<ServiceEndpointElement>();
                foreach (ServiceEndpointElement se in service.Endpoints)
                {
                    if (se.Name.Equals("httpEndpoint", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // A malformed address makes new Uri throw here, so nothing is saved;
                        // AfterInstall logs the exception.
                        se.Address = new Uri(httpAddress);
                    }
                    else if (se.Name.Equals("httpsEndpoint", StringComparison.InvariantCultureIgnoreCase))
                    {
                        se.Address = new Uri(httpsAddress);
                    }
                    seList.Add(se);
                }

                service.Endpoints.Clear();
                seList.ForEach(se =>
                {
                    service.Endpoints.Add(se);
                });
            }
            
            // The two saves are tried separately, so a failure of one is logged and the other
            // still runs.
            try
            {
                config.Save();
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
            
            try
            {
                config.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }

            // Makes later reads of system.serviceModel in this process reread the file instead of
            // a cached copy.
            ConfigurationManager.RefreshSection("system.serviceModel");
        }

        private void ChangeHtml(string httpAddress, string httpsAddress)
        {
            var assembly = Assembly.GetExecutingAssembly();
            var clientCodeFilePath = assembly.Location?.Remove(assembly.Location.LastIndexOf(@"\", 
                StringComparison.Ordinal) + 1) + @"\index.html";
            var clientCode = File.ReadAllText(clientCodeFilePath);
            clientCode = clientCode.Replace(primaryHttpAddress, httpAddress)
                .Replace(primaryHttpsAddress, httpsAddress);

            File.WriteAllText(clientCodeFilePath, clientCode);
        }

        /// <summary>
        /// The order is: build the addresses, rewrite the config, start the service, then rewrite
        /// index.html. Each step has its own try, so one failure does not skip the rest.
        /// </summary>
        private void PcPosServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            var httpAddress = primaryHttpAddress;
            var httpsAddress = primaryHttpsAddress;

            // A missing parameter comes back as null, so Equals below throws; the catch then keeps
            // the default addresses, which have no trailing slash.
            var newIp = Context.Parameters["IP"];
            var newHttpPort = Context.Parameters["HttpPort"];
            var newHttpsPort = Context.Parameters["HttpsPort"];
            try
            {
                newIp = newIp.Equals("1", StringComparison.InvariantCultureIgnoreCase) ? "localhost" : newIp;
                newHttpPort = newHttpPort.Equals("1", StringComparison.InvariantCultureIgnoreCase) ? "8050" : newHttpPort;
                newHttpsPort = newHttpsPort.Equals("1", StringComparison.InvariantCultureIgnoreCase) ? "8051" : newHttpsPort;

                httpAddress = "http://" + newIp + ":" + newHttpPort + "/";
                httpsAddress = "https://" + newIp + ":" + newHttpsPort + "/";
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }

            try
            {
                ChangeConfig(httpAddress, httpsAddress);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }

            try
            {
                // The service is started after ChangeConfig, so it is launched with the rewritten
                // config file already saved.
                using (var sc = new ServiceController(serviceInstaller1.ServiceName))
                {
                    sc.Start();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }

            try
            {
                ChangeHtml(httpAddress, httpsAddress);
            }
            catch (Exception ex)
            {
                Log.Error(ex.Message);
            }
        }

        /// <summary>
        /// Unsubscribes itself, so the flag is set only once for the uninstall started in
        /// BeforeInstall.
        /// </summary>
        private void si_AfterUninstall(object sender, InstallEventArgs e)
        {
            uninstalled = true;
            serviceInstaller1.AfterUninstall -= si_AfterUninstall;
        }

        /// <summary>
        /// Handles reinstalling over an existing service with the same name. It stops the service,
        /// uninstalls it and waits for it to leave the service list.
        /// </summary>
        private void PcPosServiceInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            var exists = ServiceController.GetServices().Any(s => s.ServiceName == serviceInstaller1.ServiceName);
            if (exists)
            {
                using (var serviceController = new ServiceController(serviceInstaller1.ServiceName))
                {
                    try
                    {
                        if (serviceController.Status != ServiceControllerStatus.Stopped)
                        {
                            serviceController.Stop();
                        }
                        // Without a timeout, this blocks until the service reports Stopped.
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex.Message);
                    }
                }

                serviceInstaller1.AfterUninstall += si_AfterUninstall;
                try
                {
                    var assembly = Assembly.GetExecutingAssembly();
                    var assemblyDir = assembly.Location?.Remove(assembly.Location.LastIndexOf(@"\",
                        StringComparison.Ordinal) + 1);
                    // Uninstall progress is logged to uninstall.log in the assembly folder;
                    // Uninstall receives null saved state.
                    serviceInstaller1.Context = new InstallContext(assemblyDir + "\\uninstall.log", null);
                    serviceInstaller1.Uninstall(null);
                }
                catch (Exception ex)
                {
                    Log.Error(ex.Message);
                }

                // The loop ends when the service is gone, when the uninstalled flag is set, or
                // when cnt reaches 10 (cnt++ compares the old value). It makes at most 11 checks,
                // so the wait is at most about 2 s + 11 × 2 s = 24 s.
                Thread.Sleep(2000);

                var cnt = 0;
                while (true)
                {
                    var exist = ServiceController.GetServices().Any(s => s.ServiceName == serviceInstaller1.ServiceName);

                    if (exist)
                    {
                        Thread.Sleep(2000);
                    }
                    else
                    {
                        break;
                    }

                    if (cnt++ == 10)
                    {
                        break;
                    }

                    if (uninstalled)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the assembly folder recursively, ignoring errors; "C:\A\B\PcPos.exe" removes
        /// "C:\A\B", so nothing outside the service's own folder is touched.
        /// </summary>
        private void PcPosServiceInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
            // The installer framework supplies "assemblypath", the installed executable's path;
            // any error while deleting its folder is ignored.
            var dir = new FileInfo(Context.Parameters["assemblypath"]).Directory;

            try
            {
                dir.Delete(true);
            }
            catch (Exception)
            {
            }

            X509Certificate2 cert = null;
            // Thumbprint spaces are stripped before the lookup. The certificate is removed from
            // the LocalMachine My and Root stores only when no port is still registered for it.
            if (SslHelper.IsCertificateExist(SslHelper.DistinguishedName, SslHelper.FriendlyName, out cert))
            {
                if (SslHelper.FindRegisteredCertByThumbprint(cert.Thumbprint.Replace(" ", "")).Count == 0)
                {
                    SslHelper.DiscardCertificate(cert, StoreName.My, StoreLocation.LocalMachine);
                    SslHelper.DiscardCertificate(cert, StoreName.Root, StoreLocation.LocalMachine);
                }
            }
        }
        /// <summary>
        /// Runs while the config file still exists. A registered port is unbound only if it equals
        /// the port of an httpsEndpoint. For example, registered ports [8051, 9443] and an
        /// httpsEndpoint at :8051 unregister only 8051.
        /// </summary>
        private void PcPosServiceInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            var map = new ExeConfigurationFileMap();
            var path = Assembly.GetExecutingAssembly().Location + ".config";
            map.ExeConfigFilename = path;

            var config = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
            var serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
            if (null != serviceModel)
            {
                var service = serviceModel.Services.Services["Belrotor.PcPos.WcfService.BelrotorPcPos"];
                X509Certificate2 cert = null;
                if (SslHelper.IsCertificateExist(SslHelper.DistinguishedName, SslHelper.FriendlyName, out cert))
                {
                    SslHelper.FindRegisteredCertByThumbprint(cert.Thumbprint.Replace(" ", ""))
                        .ForEach(p =>
                        {
                            foreach (ServiceEndpointElement se in service.Endpoints)
                            {
                                if (se.Name.Equals("httpsEndpoint", StringComparison.InvariantCultureIgnoreCase) &&
                                    p == se.Address.Port)
                                {
                                    SslHelper.UnregisterSslOnPort(p);
                                }
                            }
                        });
                }
            }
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

        #region Service Installer

        /// <summary>
        /// Sets the service to run as LocalSystem with automatic start, and wires the four install
        /// and uninstall handlers.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            serviceInstaller1 = new ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            serviceInstaller1.Description = "The WCF RESTful service of PcPos";
            serviceInstaller1.DisplayName = "PcPos Service Host";
            serviceInstaller1.ServiceName = "PcPos Service";
            serviceInstaller1.StartType = ServiceStartMode.Automatic;
            // 
            // PcPosServiceInstaller
            // 
            Installers.AddRange(new Installer[]
            {
                serviceProcessInstaller1,
                serviceInstaller1
            });
            AfterInstall += PcPosServiceInstaller_AfterInstall;
            AfterUninstall += PcPosServiceInstaller_AfterUninstall;
            BeforeInstall += PcPosServiceInstaller_BeforeInstall;
            BeforeUninstall += PcPosServiceInstaller_BeforeUninstall;
        }
        #endregion
        /// <summary>
        /// Defaults used when parameters are "1" or missing; they are also the exact text replaced
        /// in index.html.
        /// </summary>
        private readonly string primaryHttpAddress = "http://localhost:8050";
        private readonly string primaryHttpsAddress = "https://localhost:8051";

        private static readonly ILog Log = LogManager.GetLogger(typeof(PcPosServiceInstaller));
    }
}
