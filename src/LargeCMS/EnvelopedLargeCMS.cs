using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace LargeCMS
{
    /// <summary>
    /// Provides methods to encrypt and decrypt files "on the fly".
    /// </summary>
    internal class EnvelopedLargeCMS : IDisposable
    {
        #region Constructor/Dispose
        /// <summary>
        /// The message handler.
        /// </summary>
        private SafeMsgHandle m_hMsg;
		/// <summary>
		/// The stream the output callback writes to. It is set before the message is opened and
		/// cleared after the final block.
		/// </summary>
		FileStream m_callbackFile;

        /// <summary>
        /// Both properties read from the current message handle, so they only have content after an
        /// encode or decode has opened one.
        /// </summary>
        public X509Certificate2Collection Certificates
        {
            get { return Win32.GetCerts(m_hMsg); }
        }

        public X509Certificate2Collection Recipients
        {
            get { return Win32.GetRecipientCerts(m_hMsg); }
        }

        /// <summary>
        /// Initializes a new instance of the EnvelopedLargeCMS class.
        /// </summary>
        public EnvelopedLargeCMS()
        {
            m_hMsg = SafeMsgHandle.Null;
			m_callbackFile = null;
        }

        /// <summary>
        /// Called with each chunk of output while the message is processed. It always returns true,
        /// so an empty chunk or a missing stream drops the data instead of failing.
        /// </summary>
        private bool StreamOutputCallback(IntPtr pvArg, IntPtr pbData, int cbData, bool fFinal)
        {
            if (pbData.Equals(IntPtr.Zero) || (cbData == 0))
                return true; //nothing to write
            if (m_callbackFile == null)
                return true;
            byte[] data = new byte[cbData];
            Marshal.Copy(pbData, data, 0, cbData);
            m_callbackFile.Write(data,0,cbData);
            //on the final block flush and close the output file
            if(fFinal)
            {
                m_callbackFile.Flush();
                m_callbackFile.Close();
				// The caller's stream has just been closed, so clearing the field turns any later
				// callback into a no-op.
				m_callbackFile = null;
            }

            return true;
        }

        /// <summary>
        /// Creates an enveloped CMS message from a file stream.
        /// </summary>
        /// <param name="recipients">Certificates of the recipients.</param>
        /// <param name="algorithm">Requested encryption algorithm OID.</param>
        /// <param name="dataFile">Input file stream.</param>
        /// <param name="encodedFile">Output file stream receiving the encrypted and encoded message.</param>
        public void EncryptAndEncode(X509Certificate2Collection recipients, string algorithm, FileStream dataFile, FileStream encodedFile)
        {
            Win32.CMSG_ENVELOPED_ENCODE_INFO encInfo = new Win32.CMSG_ENVELOPED_ENCODE_INFO();
            Win32.CMSG_STREAM_INFO strInfo = new Win32.CMSG_STREAM_INFO();

            try
            {
                if (dataFile == null)
                    throw new Exception("EncryptAndEncode error: Missing data file stream");
                if(encodedFile == null)
                    throw new Exception("EncryptAndEncode error: Missing encoded file stream");
                // Any other OID, including null, is rejected before the callback stream is set.
                if ((algorithm != "1.2.840.113549.3.4")&&(algorithm!="1.2.840.113549.3.7"))
                    throw new Exception("EncryptAndEncode error: Unsupported algorithm");
                // This must be set before ProcessMessage, because the callback fires while the
                // data is being fed in.
                m_callbackFile = encodedFile;

                encInfo = Win32.CreateEnvelopedEncodeInfo(recipients, algorithm);
                strInfo = Win32.CreateStreamInfo((int)(dataFile.Length), new Win32.StreamOutputCallbackDelegate(StreamOutputCallback));

                //Open the message for encoding
                m_hMsg = Win32.OpenMessageToEncode(encInfo, strInfo);

                //Process the message (encode), send the data file to retrieve the encrypted form into the encoded one
                Win32.ProcessMessage(m_hMsg, dataFile);
            }
            finally
            {
                // This runs even when setup throws. The message handle is not released here and
                // stays open until Dispose.
                encInfo.Dispose();
            }
        }

        /// <summary>
        /// Decode and decrypt a CMS message to a file.
        /// </summary>
        /// <param name="encodedFile">Input file stream containing the encoded and encrypted data.</param>
        /// <param name="decodedFile">Output file stream to store the decrypted data.</param>
        public void DecodeAndDecrypt(FileStream encodedFile, FileStream decodedFile)
        {
            Win32.CMSG_STREAM_INFO strInfo = new Win32.CMSG_STREAM_INFO();
            if (encodedFile == null)
                throw new Exception("DecodeAndDecrypt error: Missing encoded file stream");
            if (decodedFile == null)
                throw new Exception("DecodeAndDecrypt error: Missing decoded file stream");
            m_callbackFile = decodedFile;
            strInfo = Win32.CreateStreamInfo((int)(encodedFile.Length), new Win32.StreamOutputCallbackDelegate(StreamOutputCallback));

            //Open the message for decoding
            m_hMsg = Win32.OpenMessageToDecode(strInfo);

            //process the message (decode), send the encrypted file
            Win32.ProcessMessage(m_hMsg, encodedFile);

            // The algorithm check and the decryption run only after the whole encoded stream has
            // been fed to the message.
            Win32.CheckEnvelopeAlg(m_hMsg);
            //decrypt
            Win32.Decrypt(m_hMsg);
        }
        #endregion

        #region Public members
                public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // Only the message handle is released here. The file streams belong to the caller,
            // apart from the close done by the callback.
            m_hMsg.Dispose();
        }
        ~EnvelopedLargeCMS()
        {
            Dispose(false);
        }
        #endregion
    }
}
