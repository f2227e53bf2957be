/*
 * Stores a test certificate in the LocalMachine My store, finds it by subject and by name through
 * SslHelper, discards it, and checks that it can no longer be found.
 */
using System.Security.Cryptography.X509Certificates;
using Belrotor.PcPos.WcfService.Crypto;
using Xunit;

namespace Belrotor.PcPos.Tests.Service
{
    public class SslHelperTests
    {
        [Fact]
        public void A_stored_certificate_is_found_by_name_until_it_is_discarded()
        {
            // A certificate of the test's own, named apart from the service's.
            var certificate = new X509Certificate2(System.IO.File.ReadAllBytes(System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Data", "TestCertificate.cer")));

            // The store, find, discard and find steps all run before any assertion, so a failed
            // assertion does not leave the certificate in the machine store.
            SslHelper.StoreCertificate(certificate, StoreName.My, StoreLocation.LocalMachine);
            var found = SslHelper.IsCertificateExist("CN=PcPos Test Certificate", "PcPos Test Certificate", out var stored);
            SslHelper.DiscardCertificate(certificate, StoreName.My, StoreLocation.LocalMachine);
            var foundAfter = SslHelper.IsCertificateExist("CN=PcPos Test Certificate", "PcPos Test Certificate", out _);

            Assert.True(found);
            // The stored certificate returned through the out parameter is the same one that was
            // added, shown by its matching thumbprint.
            Assert.Equal(certificate.Thumbprint, stored.Thumbprint);
            Assert.False(foundAfter);
        }
    }
}
