/*
 * Runs the process's single WCF service host as static state shared by all members. StartHosting
 * ensures a self-signed certificate exists, binds it to https base-address ports, adds a CORS
 * behavior and a lenient content-type mapper to each endpoint, then opens the host. Restart sets a
 * flag and schedules StopHosting. Closing the host raises Closed, whose handler reads that flag
 * and schedules StartHosting again. With a console attached, StartHosting then waits for a key,
 * and the Opened and Closed handlers print the base addresses.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading;
using log4net;
using Belrotor.PcPos.WcfService.Crypto;
using System.ServiceModel.Web;
using System.ServiceModel.Dispatcher;

namespace Belrotor.PcPos.WcfService
{
    #region Hoster
    public class Hoster
    {
        #region Log
        private static readonly ILog Log = LogManager.GetLogger(typeof(Hoster));
        #endregion
        #region Fields
        /// <summary>
        /// StopHosting sets this to null, so the next StartHosting builds a fresh host with its
        /// event handlers attached.
        /// </summary>
        private static ServiceHost serviceHost = null;
        /// <summary>
        /// Set by Restart and cleared by the Closed handler, which uses it to decide whether
        /// hosting starts again.
        /// </summary>
        private static bool isRestartRequested = false;
        /// <summary>
        /// Holds the latest one-shot timer so it stays reachable until it fires. Each new timer
        /// replaces the reference to the previous one.
        /// </summary>
        private static Timer timer = null;
        #endregion
        #region WriteConsole
        /// <summary>
        /// Null or empty text prints a blank line. Any exception from writing to the console is
        /// swallowed.
        /// </summary>
        private static void WriteConsole(string message)
        {
            try
            {
                if (String.IsNullOrEmpty(message))
                {
                    Console.WriteLine();
                }
                else
                {
                    Console.WriteLine(message);
                }
            }
            catch
            {
                // Ignored
            }
        }
        #endregion
        #region ServiceHost_Closed
        private static void ServiceHost_Closed(object sender, EventArgs e)
        {
            // When running without a console, a requested restart starts hosting again a second
            // later, once StopHosting has let go of the closed host, and nothing is printed. The
            // flag is cleared at once, as the host may report Closed more than once.
            if (!Environment.UserInteractive)
            {
                if (isRestartRequested)
                {
                    isRestartRequested = false;
                    // A period of -1 makes the timer fire only once.
                    timer = new Timer(objS => Hoster.StartHosting(), null, 1000, -1);
                }
                return;
            }
            WriteConsole("");

            // The host still lists its base addresses after closing. An empty list is reported as
            // a failed close.
            if (serviceHost.BaseAddresses.Count > 0)
            {
                foreach (Uri address in serviceHost.BaseAddresses)
                    WriteConsole(String.Format("Hosted service closed successfuly on {0}", address));
            }
            else
            {
                WriteConsole(String.Format("Closing the hosted service went wrong. Please check the log file."));
            }
            // On the interactive path the flag is cleared only when the timer fires, one second
            // later and just before hosting restarts.
            if (isRestartRequested)
            {
                TimerCallback timerCallback = new TimerCallback((objS) => {
                    isRestartRequested = false;
                    Hoster.StartHosting();
                });
                // Due after 1000 ms, firing once.
                timer = new Timer(timerCallback, null, Convert.ToInt32(TimeSpan.FromSeconds(1).TotalMilliseconds), -1);

            }
        }
        #endregion
        #region ServiceHost_Opened
        private static void ServiceHost_Opened(object sender, EventArgs e)
        {
            // Without a console, a successful open is not reported.
            if (!Environment.UserInteractive)
            {
                return;
            }
            // Zero base addresses is reported as a failure to host.
            if (serviceHost.BaseAddresses.Count > 0)
            {
                foreach (Uri address in serviceHost.BaseAddresses)
                    WriteConsole(String.Format("Service hosted successfuly on {0}", address));
                WriteConsole("Press any key to close it.");
            }
            else
            {
                WriteConsole("Hosting the service went wrong. Please check the log file.");
            }
        }
        #endregion
        #region Restart
        public static void Restart()
        {
            // The flag must be set before StopHosting, because closing the host raises Closed, and
            // that handler reads it. The host is stopped half a second later, so that the request
            // asking for the restart is answered first.
            isRestartRequested = true;
            timer = new Timer(objS => StopHosting(), null, 500, -1);
        }
        #endregion
        #region StopHosting
        /// <summary>
        /// Abort tears the host down at once and raises Closed while the field is still set, so a
        /// pending restart gets scheduled there. The field is then cleared, so StartHosting creates
        /// a new host.
        /// </summary>
        public static void StopHosting()
        {
            serviceHost?.Abort();
            serviceHost?.Close(TimeSpan.FromSeconds(5));
            serviceHost = null;
        }
        #endregion
        #region StartHosting
        public static void StartHosting()
        {
            try
            {
                // The certificate is resolved before the host is built. If it is null, the https
                // ports keep whatever binding they already have.
                X509Certificate2 cert = RegisterCertificate();
                serviceHost?.Close();
                // A new host, with its Closed and Opened handlers, is built only when the field is
                // null, as it is after StopHosting or on first start.
                if (serviceHost == null)
                {
                    // Endpoints and base addresses come from the service configuration for this
                    // service type.
                    serviceHost = new ServiceHost(typeof(BelrotorPcPos));
                    serviceHost.Closed += new EventHandler(ServiceHost_Closed);
                    serviceHost.Opened += new EventHandler(ServiceHost_Opened);
                }

                // For each https base address, a port with no SSL binding gets this certificate's
                // thumbprint (with spaces removed). A port already bound to this same certificate
                // is unbound and bound again. A port bound to a different certificate is left
                // alone.
                serviceHost.BaseAddresses.Where(addr => addr.Scheme.Equals("https", StringComparison.InvariantCultureIgnoreCase)).ToList().ForEach(addr =>
                {
                    if (cert != null)
                    {
                        // The thumbprint bound on this port, empty or null when the port has none.
                        string currentThumbprint = SslHelper.GetRegisteredCertThumbprint(addr.Port);
                        if (string.IsNullOrEmpty(currentThumbprint))
                        {
                            SslHelper.RegisterSslOnPort(addr.Port, cert.Thumbprint.Replace(" ", ""));
                        }
                        else
                        {
                            if (cert.Thumbprint.Replace(" ", "").Equals(currentThumbprint, StringComparison.InvariantCultureIgnoreCase))
                            {
                                SslHelper.UnregisterSslOnPort(addr.Port);
                                SslHelper.RegisterSslOnPort(addr.Port, cert.Thumbprint.Replace(" ", ""));
                            }
                        }
                    }
                });
                // Add behavior to all endpoints
                foreach (ServiceEndpoint ep in serviceHost.Description.Endpoints)
                {

                    // The check by type keeps a second CORS behavior from being added to an
                    // endpoint that already has one.
                    if (!ep.Behaviors.Contains(typeof(EnableCrossOriginResourceSharingBehavior)))
                    {
                        ep.Behaviors.Add(new EnableCrossOriginResourceSharingBehavior());
                    }

                    // Bodies a browser sends as text or form data are read as JSON too.
                    var webBinding = ep.Binding as WebHttpBinding;
                    if (webBinding != null)
                    {
                        webBinding.ContentTypeMapper = new RawContentTypeMapper();
                    }
                }
                // Opening raises Opened, which prints the addresses when a console is attached.
                serviceHost.Open();

                try
                {
                    // In a console, the method returns only after a key is pressed. A failure to
                    // read a key is ignored.
                    if (Environment.UserInteractive)
                    {
                        Console.ReadKey();
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                // Any failure in certificate setup, SSL binding or opening is logged and not
                // rethrown. The host is left in whatever state it had reached.
                Log.Error(ex);
            }
        }
        #endregion
        #region RegisterCertificate
        /// <summary>
        /// Looks up the certificate by distinguished and friendly name, or generates one and adds
        /// it to the machine's personal and trusted root stores. It then writes the certificate to
        /// a file in the current directory if that file does not exist yet. Errors are logged, and
        /// whatever certificate was found or made, possibly null, is returned.
        /// </summary>
        private static X509Certificate2 RegisterCertificate()
        {
            X509Certificate2 cert = null;
            try
            {
                if (!SslHelper.IsCertificateExist(SslHelper.DistinguishedName, SslHelper.FriendlyName, out cert))
                {
                    cert = SslHelper.GenerateCert(SslHelper.DistinguishedName, SslHelper.Domains);
                    if (cert != null)
                    {
                        cert.FriendlyName = SslHelper.FriendlyName;
                        try
                        {
                            SslHelper.StoreCertificate(cert, StoreName.My, StoreLocation.LocalMachine);
                            SslHelper.StoreCertificate(cert, StoreName.Root, StoreLocation.LocalMachine);
                        }
                        catch (Exception exx)
                        {
                            // A store failure is only logged. The generated certificate is still
                            // returned and used for binding.
                            Log.Error(exx);
                        }
                    }
                }
                try
                {
                    if (cert != null)
                    {
                        // Picks the file name: .pfx when the private key is an exportable RSA CSP
                        // key, .cer otherwise.
                        var prv = cert.PrivateKey as RSACryptoServiceProvider;
                        string pem_file_name = "";
                        // Left empty, so Export receives a null password.
                        string cert_password = "";
                        if (prv != null)
                        {
                            if (prv.CspKeyContainerInfo.Exportable)
                            {
                                pem_file_name = Environment.CurrentDirectory + "\\PcPosCert.pfx";
                                // An existing file is never overwritten, even if the certificate
                                // has since changed.
                                if (!File.Exists(pem_file_name))
                                {
                                    using (Stream st_cert = File.Create(pem_file_name))
                                    {
                                        // X509ContentType.Cert exports the certificate without its
                                        // private key. The other two branches use the same export.
                                        var bytes = cert.Export(X509ContentType.Cert, cert_password.Length > 0 ? cert_password : null);
                                        st_cert.Write(bytes, 0, bytes.Length);
                                        st_cert.Close();
                                    }
                                    Log.Info("Successfully saved a new self-signed certificate to " + pem_file_name);
                                }
                            }
                            else
                            {
                                pem_file_name = Environment.CurrentDirectory + "\\PcPosCert.cer";
                                if (!File.Exists(pem_file_name))
                                {
                                    using (Stream st_cert = File.Create(pem_file_name))
                                    {
                                        var bytes = cert.Export(X509ContentType.Cert, cert_password.Length > 0 ? cert_password : null);
                                        st_cert.Write(bytes, 0, bytes.Length);
                                        st_cert.Close();
                                    }
                                    Log.Info("Successfully saved a new self-signed certificate to " + pem_file_name);
                                }
                            }
                        }
                        else
                        {
                            // A private key that is not an RSA CSP key, or no key at all, also
                            // yields a .cer file.
                            pem_file_name = Environment.CurrentDirectory + "\\PcPosCert.cer";
                            if (!File.Exists(pem_file_name))
                            {
                                using (Stream st_cert = File.Create(pem_file_name))
                                {
                                    var bytes = cert.Export(X509ContentType.Cert, cert_password.Length > 0 ? cert_password : null);
                                    st_cert.Write(bytes, 0, bytes.Length);
                                    st_cert.Close();
                                }
                                Log.Info("Successfully saved a new self-signed certificate to " + pem_file_name);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
            }
            catch (Exception ex)
            {
                // A failure while finding or generating the certificate leaves cert as it was:
                // null, or the certificate already found.
                Log.Error(ex);
            }
            return cert;
        }
        #endregion
    }
    #endregion
}
