/*
 * Signs files with a certificate from the current user's Windows "MY" store, and reads back the
 * signatures on signed files. GetCertificatesForSigning fills a filtered certificate list.
 * CertificatesForSigning, CertificateInfo and SignFile take an index into that list, so it must be
 * filled first and must not change while those indices are in use. SignFile wraps a file in an
 * attached CMS signed message, or adds a signature to a file that is already CMS, and writes the
 * result through a temporary file. IsSignedFile turns each signature of a file into a row of
 * display values and keeps the first signature's content for WriteUnsignedFile.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Microsoft.Win32;
using SBCMS;
using SBCustomCertStorage;
using SBPKCS7;
using SBWinCertStorage;
using SBX509Ext;
using SBX509;
using JalroBex;
using System.Security.Cryptography;



namespace GarriDex {
    class SigninigDesktopTools : BaseSigner
    {

        #region Variabile constante

        public string _SIGNER_TEXT_ = "Document semnat de GarriDex";

        #endregion

        public string proprietar = " varianta Lite";

        #region Variabile

        //! Vector cu certificatele.
        List<SBX509.TElX509Certificate> certificatesForSigning = new List<SBX509.TElX509Certificate>();

        //! Numărul de certificate disponibile pentru semnarea fișierelor.
        int numberOfCertificatesForSigning = 0;

        //! Fișierul care se vrea a fi semnat
        byte[] currentFile;

        //! Conținutul original extras din fișierul semnat
        byte[] unsignedFile;

        // Calea catre fisierul semnat
        string filePathToSignedFile;

        /// <summary>
        /// Starts at -1; it is only stored and returned here, with no range check against the
        /// certificate list.
        /// </summary>
        private int certificateForSigning = -1;

        #endregion

        /// <summary>
        /// Always equal to the list's count: both are reset and grow together in
        /// GetCertificatesForSigning.
        /// </summary>
        internal int NumberOfCertificatesForSigning
        {
            get
            {
                return numberOfCertificatesForSigning;
            }
        }

        /// <summary>
        /// Rebuilds the list from the personal store. It keeps only certificates whose key usage
        /// allows both digital signature and non-repudiation and that are valid right now. Returns
        /// false if setup fails or no certificate passes. A certificate whose checks throw is
        /// logged and skipped, and the scan goes on.
        /// </summary>
        internal bool GetCertificatesForSigning()
        {
            DiskLogger.Log("GetCertificatesForSigning()");
            SBWinCertStorage.TElWinCertStorage elWinCertStorage = new TElWinCertStorage();
            try
            {
                // Setup runs inside the try, so a failure here, or in opening the store, returns
                // false and leaves the previous list untouched.
                BaseSigner.Initialize();

                elWinCertStorage.ReadOnly = true;
                elWinCertStorage.SystemStores.Add("MY");

                this.numberOfCertificatesForSigning = 0;
                this.certificatesForSigning.Clear();
                DiskLogger.Log(String.Format("Certificate returnate de loop GetCertificatesForSigning: {0}", elWinCertStorage.Count));
            }
            catch (Exception ex)
            {
                DiskLogger.Log("In exceptie de dinaintea loopului in GetCertificatesForSigning");
                DiskLogger.LogException(ex);
                return false;
            }

            for (int i = 0; i < elWinCertStorage.Count; i++)
            {
                try
                {
                    TElX509Certificate element = elWinCertStorage.get_Certificates(i);

                    if (element.Extensions.KeyUsage.DigitalSignature == false)
                    {
                        continue;
                    }

                    // Both bounds are compared with the local current time. Example: a certificate
                    // that expired yesterday, or that starts tomorrow, is skipped.
                    if (element.ValidFrom > DateTime.Now || element.ValidTo < DateTime.Now)
                    {
                        DiskLogger.Log("Se ignora " + element.SubjectName.CommonName + ", nu e in intervalul de valabilitate");
                        continue;
                    }

                    if (element.Extensions.KeyUsage.NonRepudiation == false)
                    {
                        DiskLogger.Log("Se ignora " + element.SubjectName.CommonName + ", nu e de tip non-repudiation");
                        continue;
                    }

                    numberOfCertificatesForSigning++;
                    this.certificatesForSigning.Add(element);
                }
                catch (Exception ex)
                {
                    DiskLogger.Log(String.Format("Error at position #{0}",i));
                    DiskLogger.LogException(ex);

                }


            }
            #region Prelucrare vector certificate bune

            if (this.numberOfCertificatesForSigning == 0)
            {
                return false;
            }
            DiskLogger.Log(String.Format("Certificate returnate de loop GetCertificatesForSigning ce trec de filtru ({0})", certificatesForSigning.Count));
            #endregion

            return true;
        }

        /// <summary>
        /// Returns three display strings for a list entry: the subject simple name, the issuer
        /// simple name, and the expiry as a short date. The expiry string from
        /// GetExpirationDateString is parsed back with Convert.ToDateTime, so both steps use the
        /// current culture. An index outside the list throws.
        /// </summary>
        internal ArrayList CertificatesForSigning(int index)
        {
            return new ArrayList()
            {
                this.certificatesForSigning[index].ToX509Certificate2(false).GetNameInfo(X509NameType.SimpleName, false),
                this.certificatesForSigning[index].ToX509Certificate2(false).GetNameInfo(X509NameType.SimpleName, true),
                Convert.ToDateTime(this.certificatesForSigning[index].ToX509Certificate2(false).GetExpirationDateString()).ToShortDateString()
            };
        }

        internal int CertificateForSigning
        {
            get
            {
                return this.certificateForSigning;
            }
            set
            {
                this.certificateForSigning = value;
            }
        }

        /// <summary>
        /// Opens a non-modal viewer: the call returns at once and the form lives on its own.
        /// </summary>
        internal void CertificateInfo(int index)
        {
            FormViewCertificate form = new FormViewCertificate(this.certificatesForSigning[index]);
            form.Show();
        }

        /// <summary>
        /// Functia ce permite vizualizarea certificatului
        /// </summary>
        /// <param name="cert"></param>
        internal void CertificateInfo(SBX509.TElX509Certificate cert)
        {
            FormViewCertificate form = new FormViewCertificate(cert);
            form.Show();
        }

        /// <summary>
        /// Functia de citire a fisierului.
        /// </summary>
        /// <param name="path">Calea fisierului</param>
        /// <returns>Lungimea in bytes a fisierului.</returns>
        internal int ReadFileForSigning(string path)
        {
            // FileInfo.Length sits outside the try, so a missing file raises its exception to the
            // caller instead of returning -1.
            System.IO.FileInfo file = new FileInfo(path);

            if (file.Length == 0)
            {
                MessageBox.Show("Fisierul selectat are marime 0");
                return -1;
            }
            try
            {

                // The path is stored before reading, so it stays set even if the read then fails.
                filePathToSignedFile = path;

                // Files above 10485760 bytes (10 MiB) are read by ReadLargeFile, which returns
                // null on error; the ?? below turns that null into -1.
                if (file.Length > 10485760)
                {
                    currentFile = ReadLargeFile(path);
                }
                else
                {
                    currentFile = File.ReadAllBytes(path);
                }
            }
            catch
            {
                return -1;
            }

            return currentFile?.Length ?? -1;
        }

        /// <summary>
        /// Reads the whole file into a buffer that starts at 32 KiB and doubles when full, then
        /// trims it to the bytes read. When the buffer fills, one extra byte is read to tell the
        /// end of the file from more data. If nothing is left, the full buffer is returned as is;
        /// otherwise that byte is stored and the buffer doubles. Example: a 40,000-byte file fills
        /// 32,768 bytes, grows to 65,536, and returns a 40,000-byte copy. Any error returns null,
        /// and the stream is closed either way.
        /// </summary>
        public byte[] ReadLargeFile(string path)
        {
            FileStream fs = null;

            try
            {
                fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                byte[] buf = new byte[32 * 1024];
                int total = 0;
                int read;
                while ((read = fs.Read(buf, total, buf.Length - total)) > 0)
                {
                    total += read;

                    if (total == buf.Length)
                    {
                        int b = fs.ReadByte();
                        if (b == -1)
                        {
                            return buf;
                        }

                        byte[] newbuf = new byte[buf.Length * 2];
                        Array.Copy(buf, newbuf, buf.Length);
                        newbuf[total] = (byte)b;
                        buf = newbuf;

                        total++;
                    }
                }

                byte[] ret = new byte[total];
                Array.Copy(buf, ret, total);
                return ret;

            }
            catch
            {
                return null;
            }
            finally
            {
                fs?.Close();
            }

        }

        /// <summary>
        /// Functia ce scrie fisierul semnat pe disc.
        /// </summary>
        /// <param name="path"> Calea fisierului.</param>
        /// <returns>Lungimea in bytes a fisierului.</returns>
        private int WriteSignedFile(string path, byte[] signedFile)
        {
            // On success the result is currentFile.Length, which is read outside the try, so
            // ReadFileForSigning must already have loaded currentFile.
            try
            {
                File.WriteAllBytes(path, signedFile);
            }
            catch
            {
                return -1;
            }

            return currentFile.Length;
        }

        /// <summary>
        /// Writes the content that IsSignedFile kept from the first signature. Returns false if the
        /// write fails, including when no content has been kept yet, because File.WriteAllBytes
        /// rejects null.
        /// </summary>
        internal bool WriteUnsignedFile(string path)
        {
            try
            {
                File.WriteAllBytes(path, unsignedFile);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Cauta fisierul original sau daca nu il gaseste ii cere userului sa il introduca
        /// </summary>
        /// <param name="file">Fisierul semnat</param>
        /// <returns>Path-ul catre fisierul original sau null daca pathul e gresit</returns>
        private FileStream SelectOriginalFile(string file)
        {

            // search the file
            if (file.ToLowerInvariant().EndsWith(".p7s") || file.ToLowerInvariant().EndsWith(".p7m"))
            {
                // Drops the four-character extension, so "report.pdf.p7s" looks for "report.pdf"
                // beside it; if that file is missing, the user is asked to pick one.
                file = file.Substring(0, file.Length - 4);
                if (File.Exists(file))
                {
                    // The returned stream is opened for shared reading and left open; the caller
                    // must close it, as SignFile does in its finally block.
                    return File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
            }

            // ask the user to select it
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Multiselect = false;
            openFileDialog.RestoreDirectory = true;
            openFileDialog.Filter = "Toate fisiere (*.*)|*.*";
            openFileDialog.Title = "Selectati fisierul original";
            if (openFileDialog.ShowDialog() != DialogResult.OK)
            {
                return null;
            }
            else
            {
                return File.Open(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
            }

        }

        /// <summary>
        /// Signs nameOfFile with the certificate at indexCertificate in the list built by
        /// GetCertificatesForSigning, and writes the CMS result to pathToSignedFile. Returns false
        /// on any failure and logs it. The output path is written only after the message has been
        /// saved completely to a temporary file.
        /// </summary>
        internal bool SignFile(string nameOfFile, int indexCertificate, string pathToSignedFile)
        {
            DiskLogger.Log(String.Format("SignFile({0},{1},{2})", nameOfFile, indexCertificate, pathToSignedFile));


            SBX509.TElX509Certificate signingCertificate = this.certificatesForSigning[indexCertificate];


            // In-memory store of the certificates to embed in the message: the signing certificate
            // plus the issuers found below.
            TElMemoryCertStorage storage = new TElMemoryCertStorage();

            // prepare the signing certificate
            storage.Add(signingCertificate, true);


            TElWinCertStorage sysStore = new TElWinCertStorage();
            sysStore.ReadOnly = true;
            // BeginUpdate and EndUpdate bracket the store additions; the finally block ends the
            // update even when adding ROOT or CA fails and the method returns false.
            sysStore.SystemStores.BeginUpdate();
            try
            {
                sysStore.SystemStores.Add("ROOT");
                sysStore.SystemStores.Add("CA");
            }
            catch (Exception ex)
            {
                DiskLogger.LogException(ex);
                return false;
            }
            finally
            {
                sysStore.SystemStores.EndUpdate();
            }

            // prepare the extra certificates from windows certificate store
            var current = signingCertificate;
            // Walks up the issuers and adds each one, so the chain found in ROOT and CA is stored
            // in the message. The walk stops when no issuer is found, or at a self-signed root,
            // which is found as its own issuer.
            while (true)
            {
                int index = sysStore.GetIssuerCertificate(current);
                if (index == -1 || sysStore.get_Certificates(index) == current)
                {
                    break;
                }

                current = sysStore.get_Certificates(index);
                storage.Add(current, true);

            }


            var cms = new TElSignedCMSMessage();


            // Attached mode: the signed content is carried inside the output file.
            cms.Detached = false;

            cms.ContentType = SBPKCS7.__Global.SB_OID_PKCS7_DATA;
            cms.ContentVersion = 1;

            cms.UseUndefSize = false;

            cms.CertStorage = storage;

            String tempFileName = Path.GetTempFileName();
            FileStream originalFile = null;
            try
            {
                // The input is first tried as an existing CMS message. If it parses, the new
                // signature is added beside the ones already there. Anything that fails to parse
                // is treated as plain content and wrapped in a new message by CreateNew in the
                // catch.
                using (FileStream fs = File.Open(nameOfFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try
                    {
                        DiskLogger.Log("Sign - checking to see if this is an PKCS7 message");
                        cms.Open(fs, null, 0, 0);
                        DiskLogger.Log("Sign - is a pkcs7 file");
                        // A detached message carries no content, so the original data comes from
                        // the file beside it or from the user. Cancelling returns false; the
                        // finally block still closes the streams and deletes the temporary file.
                        if (cms.Detached)
                        {
                            DiskLogger.Log("Sign - is detached");
                            originalFile = SelectOriginalFile(nameOfFile);
                            if (originalFile == null)
                            {
                                DiskLogger.LogError("Sign - can't find original file data");
                                return false;
                            }
                            cms.Content.Init(originalFile, 0, originalFile.Length);
                        }
                    }
                    catch (Exception ex)
                    {
                        DiskLogger.Log("Sign - not a pkcs7 file");
                        DiskLogger.Log("Sign - IGNORE NEXT EXCEPTION");
                        DiskLogger.LogError("Sign - " + ex.GetType().FullName + " " + ex.Message);
                        cms.CreateNew(fs, 0, 0);
                    }




                    // AddSignature returns the new signature's index. The signature gets SHA-256
                    // as its digest and the local current time as its signing time before Sign
                    // computes it.
                    int signature = cms.AddSignature();
                    DiskLogger.Log(String.Format("Sign - adding new signature #{0}", signature));
                    var newSignature = cms.get_Signatures(signature);
                    newSignature.SigningOptions |= 16;
                    newSignature.DigestAlgorithm = SBConstants.__Global.SB_ALGORITHM_DGST_SHA256;
                    newSignature.SigningTime = DateTime.Now;
                    cms.CertStorage.Add(signingCertificate, true);

                    newSignature.Sign(signingCertificate, null);


                    // The message is saved to the temporary file while fs is still open, and
                    // copied only after the using block has closed fs, so pathToSignedFile may be
                    // the same path as nameOfFile. The copy overwrites any existing file.
                    using (FileStream fsOut = File.Open(tempFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        cms.Save(fsOut);
                        DiskLogger.Log("sign ok");
                    }

                }

                File.Copy(tempFileName, pathToSignedFile, true);
            }
            catch (Exception ex)
            {
                DiskLogger.LogException(ex);
                return false;
            }
            finally
            {
                originalFile?.Close();
                // Closes the detached original opened by SelectOriginalFile, if there is one, and
                // removes the temporary file on every exit.
                File.Delete(tempFileName);
            }

            return true;
        }

        /// <summary>
        /// Verifică un fișier semnat.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        internal ArrayList[] IsSignedFile(string filePath)
        {
            // Checks every signature on the file through BaseSigner.ValidateSignedFile and returns
            // one row per signature. Each row is an ArrayList of seven entries in this order: CA,
            // name, status value, local signing time as text, algorithm, file name, certificate.
            // An empty list gives an empty array and leaves unsignedFile as it was.
            List<CertificateData> contents = BaseSigner.ValidateSignedFile(filePath, true);

            ArrayList[] returns = new ArrayList[contents.Count];

            int i = 0;
            foreach (CertificateData content in contents)
            {
                returns[i] = new ArrayList();
                returns[i].Add(content.CA);
                returns[i].Add(content.Name);

                // Only the first signature's content is kept for WriteUnsignedFile.
                if (i == 0)
                {
                    unsignedFile = content.Content;
                }

                // A signature with no certificate is marked invalid without running certificate
                // validation.
                if (content.Certificate == null)
                {
                    returns[i].Add(_INVALID_);
                }
                else
                {
                    TElX509Certificate certificate = content.Certificate;
                    int certificateState = BaseSigner.SBBValidate(certificate);
                    if (certificateState == CertificateStatus.INVALID)
                    {
                        returns[i].Add(_INVALID_);
                    }
                    else if (certificateState == CertificateStatus.VALID)
                    {
                        returns[i].Add(_VALID_);
                    }
                    else if (certificateState == CertificateStatus.REVOKED)
                    {
                        returns[i].Add(_REVOKED_);
                    }
                    else
                    {
                        // Any other state, such as NEVERIFICAT when no revocation list is
                        // available, shows a message box for each such signature while the rows
                        // are built.
                        returns[i].Add(_NEVERIFICAT_);
                        MessageBox.Show("Fisier CRL indisponibil sau de la alta autoritate");
                    }
                }

                // Adds the local zone's offset for that moment, then formats the result in the
                // current culture. Example: with a +2 hour offset, 10:00 becomes 12:00.
                returns[i].Add((content.SigningTime + TimeZone.CurrentTimeZone.GetUtcOffset(content.SigningTime)).ToString());
                returns[i].Add(content.Algorithm);
                returns[i].Add(content.FileName);
                // The certificate is stored as the object itself, and is null when the signature
                // carried none.
                returns[i].Add(content.Certificate);

                i++;
            }
            return returns;
        }
    }
}
