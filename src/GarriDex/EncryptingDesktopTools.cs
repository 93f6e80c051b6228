/*
 * Encrypts files to a certificate from the Windows personal store and inspects or decrypts
 * enveloped CMS files for the current user. GetCertificatesForEncryption fills the shared
 * certificate list that CertificatesForEncryption, CertificateInfo(int) and EncryptFile index
 * into, so it must run before them. ReadFileForEncrypting loads a file into the shared buffer,
 * which IsEncryptedFile and WriteUnencryptedFile then parse as enveloped CMS, finding the
 * recipient's certificate by serial number. Most failures are caught and reported as -1, false or
 * null rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Windows.Forms;
using SBCustomCertStorage;
using SBMessages;
using SBWinCertStorage;
using SBX509;

namespace GarriDex;

internal class EncryptingDesktopTools : BaseSigner
{
    public string _NO_CERTIFICATE_FOR_DECRYPTING_ = "Nu există certificatul pentru decriptare";

    private const string _VALID_ = "Certificat valid";

    private const string _INVALID_ = "Certificat invalid";

    /// <summary>
    /// Equals the size of certificatesForEncryption after each GetCertificatesForEncryption call.
    /// </summary>
    private int numberOfCertificatesForEncryption;

    /// <summary>
    /// Whole contents of the last file read by ReadFileForEncrypting; the decrypt and inspect
    /// methods work on this buffer.
    /// </summary>
    private byte[] currentFile;

    private string filePathToEncryptedFile;

    private List<TElX509Certificate> certificatesForEncryption = new List<TElX509Certificate>();

    private int certificateForEncryption = -1;

    internal int NumberOfCertificatesForEncryption => numberOfCertificatesForEncryption;

    internal bool GetCertificatesForEncryption()
    {
        try
        {
            TElWinCertStorage elWinCertStorage = new TElWinCertStorage();
            elWinCertStorage.ReadOnly = true;
            elWinCertStorage.SystemStores.Add("MY");
            elWinCertStorage.SystemStores.Add("OTHER");
            // Both are reset so that calling this again rebuilds the list instead of appending
            // duplicates.
            numberOfCertificatesForEncryption = 0;
            certificatesForEncryption.Clear();
            for (int i = 0; i < elWinCertStorage.Count; i++)
            {
                TElX509Certificate element = elWinCertStorage.get_Certificates(i);
                // Keeps only certificates that allow data encipherment, do not carry
                // non-repudiation, and are inside their validity period right now; a signing
                // certificate with non-repudiation set is skipped even when it is valid.
                if (element.Extensions.KeyUsage.DataEncipherment && !element.Extensions.KeyUsage.NonRepudiation && !(element.ValidFrom > DateTime.Now) && !(element.ValidTo < DateTime.Now))
                {
                    numberOfCertificatesForEncryption++;
                    certificatesForEncryption.Add(element);
                }
            }
            // False both when no certificate matches and when reading the stores throws.
            return numberOfCertificatesForEncryption != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns subject common name, issuer common name and local short expiry date, in that order;
    /// an index outside the list throws, since nothing here catches it.
    /// </summary>
    internal ArrayList CertificatesForEncryption(int index)
    {
        ArrayList arrayList = new ArrayList();
        arrayList.Add(certificatesForEncryption[index].SubjectName.CommonName);
        arrayList.Add(certificatesForEncryption[index].IssuerName.CommonName);
        arrayList.Add(certificatesForEncryption[index].ValidTo.ToLocalTime().ToShortDateString());
        return arrayList;
    }

    internal int CertificateForEncryption
    {
        get
        {
            return certificateForEncryption;
        }
        set
        {
            certificateForEncryption = value;
        }
    }

    internal void CertificateInfo(int index)
    {
        FormViewCertificate formViewCertificate = new FormViewCertificate(certificatesForEncryption[index]);
        formViewCertificate.Show();
    }

    internal void CertificateInfo(TElX509Certificate cert)
    {
        FormViewCertificate formViewCertificate = new FormViewCertificate(cert);
        formViewCertificate.Show();
    }

    /// <summary>
    /// Returns the byte count read, or -1 for an empty file or a failed read; FileInfo.Length runs
    /// before the try, so a missing path throws to the caller.
    /// </summary>
    internal int ReadFileForEncrypting(string path)
    {
        if (new FileInfo(path).Length == 0L)
        {
            MessageBox.Show("Fisierul selectat are marime 0");
            return -1;
        }
        try
        {
            // The path is kept so IsEncryptedFile can fall back to its file name when the envelope
            // carries no document name.
            filePathToEncryptedFile = path;
            currentFile = File.ReadAllBytes(path);
        }
        catch
        {
            return -1;
        }
        return currentFile.Length;
    }

    private int WriteEncryptedFile(string path, byte[] encryptedFile)
    {
        try
        {
            File.WriteAllBytes(path, encryptedFile);
        }
        catch
        {
            return -1;
        }
        return currentFile.Length;
    }

    internal bool WriteUnencryptedFile(string path)
    {
        try
        {
            // When DecryptFile returns null, WriteAllBytes throws and this returns false.
            File.WriteAllBytes(path, DecryptFile());
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Reads from inputFile on disk, not from the shared buffer; the index refers to the list built
    /// by GetCertificatesForEncryption.
    /// </summary>
    internal bool EncryptFile(string inputFile, int indexCertificate, string pathToEncryptedFile, string algoritm)
    {
        try
        {
            TElMessageEncryptor encryptor = new TElMessageEncryptor();
            // The recipient certificate and every issuer found below are placed in this storage
            // handed to the encryptor.
            TElMemoryCertStorage storage = new TElMemoryCertStorage();
            storage.Add(certificatesForEncryption[indexCertificate], true);
            TElWinCertStorage sysStore = new TElWinCertStorage();
            sysStore.ReadOnly = true;
            sysStore.SystemStores.BeginUpdate();
            try
            {
                sysStore.SystemStores.Add("ROOT");
                sysStore.SystemStores.Add("CA");
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                sysStore.SystemStores.EndUpdate();
            }
            TElX509Certificate certificate = certificatesForEncryption[indexCertificate];
            // Walks up the issuer chain from the recipient; for leaf, intermediate in CA and root
            // in ROOT it adds the intermediate, then the root, then stops because the root is its
            // own issuer or none is found.
            while (true)
            {
                int issuerIndex = sysStore.GetIssuerCertificate(certificate);
                if (issuerIndex == -1 || sysStore.get_Certificates(issuerIndex) == certificate)
                {
                    break;
                }
                certificate = sysStore.get_Certificates(issuerIndex);
                storage.Add(certificate, true);
            }
            encryptor.CertStorage = storage;
            // Any name other than "DES" or "3DES", including null, gets the default value.
            encryptor.Algorithm = algoritm switch
            {
                "DES" => 28674, 
                "3DES" => 28675, 
                _ => 28679, 
            };
            using FileStream inputStream = File.Open(inputFile, FileMode.Open, FileAccess.Read, FileShare.Read);
            using FileStream outputStream = File.Open(pathToEncryptedFile, FileMode.Create, FileAccess.Write, FileShare.None);
            encryptor.Encrypt(inputStream, outputStream, 0L);
        }
        catch
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the first current-user personal certificate whose serial string equals serialNumber
    /// and that has a private key, or null when none does.
    /// </summary>
    private X509Certificate2 CertificateExistsForDecrypting(string serialNumber)
    {
        X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        x509Store.Open(OpenFlags.ReadOnly);
        X509Certificate2Collection x509Certificate2Collection = x509Store.Certificates.Find(X509FindType.FindByIssuerName, "", false);
        x509Store.Close();
        for (int i = 0; i < x509Certificate2Collection.Count; i++)
        {
            if (x509Certificate2Collection[i].SerialNumber == serialNumber && x509Certificate2Collection[i].HasPrivateKey)
            {
                return x509Certificate2Collection[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Decrypts only for the first recipient; any failure, including no matching certificate,
    /// yields null.
    /// </summary>
    private byte[] DecryptFile()
    {
        try
        {
            EnvelopedCms envelopedCms = new EnvelopedCms();
            envelopedCms.Decode(currentFile);
            envelopedCms.Decrypt(envelopedCms.RecipientInfos[0], new X509Certificate2Collection(CertificateExistsForDecrypting(((X509IssuerSerial)envelopedCms.RecipientInfos[0].RecipientIdentifier.Value).SerialNumber)));
            return envelopedCms.ContentInfo.Content;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On success the list holds issuer name, subject name and status, then algorithm, document
    /// name and the certificate; a signing time found later is inserted at index 3. It holds only
    /// the missing-certificate message when no key is found, and is null when the buffer is not
    /// enveloped CMS.
    /// </summary>
    internal ArrayList IsEncryptedFile()
    {
        ArrayList arrayList = new ArrayList();
        try
        {
            EnvelopedCms envelopedCms = new EnvelopedCms();
            envelopedCms.Decode(currentFile);
            X509Certificate2 x509Certificate = CertificateExistsForDecrypting(((X509IssuerSerial)envelopedCms.RecipientInfos[0].RecipientIdentifier.Value).SerialNumber);
            if (x509Certificate == null)
            {
                arrayList.Add(_NO_CERTIFICATE_FOR_DECRYPTING_);
                return arrayList;
            }
            arrayList.Add(x509Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: true));
            arrayList.Add(x509Certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false));
            int certificateState = IsValid(x509Certificate);
            if (certificateState == CertificateStatus.INVALID)
            {
                arrayList.Add(_INVALID_);
            }
            else if (certificateState == CertificateStatus.VALID)
            {
                arrayList.Add(_VALID_);
            }
            else
            {
                arrayList.Add(_NEVERIFICAT_);
                MessageBox.Show("Fisier CRL indisponibil sau de la alta autoritate");
            }
            // Default document name, replaced below when the envelope carries one.
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(filePathToEncryptedFile);
            try
            {
                foreach (CryptographicAttributeObject unprotectedAttribute in envelopedCms.UnprotectedAttributes)
                {
                    if (unprotectedAttribute.Values[0].GetType().ToString().Contains("Pkcs.Pkcs9SigningTime"))
                    {
                        Pkcs9SigningTime pkcs9SigningTime = new Pkcs9SigningTime(unprotectedAttribute.Values[0].RawData);
                        // Placed right after the status entry, shifting the algorithm, name and
                        // certificate one slot later.
                        arrayList.Insert(3, pkcs9SigningTime.SigningTime.ToString());
                    }
                }
            }
            catch
            {
            }
            try
            {
                foreach (CryptographicAttributeObject unprotectedAttribute in envelopedCms.UnprotectedAttributes)
                {
                    if (unprotectedAttribute.Values[0].GetType().ToString().Contains("Pkcs.Pkcs9DocumentName"))
                    {
                        // The attribute bytes are decoded as UTF-16 and the first character is
                        // dropped.
                        fileNameWithoutExtension = new UnicodeEncoding().GetString(unprotectedAttribute.Values[0].RawData).Substring(1);
                    }
                }
                // For example an OID friendly name "3des" with a 192-bit key gives "3DES 192biti".
                arrayList.Add(envelopedCms.ContentEncryptionAlgorithm.Oid.FriendlyName.ToUpper() + " " + envelopedCms.ContentEncryptionAlgorithm.KeyLength.ToString() + "biti");
                arrayList.Add(fileNameWithoutExtension);
                arrayList.Add(x509Certificate);
            }
            catch
            {
            }
            return arrayList;
        }
        catch
        {
            return null;
        }
    }
}
