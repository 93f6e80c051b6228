using SBX509;
using JalroBex;

namespace GarriDex
{

    //! Enumerarea cu tipuri statusului semnturii
    public enum CERTIFICATE_VALIDATION_STATE
    {
        NONE,
        VALID,
        INVALID,
        UNVERIFIED,
        CRL_UNAVAIBLE
    }

    /// <summary>
    /// These are the int codes returned by BaseSigner.SBBValidate and compared against in switches,
    /// so the values must stay distinct. REVOKED is handled only in IsSignedFile.
    /// </summary>
    public static class CertificateStatus
    {
        /// <summary>
        /// Certificatul este nevalid.
        /// </summary>
        public const int INVALID = 0;
        /// <summary>
        /// Certificatul este valid.
        /// </summary>
        public const int VALID = 1;
        /// <summary>
        /// Certificatul nu se poate verifica. Nu exista lista de revocare temporara.
        /// </summary>
        public const int NEVERIFICAT = 2;
        /// <summary>
        /// Certificatul este revocat.
        /// </summary>
        public const int REVOKED = 3;
    }
}
