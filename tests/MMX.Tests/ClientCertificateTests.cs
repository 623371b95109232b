/*
 * Checks a static loader that takes PKCS#12 bytes and a password: it returns 0 and fills the
 * static clientCert collection when the password matches, and returns 1 and leaves clientCert null
 * when it does not. Each test builds a fresh self-signed RSA certificate and exports it as a PFX
 * protected by "secret".
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using FENNEDOR;
using Xunit;

namespace MMX.Tests
{
    public class ClientCertificateTests
    {
        private static X509Certificate2 MakeCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=MMX test client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // A validity window from one day before to one day after now keeps the certificate
            // current while the test runs.
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }

        private static void RemoveFromStore(X509Certificate2 cert)
        {
            using var store = new X509Store(StoreName.My);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(cert);
        }

        [Fact]
        public void LoadsPkcs12WithItsPassword()
        {
            using var cert = MakeCertificate();
            try
            {
                Assert.Equal(0, ClientCertificate.loadClientCertificate("PKCS12", cert.Export(X509ContentType.Pfx, "secret"), "secret"));

                Assert.NotEmpty(ClientCertificate.clientCert);
                Assert.All(ClientCertificate.clientCert.Cast<X509Certificate2>(), c => Assert.Equal(cert.Thumbprint, c.Thumbprint));
            }
            finally
            {
                // This runs in finally, so the certificate leaves the personal store even when an
                // assertion fails.
                RemoveFromStore(cert);
            }
        }

        [Fact]
        public void WrongPasswordGivesOneAndNoCertificate()
        {
            using var cert = MakeCertificate();

            Assert.Equal(1, ClientCertificate.loadClientCertificate("PKCS12", cert.Export(X509ContentType.Pfx, "secret"), "wrong"));

            Assert.Null(ClientCertificate.clientCert);
        }
    }
}
