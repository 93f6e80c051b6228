/*
 * Maps integer signature-algorithm codes to readable English descriptions, and keeps dotted OID
 * strings for X.509 name attributes as compile-time constants. AlgorithmToString switches on the
 * private codes declared just above it, while the nested X509.RDN class only holds string
 * constants and has no behavior.
 */
using System;
using System.Security.Cryptography;

namespace JalroBex
{
    static class OIDs
    {
        /// <summary>
        /// The codes are not contiguous: 4, 6 and 12 have no constant, so AlgorithmToString reports
        /// them as unknown.
        /// </summary>
        private const int AlgRsaMd2 = 1;
        private const int AlgRsaMd5 = 2;
        private const int AlgRsaSha1 = 3;
        private const int AlgDsaSha1 = 5;
        private const int AlgRsaSha224 = 7;
        private const int AlgRsaSha256 = 8;
        private const int AlgRsaSha384 = 9;
        private const int AlgRsaSha512 = 10;
        private const int AlgDsaSha256 = 11;
        private const int AlgRsaPss = 13;

        /// <summary>
        /// Returns a fixed description chosen by matching the code against the constants above, so
        /// changing a constant's value changes which input matches; for example, 8 yields the RSA
        /// SHA-256 text while 4 falls to the default.
        /// </summary>
        public static string AlgorithmToString(int alg)
        {
            switch (alg)
            {
                case AlgRsaMd2:
                    return "RSA digital signature with MD2 digest";
                case AlgRsaMd5:
                    return "RSA digital signature with MD5 digest";
                case AlgRsaSha1:
                    return "RSA digital signature with SHA1 digest";
                case AlgDsaSha1:
                    return "DSA digital signature with SHA1 digest";
                case AlgRsaSha224:
                    return "RSA digital signature with SHA-224 digest";
                case AlgRsaSha256:
                    return "RSA digital signature with SHA-256 digest";
                case AlgRsaSha384:
                    return "RSA digital signature with SHA-384 digest";
                case AlgRsaSha512:
                    return "RSA digital signature with SHA-512 digest";
                case AlgDsaSha256:
                    return "DSA digital signature with SHA-256 digest";
                case AlgRsaPss:
                    return "RSA-PSS digital signature";
                // Any unmatched value, including zero and negatives, returns this text instead of
                // throwing.
                default:
                    return "Unknown algorithm";
            }

        }

        internal static class X509
        {
            internal static class RDN
            {
                internal const string T = "2.5.4.12";
                internal const string CN = "2.5.4.3";
                internal const string SN = "2.5.4.4";
                internal const string Serialnumber = "2.5.4.5";
                internal const string C = "2.5.4.6";
                internal const string L = "2.5.4.7";
                internal const string ST = "2.5.4.8";
                internal const string Street = "2.5.4.9";
                internal const string O = "2.5.4.10";
                internal const string OU = "2.5.4.11";
                internal const string GN = "2.5.4.42";
                /// <summary>
                /// Obsolete makes every use of E compile with a warning, but the value still
                /// resolves normally.
                /// </summary>
                [Obsolete]
                internal const string E = "1.2.840.113549.1.9.1";
                internal const string Name = "2.5.4.41";
            }
        }
    }
}
