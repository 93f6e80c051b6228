/*
 * The tests encrypt a fresh test file for a named recipient through EncryptingDesktopTools, then
 * read the .p7m back with a new instance. They check the row that IsEncryptedFile reports (issuer,
 * recipient, status, algorithm) and, when the recipient's key is at hand, that decrypting gives
 * back the original bytes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace GarriDex.Tests
{
    public class EncryptingTests
    {
        /// <summary>
        /// EncryptFile takes an index into the list that GetCertificatesForEncryption fills, so the
        /// list is loaded first. The output is written beside the input with ".p7m" added.
        /// </summary>
        private static string Encrypt(string recipient, string algorithm)
        {
            string file = TestFiles.NewFile("contract.txt", TestFiles.Content);
            EncryptingDesktopTools tools = new EncryptingDesktopTools();
            Assert.True(tools.GetCertificatesForEncryption());
            int index = TestFiles.IndexOf(tools.CertificatesForEncryption, tools.NumberOfCertificatesForEncryption, recipient);
            // A chain ending in a root that is its own issuer must not keep encrypting from ending.
            var encrypting = Task.Run(() => tools.EncryptFile(file, index, file + ".p7m", algorithm));
            Assert.True(encrypting.Wait(TimeSpan.FromMinutes(1)) && encrypting.Result);
            return file + ".p7m";
        }

        [Fact]
        public void EncryptedFileDecryptsForItsRecipient()
        {
            // Each pass writes a new file through NewFile, so the three algorithms never read each
            // other's output.
            foreach (string algorithm in new[] { "DES", "3DES", "AES" })
            {
                string encryptedFile = Encrypt("Ion Popescu Criptare", algorithm);

                EncryptingDesktopTools tools = new EncryptingDesktopTools();
                Assert.True(tools.ReadFileForEncrypting(encryptedFile) > 0);
                var row = tools.IsEncryptedFile();

                Assert.Equal("GarriDex Test CA", row[0]);
                Assert.Equal("Ion Popescu Criptare", row[1]);
                Assert.Equal(BaseSigner._VALID_, row[2]);
                // Only the start is compared, so the algorithm cell may carry more text after the
                // name, such as "AES" followed by a key size.
                Assert.StartsWith(algorithm, (string)row[3]);
                string decrypted = encryptedFile + ".out";
                Assert.True(tools.WriteUnencryptedFile(decrypted));
                Assert.Equal(TestFiles.Content, File.ReadAllBytes(decrypted));
            }
        }

        [Fact]
        public void FileForAnotherPersonHasNoCertificateForDecrypting()
        {
            string encryptedFile = Encrypt("Andrei Destinatar", "AES");

            EncryptingDesktopTools tools = new EncryptingDesktopTools();
            tools.ReadFileForEncrypting(encryptedFile);

            // For a file made for another person no matching certificate is found, and the first
            // cell holds this marker in place of the issuer name.
            Assert.Equal(tools._NO_CERTIFICATE_FOR_DECRYPTING_, tools.IsEncryptedFile()[0]);
        }
    }
}
