// Stand-in for the Windows CryptoAPI streaming message calls (crypt32: CryptMsgOpenToEncode,
// CryptMsgOpenToDecode, CryptMsgUpdate, CryptMsgGetParam, CryptMsgControl) that LargeCMS wraps.
// They don't exist here; EnvelopedCms does the work on the whole message at once.
// Mono's EnvelopedCms has no RC4, so a message asked for with RC4 (1.2.840.113549.3.4) is refused.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace LargeCMS
{
    /// <summary>An open message: the one to encode, or the one decoded.</summary>
    public class SafeMsgHandle : IDisposable
    {
        internal Win32.CMSG_ENVELOPED_ENCODE_INFO EncodeInfo;
        internal Win32.CMSG_STREAM_INFO StreamInfo;
        internal EnvelopedCms Decoded;

        public static SafeMsgHandle Null => new SafeMsgHandle();

        /// <summary>
        /// Dispose here only drops the decoded message, whereas a crypt32 message handle is
        /// released with CryptMsgClose.
        /// </summary>
        public void Dispose()
        {
            Decoded = null;
        }
    }

    public static class Win32
    {
        public delegate bool StreamOutputCallbackDelegate(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal);

        public class CMSG_ENVELOPED_ENCODE_INFO : IDisposable
        {
            internal X509Certificate2Collection Recipients;
            internal string Algorithm;

            public void Dispose()
            {
                Recipients = null;
            }
        }

        public class CMSG_STREAM_INFO
        {
            internal int Length;
            internal StreamOutputCallbackDelegate Callback;
        }

        public static CMSG_ENVELOPED_ENCODE_INFO CreateEnvelopedEncodeInfo(X509Certificate2Collection recipients, string oid)
        {
            return new CMSG_ENVELOPED_ENCODE_INFO { Recipients = recipients, Algorithm = oid };
        }

        public static CMSG_STREAM_INFO CreateStreamInfo(int length, StreamOutputCallbackDelegate callback)
        {
            return new CMSG_STREAM_INFO { Length = length, Callback = callback };
        }

        public static SafeMsgHandle OpenMessageToEncode(CMSG_ENVELOPED_ENCODE_INFO encInfo, CMSG_STREAM_INFO strInfo)
        {
            return new SafeMsgHandle { EncodeInfo = encInfo, StreamInfo = strInfo };
        }

        public static SafeMsgHandle OpenMessageToDecode(CMSG_STREAM_INFO strInfo)
        {
            return new SafeMsgHandle { StreamInfo = strInfo };
        }

        /// <summary>Encodes the file's data for the recipients, or decodes the file's message.</summary>
        public static void ProcessMessage(SafeMsgHandle hMsg, FileStream file)
        {
            var memory = new MemoryStream();
            file.CopyTo(memory);
            if (hMsg.EncodeInfo == null)
            {
                hMsg.Decoded = new EnvelopedCms();
                hMsg.Decoded.Decode(memory.ToArray());
                return;
            }
            var envelopedCms = new EnvelopedCms(new ContentInfo(memory.ToArray()),
                new AlgorithmIdentifier(new Oid(hMsg.EncodeInfo.Algorithm)));
            envelopedCms.Encrypt(new CmsRecipientCollection(SubjectIdentifierType.IssuerAndSerialNumber, hMsg.EncodeInfo.Recipients));
            Output(hMsg, envelopedCms.Encode());
        }

        /// <summary>Throws unless the content is encrypted with 3DES or RC4.</summary>
        public static void CheckEnvelopeAlg(SafeMsgHandle hMsg)
        {
            string oid = hMsg.Decoded.ContentEncryptionAlgorithm.Oid.Value;
            if (oid != "1.2.840.113549.3.7" && oid != "1.2.840.113549.3.4")
            {
                throw new CryptographicException("Unsupported envelope algorithm " + oid);
            }
        }

        /// <summary>Decrypts with the user's certificate that matches a recipient and hands on the content.</summary>
        public static void Decrypt(SafeMsgHandle hMsg)
        {
            foreach (RecipientInfo recipient in hMsg.Decoded.RecipientInfos)
            {
                X509Certificate2Collection found = FindInMyStore(recipient);
                if (found.Count > 0)
                {
                    hMsg.Decoded.Decrypt(recipient, found);
                    Output(hMsg, hMsg.Decoded.ContentInfo.Content);
                    return;
                }
            }
            throw new CryptographicException("No certificate with a private key for any recipient");
        }

        public static X509Certificate2Collection GetCerts(SafeMsgHandle hMsg)
        {
            return hMsg.Decoded == null ? new X509Certificate2Collection() : hMsg.Decoded.Certificates;
        }

        public static X509Certificate2Collection GetRecipientCerts(SafeMsgHandle hMsg)
        {
            var certificates = new X509Certificate2Collection();
            if (hMsg.Decoded != null)
            {
                foreach (RecipientInfo recipient in hMsg.Decoded.RecipientInfos)
                {
                    certificates.AddRange(FindInMyStore(recipient));
                }
            }
            return certificates;
        }

        private static X509Certificate2Collection FindInMyStore(RecipientInfo recipient)
        {
            var found = new X509Certificate2Collection();
            var issuerSerial = (X509IssuerSerial)recipient.RecipientIdentifier.Value;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                if (certificate.SerialNumber == issuerSerial.SerialNumber && certificate.HasPrivateKey)
                {
                    found.Add(certificate);
                }
            }
            store.Close();
            return found;
        }

        /// <summary>Hands the bytes to the callback in unmanaged memory, as the streaming calls do.</summary>
        private static void Output(SafeMsgHandle hMsg, byte[] data)
        {
            IntPtr buffer = Marshal.AllocHGlobal(data.Length);
            try
            {
                Marshal.Copy(data, 0, buffer, data.Length);
                // The callback is called once, with all the output and fFinal true; in crypt32's
                // streaming mode it may be called many times as output is produced, with fFinal
                // true only on the last call.
                hMsg.StreamInfo.Callback(IntPtr.Zero, buffer, data.Length, true);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
