/*
 * The tests run EnvelopedLargeCMS round trips on a stream: encrypt to recipients and encode, then
 * decode and decrypt. They also check that an algorithm it does not take is refused with an
 * exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using LargeCMS;
using Xunit;

namespace GarriDex.Tests
{
    public class LargeCMSTests
    {
        /// <summary>
        /// The one recipient is the public certificate in encrypt.cer. Decrypting then needs the
        /// matching private key to be reachable by EnvelopedLargeCMS.
        /// </summary>
        private static readonly X509Certificate2Collection recipients =
            new X509Certificate2Collection(new X509Certificate2(Path.Combine(TestFiles.CertificatesFolder, "encrypt.cer")));

        [Fact]
        public void EncryptedFileDecodesToTheSameBytes()
        {
            string file = TestFiles.NewFile("mare.bin", TestFiles.Content);
            using (var cms = new EnvelopedLargeCMS())
            using (var data = File.OpenRead(file))
            {
                // The OID given is the standard triple-DES CBC identifier.
                cms.EncryptAndEncode(recipients, "1.2.840.113549.3.7", data, File.Create(file + ".p7m"));
            }

            using (var cms = new EnvelopedLargeCMS())
            using (var encoded = File.OpenRead(file + ".p7m"))
            {
                cms.DecodeAndDecrypt(encoded, File.Create(file + ".out"));
                // After decoding, Recipients holds exactly one certificate, and its simple name is
                // that of the encrypt.cer subject.
                Assert.Equal("Ion Popescu Criptare", cms.Recipients.Cast<X509Certificate2>().Single().GetNameInfo(X509NameType.SimpleName, false));
            }
            Assert.Equal(TestFiles.Content, File.ReadAllBytes(file + ".out"));
        }

        [Fact]
        public void OtherAlgorithmsAreRefused()
        {
            string file = TestFiles.NewFile("mare.bin", TestFiles.Content);
            using var cms = new EnvelopedLargeCMS();
            using var data = File.OpenRead(file);

            // The AES-256-CBC OID is expected to throw a plain Exception whose message names the
            // algorithm as unsupported.
            var error = Assert.Throws<Exception>(() => cms.EncryptAndEncode(recipients, "2.16.840.1.101.3.4.1.42", data, File.Create(file + ".p7m")));
            Assert.Contains("Unsupported algorithm", error.Message);
        }
    }
}
