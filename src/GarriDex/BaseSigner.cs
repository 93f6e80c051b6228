using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using SBX509;

namespace GarriDex
{
    /// <summary>
    /// Datele unei semnături dintr-un fișier semnat.
    /// </summary>
    internal class CertificateData
    {
        public string CA;
        public string Name;
        public byte[] Content;
        /// <summary>
        /// Null when the signature does not verify.
        /// </summary>
        public TElX509Certificate Certificate;
        /// <summary>
        /// UTC.
        /// </summary>
        public DateTime SigningTime;
        public string Algorithm;
        public string FileName;
    }

    /// <summary>
    /// Validarea certificatelor și a fișierelor semnate, comună semnării și criptării.
    /// </summary>
    internal class BaseSigner
    {
        #region Variabile constante

        public const string _VALID_ = "Certificat valid";
        public const string _INVALID_ = "Certificat invalid";
        public const string _REVOKED_ = "Certificat revocat";
        public const string _NEVERIFICAT_ = "Certificat neverificabil";

        #endregion

        internal static void Initialize()
        {
            // The library used by this build needs no set-up and takes no licence key.
        }

        /// <summary>
        /// Builds the chain with revocation checked online. A chain whose only fault is that
        /// revocation could not be checked (no CRL) gives NEVERIFICAT.
        /// </summary>
        internal static int IsValid(X509Certificate2 certificate)
        {
            X509Chain chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.Build(certificate);

            X509ChainStatusFlags faults = X509ChainStatusFlags.NoError;
            foreach (X509ChainStatus status in chain.ChainStatus)
            {
                faults |= status.Status;
            }

            if (faults == X509ChainStatusFlags.NoError)
            {
                return CertificateStatus.VALID;
            }
            if ((faults & X509ChainStatusFlags.Revoked) != 0)
            {
                return CertificateStatus.REVOKED;
            }
            if ((faults & ~(X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation)) == 0)
            {
                return CertificateStatus.NEVERIFICAT;
            }
            return CertificateStatus.INVALID;
        }

        internal static int SBBValidate(TElX509Certificate certificate)
        {
            return IsValid(certificate.ToX509Certificate2(false));
        }

        /// <summary>
        /// One item a signature, in the message's order. A detached signature is checked against
        /// the file beside it named without the .p7m or .p7s extension; when that file is
        /// missing, its signatures come back with Certificate null.
        /// </summary>
        internal static List<CertificateData> ValidateSignedFile(string path, bool extractContent)
        {
            byte[] encoded = File.ReadAllBytes(path);
            SignedCms signedCms = new SignedCms();
            signedCms.Decode(encoded);

            string originalPath = path;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension == ".p7m" || extension == ".p7s")
            {
                originalPath = path.Substring(0, path.Length - 4);
            }

            bool verifiable = true;
            if (signedCms.ContentInfo.Content.Length == 0)
            {
                verifiable = File.Exists(originalPath);
                if (verifiable)
                {
                    signedCms = new SignedCms(new ContentInfo(File.ReadAllBytes(originalPath)), true);
                    signedCms.Decode(encoded);
                }
            }

            List<CertificateData> contents = new List<CertificateData>();
            foreach (SignerInfo signerInfo in signedCms.SignerInfos)
            {
                CertificateData data = new CertificateData
                {
                    CA = signerInfo.Certificate.GetNameInfo(X509NameType.SimpleName, true),
                    Name = signerInfo.Certificate.GetNameInfo(X509NameType.SimpleName, false),
                    Algorithm = signerInfo.DigestAlgorithm.FriendlyName,
                    FileName = Path.GetFileName(originalPath),
                    Content = extractContent ? signedCms.ContentInfo.Content : null
                };

                foreach (CryptographicAttributeObject attribute in signerInfo.SignedAttributes)
                {
                    if (attribute.Values[0] is Pkcs9SigningTime signingTime)
                    {
                        // UTC with no kind, as IsSignedFile then adds the local offset to it.
                        data.SigningTime = DateTime.SpecifyKind(signingTime.SigningTime.ToUniversalTime(), DateTimeKind.Unspecified);
                    }
                }

                try
                {
                    if (verifiable)
                    {
                        signerInfo.CheckSignature(true);
                        data.Certificate = new TElX509Certificate(signerInfo.Certificate);
                    }
                }
                catch (CryptographicException ex)
                {
                    DiskLogger.LogException(ex);
                }

                contents.Add(data);
            }
            return contents;
        }
    }
}
