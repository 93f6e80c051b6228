/*
 * The tests build FormDesktopCryptographicOperations for each operation and FormViewCertificate,
 * and read back what the windows put in their list views. A file made beforehand by the signing or
 * encrypting tools gives each window something to list.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using SBX509;
using Xunit;

namespace GarriDex.Tests
{
    public class FormTests
    {
        /// <summary>
        /// Finds the list view by name anywhere in the form's control tree (the true argument
        /// searches children). Each item becomes an array of its subitem texts, so row[0] is the
        /// first column.
        /// </summary>
        private static string[][] Rows(Form form, string listName)
        {
            var list = (ListView)form.Controls.Find(listName, true)[0];
            return list.Items.Cast<ListViewItem>()
                .Select(item => item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text).ToArray())
                .ToArray();
        }

        [Fact]
        public void WithoutAFileTheWindowWaitsForOne()
        {
            using var form = new FormDesktopCryptographicOperations();

            // Built with no arguments, the window has no file, so its list stays empty.
            Assert.Equal("GarriDex varianta Lite", form.Text);
            Assert.Empty(Rows(form, "listViewItems"));
        }

        [Fact]
        public void MissingFileFailsForTheErrorWindow()
        {
            string missing = Path.Combine(Path.GetTempPath(), System.Guid.NewGuid().ToString("N"));

            // The constructor reads the file itself, so a missing path throws here rather than
            // opening an empty window. Both a plain file for signing and a .p7m for verifying are
            // checked.
            Assert.Throws<FileNotFoundException>(() => new FormDesktopCryptographicOperations(missing, "sign"));
            Assert.Throws<FileNotFoundException>(() => new FormDesktopCryptographicOperations(missing + ".p7m", "verify"));
        }

        [Fact]
        public void VerifyListsTheSignatures()
        {
            string file = TestFiles.NewFile("contract.txt", TestFiles.Content);
            SigninigDesktopTools tools = new SigninigDesktopTools();
            tools.GetCertificatesForSigning();
            tools.SignFile(file, TestFiles.IndexOf(tools.CertificatesForSigning, tools.NumberOfCertificatesForSigning, "Ion Popescu"), file + ".p7m");

            using var form = new FormDesktopCryptographicOperations(file + ".p7m", "verify");

            var row = Assert.Single(Rows(form, "listViewItems"));
            // The first three columns are issuer, signer and status. Column 5 holds the name of
            // the signed file without ".p7m".
            Assert.Equal(new[] { "GarriDex Test CA", "Ion Popescu", BaseSigner._VALID_ }, row.Take(3));
            Assert.Equal("contract.txt", row[5]);
        }

        [Fact]
        public void SignAndEncryptListTheirOwnCertificates()
        {
            string file = TestFiles.NewFile("contract.txt", TestFiles.Content);

            using var signForm = new FormDesktopCryptographicOperations(file, "sign");
            using var encryptForm = new FormDesktopCryptographicOperations(file, "encrypt");

            // The signing window and the encryption window each list only their own kind of
            // certificate. "Ion Popescu" may only sign, while "Ion Popescu Criptare" and "Andrei
            // Destinatar" may only receive encrypted files.
            var signers = Rows(signForm, "listViewItems").Select(row => row[0]).ToArray();
            var recipients = Rows(encryptForm, "listViewItems").Select(row => row[0]).ToArray();
            Assert.Contains("Ion Popescu", signers);
            Assert.DoesNotContain("Ion Popescu Criptare", signers);
            Assert.Contains("Ion Popescu Criptare", recipients);
            Assert.Contains("Andrei Destinatar", recipients);
            Assert.DoesNotContain("Ion Popescu", recipients);
        }

        [Fact]
        public void DecryptShowsTheRecipient()
        {
            string file = TestFiles.NewFile("contract.txt", TestFiles.Content);
            EncryptingDesktopTools tools = new EncryptingDesktopTools();
            tools.GetCertificatesForEncryption();
            tools.EncryptFile(file, TestFiles.IndexOf(tools.CertificatesForEncryption, tools.NumberOfCertificatesForEncryption, "Ion Popescu Criptare"), file + ".p7m", "3DES");

            using var form = new FormDesktopCryptographicOperations(file + ".p7m", "decrypt");

            var row = Assert.Single(Rows(form, "listViewItems"));
            Assert.Equal(new[] { "GarriDex Test CA", "Ion Popescu Criptare", BaseSigner._VALID_ }, row.Take(3));
            // Here the file name is the last column, not column 5 as in the verify window.
            Assert.Equal("contract.txt", row.Last());
        }

        [Fact]
        public void CertificateWindowListsTheProperties()
        {
            var certificate = new TElX509Certificate(new X509Certificate2(Path.Combine(TestFiles.CertificatesFolder, "sign.cer")));

            using var form = new FormViewCertificate(certificate);

            var values = Rows(form, "listViewCertificateProperties").Select(row => row[1]).ToArray();
            // The values come in the window's fixed row order. The dates are compared as local
            // short dates because ValidFrom and ValidTo are given in UTC.
            Assert.Equal(new[]
            {
                "GarriDex Test CA", "Ion Popescu", "GarriDex SRL", "Director",
                certificate.ValidFrom.ToLocalTime().ToShortDateString(), certificate.ValidTo.ToLocalTime().ToShortDateString(),
                "ion.popescu@garridex.test", "RO", "RSA digital signature with SHA-256 digest", BaseSigner._VALID_
            }, values);
        }
    }
}
