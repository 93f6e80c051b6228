/*
 * The tests sign files through SigninigDesktopTools and read them back with IsSignedFile. Each row
 * gives issuer, signer, status, signing time, the file name in column 5 and, in column 6, a value
 * that is null when the content was altered. The cases cover a good signature, a second signature
 * on a signed file, a revoked signer, tampered bytes and a self-signed certificate.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using SBX509;
using Xunit;

namespace GarriDex.Tests
{
    public class SigningTests
    {
        /// <summary>
        /// SignFile takes an index into the list that GetCertificatesForSigning fills, so that list
        /// is loaded first. The result is written to the input path with ".p7m" added.
        /// </summary>
        private static string Sign(string file, string signer)
        {
            SigninigDesktopTools tools = new SigninigDesktopTools();
            Assert.True(tools.GetCertificatesForSigning());
            int index = TestFiles.IndexOf(tools.CertificatesForSigning, tools.NumberOfCertificatesForSigning, signer);
            string signedFile = file + ".p7m";
            // A chain ending in a root that is its own issuer must not keep signing from ending.
            var signing = Task.Run(() => tools.SignFile(file, index, signedFile));
            Assert.True(signing.Wait(TimeSpan.FromMinutes(1)) && signing.Result);
            return signedFile;
        }

        [Fact]
        public void SignedFileVerifiesAndGivesBackTheOriginal()
        {
            string signedFile = Sign(TestFiles.NewFile("contract.txt", TestFiles.Content), "Ion Popescu");

            SigninigDesktopTools tools = new SigninigDesktopTools();
            var rows = tools.IsSignedFile(signedFile);

            Assert.Single(rows);
            Assert.Equal("GarriDex Test CA", rows[0][0]);
            Assert.Equal("Ion Popescu", rows[0][1]);
            Assert.Equal(BaseSigner._VALID_, rows[0][2]);
            // The signing time is parsed back from text and must fall within two minutes before
            // and one minute after now.
            Assert.InRange(DateTime.Parse((string)rows[0][3]), DateTime.Now.AddMinutes(-2), DateTime.Now.AddMinutes(1));
            Assert.Equal("contract.txt", rows[0][5]);
            string original = signedFile + ".out";
            Assert.True(tools.WriteUnsignedFile(original));
            Assert.Equal(TestFiles.Content, File.ReadAllBytes(original));
        }

        [Fact]
        public void SigningASignedFileAddsASignature()
        {
            string signedFile = Sign(TestFiles.NewFile("contract.txt", TestFiles.Content), "Ion Popescu");
            // Signing the .p7m again makes IsSignedFile report two signatures, both valid, so the
            // second signature is added to the first rather than wrapping the signed file.
            string twiceSigned = Sign(signedFile, "Ion Popescu");

            var rows = new SigninigDesktopTools().IsSignedFile(twiceSigned);

            Assert.Equal(2, rows.Length);
            Assert.All(rows, row => Assert.Equal(BaseSigner._VALID_, row[2]));
        }

        [Fact]
        public void RevokedSignerIsReported()
        {
            string signedFile = Sign(TestFiles.NewFile("contract.txt", TestFiles.Content), "Maria Revocata");

            Assert.Equal(BaseSigner._REVOKED_, new SigninigDesktopTools().IsSignedFile(signedFile)[0][2]);
        }

        [Fact]
        public void AlteredContentIsInvalid()
        {
            string signedFile = Sign(TestFiles.NewFile("contract.txt", TestFiles.Content), "Ion Popescu");
            byte[] signed = File.ReadAllBytes(signedFile);
            string text = BitConverter.ToString(signed);
            // BitConverter.ToString writes each byte as two hex digits plus a dash. A match found
            // at character 30 therefore starts at byte 10, and flipping the low bit of that byte
            // changes the embedded content.
            int position = text.IndexOf(BitConverter.ToString(TestFiles.Content)) / 3;
            signed[position] ^= 1;
            File.WriteAllBytes(signedFile, signed);

            var row = new SigninigDesktopTools().IsSignedFile(signedFile)[0];

            Assert.Equal(BaseSigner._INVALID_, row[2]);
            // For an invalid signature, column 6 of the row is expected to be null.
            Assert.Null(row[6]);
        }

        [Fact]
        public void UntrustedCertificateIsInvalid()
        {
            var certificate = new TElX509Certificate(new X509Certificate2(Path.Combine(TestFiles.CertificatesFolder, "selfsigned.cer")));

            // selfsigned.cer does not chain to a trusted root, so SBBValidate must report INVALID.
            Assert.Equal(CertificateStatus.INVALID, BaseSigner.SBBValidate(certificate));
        }
    }
}
