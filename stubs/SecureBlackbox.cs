// Stand-in for SecureBlackbox, which no package registry here serves. It holds only the members
// that GarriDex calls and does their work with the runtime's own classes (X509Certificate2,
// X509Store, SignedCms, EnvelopedCms).
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SBCustomCertStorage;

namespace SBStrUtils
{
    public static class __Global
    {
        /// <summary>The DER content bytes of a dotted OID.</summary>
        public static byte[] StrToOID(string oid)
        {
            string[] parts = oid.Split('.');
            var result = new List<byte> { (byte)(int.Parse(parts[0]) * 40 + int.Parse(parts[1])) };
            for (int i = 2; i < parts.Length; i++)
            {
                long value = long.Parse(parts[i]);
                var group = new Stack<byte>();
                group.Push((byte)(value & 0x7F));
                while ((value >>= 7) > 0)
                {
                    group.Push((byte)(0x80 | (value & 0x7F)));
                }
                result.AddRange(group);
            }
            return result.ToArray();
        }

        /// <summary>Reads one DER element at pos: its tag and content; pos moves past it.</summary>
        internal static byte[] ReadDer(byte[] data, ref int pos, out int tag)
        {
            tag = data[pos++];
            int length = data[pos++];
            if (length > 0x80)
            {
                int count = length & 0x7F;
                length = 0;
                while (count-- > 0)
                {
                    length = (length << 8) | data[pos++];
                }
            }
            byte[] content = new byte[length];
            Array.Copy(data, pos, content, 0, length);
            pos += length;
            return content;
        }

        internal static bool SameBytes(byte[] a, byte[] b) =>
            System.Collections.StructuralComparisons.StructuralEqualityComparer.Equals(a, b);

        /// <summary>The elements inside one DER constructed content, as (tag, content) pairs.</summary>
        internal static List<KeyValuePair<int, byte[]>> ReadDerList(byte[] content)
        {
            var items = new List<KeyValuePair<int, byte[]>>();
            for (int pos = 0; pos < content.Length;)
            {
                byte[] item = ReadDer(content, ref pos, out int tag);
                items.Add(new KeyValuePair<int, byte[]>(tag, item));
            }
            return items;
        }
    }
}

namespace SBConstants
{
    public static class __Global
    {
        public const int SB_ALGORITHM_DGST_SHA256 = 256;
    }
}

namespace SBPKCS7
{
    public static class __Global
    {
        public static readonly byte[] SB_OID_PKCS7_DATA = SBStrUtils.__Global.StrToOID("1.2.840.113549.1.7.1");
    }
}

namespace SBX509Ext
{
    public enum TSBGeneralName
    {
        gnOther,
        gnRFC822Name,
        gnDNSName,
        gnURI
    }

    public class TElGeneralName
    {
        public TSBGeneralName NameType { get; internal set; }
        public string RFC822Name { get; internal set; } = "";
    }

    public class TElGeneralNames
    {
        internal readonly List<TElGeneralName> names = new List<TElGeneralName>();
        public int Count => names.Count;
        public TElGeneralName get_Names(int index) => names[index];
    }

    public class TElSubjectAlternativeNameExtension
    {
        public TElGeneralNames Content { get; } = new TElGeneralNames();
    }

    public class TElKeyUsageExtension
    {
        public bool DigitalSignature { get; internal set; }
        public bool NonRepudiation { get; internal set; }
        public bool DataEncipherment { get; internal set; }
    }

    public class TElCertificateExtensions
    {
        public TElKeyUsageExtension KeyUsage { get; } = new TElKeyUsageExtension();
        public TElSubjectAlternativeNameExtension SubjectAlternativeName { get; } = new TElSubjectAlternativeNameExtension();
    }
}

namespace SBX509
{
    using SBX509Ext;

    /// <summary>The attributes of a distinguished name, in their order.</summary>
    public class TElRelativeDistinguishedName
    {
        private readonly List<KeyValuePair<byte[], string>> values = new List<KeyValuePair<byte[], string>>();

        internal TElRelativeDistinguishedName(X500DistinguishedName name)
        {
            int pos = 0;
            byte[] sequence = SBStrUtils.__Global.ReadDer(name.RawData, ref pos, out _);
            foreach (var set in SBStrUtils.__Global.ReadDerList(sequence))
            {
                foreach (var attribute in SBStrUtils.__Global.ReadDerList(set.Value))
                {
                    var parts = SBStrUtils.__Global.ReadDerList(attribute.Value);
                    // BMPString is big-endian UTF-16; the other string types read as UTF-8.
                    Encoding encoding = parts[1].Key == 0x1E ? Encoding.BigEndianUnicode : Encoding.UTF8;
                    values.Add(new KeyValuePair<byte[], string>(parts[0].Value, encoding.GetString(parts[1].Value)));
                }
            }
        }

        /// <summary>The value for that OID (its DER content bytes), "" when absent.</summary>
        public string GetStringValuesByOID(byte[] oid)
        {
            foreach (var value in values)
            {
                if (SBStrUtils.__Global.SameBytes(value.Key, oid))
                {
                    return value.Value;
                }
            }
            return "";
        }

        internal string this[string oid] => GetStringValuesByOID(SBStrUtils.__Global.StrToOID(oid));
    }

    public class TElNameValues
    {
        private readonly TElRelativeDistinguishedName rdn;

        internal TElNameValues(TElRelativeDistinguishedName rdn)
        {
            this.rdn = rdn;
        }

        public string CommonName => rdn["2.5.4.3"];
        public string Organization => rdn["2.5.4.10"];
        public string EMailAddress => rdn["1.2.840.113549.1.9.1"];
        public string Country => rdn["2.5.4.6"];
    }

    public class TElX509Certificate
    {
        private static readonly Dictionary<string, int> signatureAlgorithms = new Dictionary<string, int>
        {
            { "1.2.840.113549.1.1.2", 1 },
            { "1.2.840.113549.1.1.4", 2 },
            { "1.2.840.113549.1.1.5", 3 },
            { "1.2.840.10040.4.3", 5 },
            { "1.2.840.113549.1.1.14", 7 },
            { "1.2.840.113549.1.1.11", 8 },
            { "1.2.840.113549.1.1.12", 9 },
            { "1.2.840.113549.1.1.13", 10 },
            { "2.16.840.1.101.3.4.3.2", 11 },
            { "1.2.840.113549.1.1.10", 13 },
        };

        private readonly X509Certificate2 certificate;

        public TElX509Certificate(X509Certificate2 certificate)
        {
            this.certificate = certificate;
            SubjectRDN = new TElRelativeDistinguishedName(certificate.SubjectName);
            SubjectName = new TElNameValues(SubjectRDN);
            IssuerName = new TElNameValues(new TElRelativeDistinguishedName(certificate.IssuerName));
            foreach (X509Extension extension in certificate.Extensions)
            {
                if (extension is X509KeyUsageExtension keyUsage)
                {
                    Extensions.KeyUsage.DigitalSignature = (keyUsage.KeyUsages & X509KeyUsageFlags.DigitalSignature) != 0;
                    Extensions.KeyUsage.NonRepudiation = (keyUsage.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0;
                    Extensions.KeyUsage.DataEncipherment = (keyUsage.KeyUsages & X509KeyUsageFlags.DataEncipherment) != 0;
                }
                else if (extension.Oid.Value == "2.5.29.17")
                {
                    int pos = 0;
                    byte[] names = SBStrUtils.__Global.ReadDer(extension.RawData, ref pos, out _);
                    foreach (var name in SBStrUtils.__Global.ReadDerList(names))
                    {
                        // [1] IMPLICIT IA5String is the rfc822Name choice of GeneralName.
                        bool rfc822 = name.Key == 0x81;
                        Extensions.SubjectAlternativeName.Content.names.Add(new TElGeneralName
                        {
                            NameType = rfc822 ? TSBGeneralName.gnRFC822Name : TSBGeneralName.gnOther,
                            RFC822Name = rfc822 ? Encoding.ASCII.GetString(name.Value) : ""
                        });
                    }
                }
            }
        }

        public TElCertificateExtensions Extensions { get; } = new TElCertificateExtensions();
        public DateTime ValidFrom => certificate.NotBefore.ToUniversalTime();
        public DateTime ValidTo => certificate.NotAfter.ToUniversalTime();
        public TElNameValues SubjectName { get; }
        public TElNameValues IssuerName { get; }
        public TElRelativeDistinguishedName SubjectRDN { get; }

        /// <summary>A code of src/JalroBex/OIDs.cs; 0 for an algorithm that has none.</summary>
        public int SignatureAlgorithm =>
            signatureAlgorithms.TryGetValue(certificate.SignatureAlgorithm.Value, out int code) ? code : 0;

        /// <summary>
        /// This stub returns the wrapped object itself and ignores copyPrivateKey, so every caller
        /// shares one instance that keeps any private key it was loaded with. SecureBlackbox builds
        /// a new X509Certificate2 and attaches the key only when copyPrivateKey is true.
        /// </summary>
        public X509Certificate2 ToX509Certificate2(bool copyPrivateKey) => certificate;
    }
}

namespace SBCustomCertStorage
{
    using SBX509;

    public class TElMemoryCertStorage
    {
        internal readonly List<TElX509Certificate> certificates = new List<TElX509Certificate>();

        public void Add(TElX509Certificate certificate, bool copyPrivateKey)
        {
            certificates.Add(certificate);
        }

        internal X509Certificate2Collection ToCollection()
        {
            var collection = new X509Certificate2Collection();
            foreach (TElX509Certificate certificate in certificates)
            {
                if (!collection.Contains(certificate.ToX509Certificate2(false)))
                {
                    collection.Add(certificate.ToX509Certificate2(false));
                }
            }
            return collection;
        }
    }
}

namespace SBWinCertStorage
{
    using SBX509;

    public class TElSystemStores
    {
        private readonly List<TElX509Certificate> certificates;

        internal TElSystemStores(List<TElX509Certificate> certificates)
        {
            this.certificates = certificates;
        }

        /// <summary>Loads the current user's store of that name; an absent store adds nothing.</summary>
        public void Add(string name)
        {
            X509Store store = name switch
            {
                "MY" => new X509Store(StoreName.My, StoreLocation.CurrentUser),
                "ROOT" => new X509Store(StoreName.Root, StoreLocation.CurrentUser),
                "CA" => new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser),
                _ => new X509Store(name, StoreLocation.CurrentUser),
            };
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            }
            catch (CryptographicException)
            {
                return;
            }
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                certificates.Add(new TElX509Certificate(certificate));
            }
            store.Close();
        }

        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }
    }

    public class TElWinCertStorage
    {
        private readonly List<TElX509Certificate> certificates = new List<TElX509Certificate>();

        public TElWinCertStorage()
        {
            SystemStores = new TElSystemStores(certificates);
        }

        public bool ReadOnly { get; set; }
        public TElSystemStores SystemStores { get; }
        public int Count => certificates.Count;
        public TElX509Certificate get_Certificates(int index) => certificates[index];

        /// <summary>The index of the certificate whose subject is this one's issuer (a self-signed one's own); -1 for none.</summary>
        public int GetIssuerCertificate(TElX509Certificate certificate)
        {
            X509Certificate2 child = certificate.ToX509Certificate2(false);
            return certificates.FindIndex(c => SBStrUtils.__Global.SameBytes(c.ToX509Certificate2(false).SubjectName.RawData, child.IssuerName.RawData));
        }
    }

}

namespace SBCMS
{
    using SBX509;

    public class TElSignedCMSContent
    {
        private readonly TElSignedCMSMessage message;

        internal TElSignedCMSContent(TElSignedCMSMessage message)
        {
            this.message = message;
        }

        /// <summary>Supplies the content of a detached message.</summary>
        public void Init(Stream stream, long offset, long count)
        {
            message.Reopen(ReadBytes(stream, offset, count), true);
        }

        internal static byte[] ReadBytes(Stream stream, long offset, long count)
        {
            stream.Position = offset;
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            byte[] bytes = memory.ToArray();
            if (count > 0 && count < bytes.Length)
            {
                Array.Resize(ref bytes, (int)count);
            }
            return bytes;
        }
    }

    public class TElSignedCMSSignature
    {
        private readonly TElSignedCMSMessage message;

        internal TElSignedCMSSignature(TElSignedCMSMessage message)
        {
            this.message = message;
        }

        public int SigningOptions { get; set; }
        public int DigestAlgorithm { get; set; }
        public DateTime SigningTime { get; set; }

        /// <summary>Signs with the certificate's private key; the signatures already there stay.</summary>
        public void Sign(TElX509Certificate certificate, object chain)
        {
            var signer = new CmsSigner(certificate.ToX509Certificate2(false));
            if (DigestAlgorithm == SBConstants.__Global.SB_ALGORITHM_DGST_SHA256)
            {
                signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");
            }
            signer.SignedAttributes.Add(new Pkcs9SigningTime(SigningTime));
            signer.IncludeOption = X509IncludeOption.EndCertOnly;
            signer.Certificates.AddRange(message.CertStorage.ToCollection());
            message.signedCms.ComputeSignature(signer);
        }
    }

    public class TElSignedCMSMessage
    {
        internal SignedCms signedCms;
        private byte[] encoded;
        private readonly List<TElSignedCMSSignature> signatures = new List<TElSignedCMSSignature>();

        public TElSignedCMSMessage()
        {
            Content = new TElSignedCMSContent(this);
        }

        public bool Detached { get; set; }
        public byte[] ContentType { get; set; }
        public int ContentVersion { get; set; }
        public bool UseUndefSize { get; set; }
        public TElMemoryCertStorage CertStorage { get; set; }
        public TElSignedCMSContent Content { get; }

        /// <summary>Decodes a PKCS#7 signed message; throws for any other input.</summary>
        public void Open(Stream stream, object key, long offset, long count)
        {
            encoded = TElSignedCMSContent.ReadBytes(stream, offset, count);
            Reopen(null, false);
            Detached = signedCms.ContentInfo.Content.Length == 0;
            foreach (SignerInfo _ in signedCms.SignerInfos)
            {
                signatures.Add(new TElSignedCMSSignature(this));
            }
        }

        internal void Reopen(byte[] content, bool detached)
        {
            signedCms = content == null ? new SignedCms() : new SignedCms(new ContentInfo(content), detached);
            signedCms.Decode(encoded);
        }

        /// <summary>Starts an attached message over the stream's bytes (count 0: to its end).</summary>
        public void CreateNew(Stream stream, long offset, long count)
        {
            signedCms = new SignedCms(new ContentInfo(TElSignedCMSContent.ReadBytes(stream, offset, count)), false);
        }

        public int AddSignature()
        {
            signatures.Add(new TElSignedCMSSignature(this));
            return signatures.Count - 1;
        }

        public TElSignedCMSSignature get_Signatures(int index) => signatures[index];

        public void Save(Stream stream)
        {
            byte[] bytes = signedCms.Encode();
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}

namespace SBMessages
{
    public class TElMessageEncryptor
    {
        public TElMemoryCertStorage CertStorage { get; set; }
        public int Algorithm { get; set; }

        /// <summary>Envelopes the input for every certificate in CertStorage and writes the DER.</summary>
        public void Encrypt(Stream input, Stream output, long count)
        {
            string oid = Algorithm switch
            {
                28674 => "1.3.14.3.2.7",
                28675 => "1.2.840.113549.3.7",
                _ => "2.16.840.1.101.3.4.1.42",
            };
            byte[] data = SBCMS.TElSignedCMSContent.ReadBytes(input, 0, count);
            var envelopedCms = new EnvelopedCms(new ContentInfo(data), new AlgorithmIdentifier(new Oid(oid)));
            envelopedCms.Encrypt(new CmsRecipientCollection(SubjectIdentifierType.IssuerAndSerialNumber, CertStorage.ToCollection()));
            byte[] bytes = envelopedCms.Encode();
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
