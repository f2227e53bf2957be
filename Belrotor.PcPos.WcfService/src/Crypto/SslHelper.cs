/*
 * Creates a self-signed RSA server certificate, adds it to or removes it from an X509 store, and
 * binds it to or unbinds it from an https port. The port bindings are made by running netsh http
 * commands and reading their text output. GenerateCert builds the certificate request and hands
 * the DNS names to EncodeAlternativeNames, which lays out Win32 structures in unmanaged memory and
 * encodes them through CryptEncodeObject. A port binding refers to a certificate only by
 * thumbprint, so the certificate itself is placed in a store separately through StoreCertificate.
 * The public static fields hold a subject, friendly name and DNS name list that callers can pass
 * in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Belrotor.PcPos.WcfService.Crypto
{
    /// <summary>
    /// The self-signed certificate of the service's https address: made, stored in and removed
    /// from the certificate stores, and bound to the https port through Windows' http.sys
    /// (netsh http ... sslcert). The certificate creation and the bindings need Windows.
    /// </summary>
    public static class SslHelper
    {
        /// <summary>
        /// Fixed application id sent with every binding that RegisterSslOnPort adds, since netsh's
        /// http add sslcert takes an appid.
        /// </summary>
        private const string AppId = "{24AF1275-4E31-4F79-AD99-80AD5945066B}";

        public static string DistinguishedName = "CN=localhost";

        public static string FriendlyName = "PcPos Service";

        /// <summary>
        /// Evaluated once, when the class is first used.
        /// </summary>
        public static string[] Domains = { "localhost", Environment.MachineName };

        /// <summary>
        /// Looks in the machine's personal store for a certificate with this subject or this
        /// friendly name.
        /// </summary>
        public static bool IsCertificateExist(string distinguishedName, string friendlyName, out X509Certificate2 certificate)
        {
            certificate = null;
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                foreach (var candidate in store.Certificates)
                {
                    // Returns the first certificate whose subject or friendly name matches,
                    // ignoring case. A match on the friendly name alone can therefore return a
                    // certificate with a different subject.
                    if (candidate.Subject.Equals(distinguishedName, StringComparison.InvariantCultureIgnoreCase) ||
                        candidate.FriendlyName.Equals(friendlyName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        certificate = candidate;
                        return true;
                    }
                }
                return false;
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// A new self-signed server certificate for these DNS names, its key kept in the machine's
        /// key store.
        /// </summary>
        public static X509Certificate2 GenerateCert(string distinguishedName, string[] domains)
        {
            // A fresh GUID container name gives each generated key its own container in the
            // machine key store. The exchange key type allows key encipherment as well as signing.
            var parameters = new CspParameters
            {
                KeyContainerName = Guid.NewGuid().ToString(),
                KeyNumber = (int)KeyType.Exchange,
                Flags = CspProviderFlags.UseMachineKeyStore
            };
            using (var rsa = new RSACryptoServiceProvider(2048, parameters))
            {
                var request = new CertificateRequest(distinguishedName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the certificate as an end entity rather than a CA, and limits key usage to
                // signing and key encipherment.
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
                request.CertificateExtensions.Add(new X509KeyUsageExtension(
                    X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                // OID 1.3.6.1.5.5.7.3.1 is the TLS server authentication purpose.
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
                    new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                request.CertificateExtensions.Add(new X509Extension("2.5.29.17", EncodeAlternativeNames(domains), false));
                // Validity starts a day back, so a clock running slightly behind still accepts the
                // certificate, and it lasts ten years.
                var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10));
                // Round-tripping through a PFX export yields a certificate whose private key sits
                // in the machine key set with PersistKeySet, so the key is not tied to the RSA
                // object disposed at the end of the using block.
                return new X509Certificate2(certificate.Export(X509ContentType.Pfx), (string)null,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            }
        }

        private static byte[] EncodeAlternativeNames(string[] domains)
        {
            // Entries are written back to back into one unmanaged block. On 64-bit an entry is 24
            // bytes (a 4-byte choice padded to 8, then two pointers), so for two domains the
            // second entry starts at offset 24.
            var entrySize = Marshal.SizeOf(typeof(Wincrypt.CERT_ALT_NAME_ENTRY));
            var entries = Marshal.AllocHGlobal(entrySize * domains.Length);
            var names = new List<IntPtr>();
            try
            {
                for (var i = 0; i < domains.Length; i++)
                {
                    // Each name is copied to unmanaged memory and recorded in names, so the
                    // finally block frees it even if a later step throws.
                    var name = Marshal.StringToHGlobalUni(domains[i]);
                    names.Add(name);
                    Marshal.StructureToPtr(new Wincrypt.CERT_ALT_NAME_ENTRY
                    {
                        dwAltNameChoice = Wincrypt.CERT_ALT_NAME_DNS_NAME,
                        pwszDNSName = name
                    }, entries + i * entrySize, false);
                }
                var info = new Wincrypt.CERT_ALT_NAME_INFO { cAltEntry = (uint)domains.Length, rgAltEntry = entries };
                uint size = 0;
                // The first call passes no buffer and only reports the needed size in size. The
                // second call fills an array of exactly that size.
                if (!Crypt32.CryptEncodeObject(Wincrypt.X509_ASN_ENCODING, Wincrypt.X509_ALTERNATE_NAME, ref info, null, ref size))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                var encoded = new byte[size];
                if (!Crypt32.CryptEncodeObject(Wincrypt.X509_ASN_ENCODING, Wincrypt.X509_ALTERNATE_NAME, ref info, encoded, ref size))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
                return encoded;
            }
            finally
            {
                // Frees the strings and the entry block on success and failure alike. The encoded
                // result is a managed array and needs no freeing.
                names.ForEach(Marshal.FreeHGlobal);
                Marshal.FreeHGlobal(entries);
            }
        }

        public static void StoreCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Add(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        public static void DiscardCertificate(X509Certificate2 certificate, StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                store.Remove(certificate);
            }
            finally
            {
                store.Close();
            }
        }

        public static void RegisterSslOnPort(int port, string thumbprint)
        {
            // Binds on every IPv4 address for the port. netsh's output is discarded, so a caller
            // can confirm the binding through GetRegisteredCertThumbprint.
            Netsh(string.Format("http add sslcert ipport=0.0.0.0:{0} certhash={1} appid={2}", port, thumbprint, AppId));
        }

        public static void UnregisterSslOnPort(int port)
        {
            Netsh(string.Format("http delete sslcert ipport=0.0.0.0:{0}", port));
        }

        /// <summary>
        /// The thumbprint of the certificate bound to the port; empty when none is.
        /// </summary>
        public static string GetRegisteredCertThumbprint(int port)
        {
            // Asks netsh for this port's binding only. When no binding exists the listing has no
            // match, so the result is an empty string.
            var bindings = Bindings(Netsh(string.Format("http show sslcert ipport=0.0.0.0:{0}", port)));
            return bindings.ContainsKey(port) ? bindings[port] : string.Empty;
        }

        /// <summary>
        /// The ports bound to the certificate with this thumbprint.
        /// </summary>
        public static List<int> FindRegisteredCertByThumbprint(string thumbprint)
        {
            var ports = new List<int>();
            // Lists all bindings and keeps the ports whose hash equals the thumbprint, ignoring
            // case.
            foreach (var binding in Bindings(Netsh("http show sslcert")))
            {
                if (binding.Value.Equals(thumbprint, StringComparison.InvariantCultureIgnoreCase))
                {
                    ports.Add(binding.Key);
                }
            }
            return ports;
        }

        /// <summary>
        /// Port and certificate hash of each binding in netsh's listing.
        /// </summary>
        private static Dictionary<int, string> Bindings(string listing)
        {
            var bindings = new Dictionary<int, string>();
            foreach (Match match in Regex.Matches(listing, @"IP:port\s*:\s*[^\s:]+:(\d+)\s+Certificate Hash\s*:\s*([0-9a-fA-F]+)"))
            {
                bindings[int.Parse(match.Groups[1].Value)] = match.Groups[2].Value;
            }
            return bindings;
        }

        private static string Netsh(string arguments)
        {
            var info = new ProcessStartInfo("netsh", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // All output is read before WaitForExit, because waiting first could block once netsh
            // fills the redirected pipe.
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
