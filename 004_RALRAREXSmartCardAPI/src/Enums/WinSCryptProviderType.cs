namespace RALRAREX.SmartCard.API.Enums
{
    public enum WinSCryptAlgType : uint
    {
        /// <summary>
        /// The comments give the matching CryptoAPI ALG_ID names.
        /// </summary>
        AlgSha1 = 0x00008004,  // CALG_SHA1
        AlgSha256 = 0x0000800c,  // CALG_SHA_256
        CALG_ECDSA = 0x00002203,
    }

    public enum WinSCryptKeyParamType : uint
    {
        KpIv = 1, // Initialization vector
        KpSalt = 2, // Salt value
        KpPadding = 3, // Padding values
        KpMode = 4, // Mode of the cipher
        KpModeBits = 5, // Number of bits to feedback
        KpPermissions = 6, // Key permissions DWORD
        KpAlgId = 7, // Key algorithm
        KpBlockLen = 8, // Block size of the cipher
        KpKeyLen = 9, // Length of key in bits
        KpSaltEx = 10, // Length of salt in bytes
        KpP = 11, // Diffie-Hellman P value
        KpG = 12, // Diffie-Hellman G value
        KpQ = 13, // Diffie-Hellman Q value
        KpX = 14, // Diffie-Hellman X value
        KpY = 15, // Diffie-Hellman Y value
        KpRa = 16, // Fortezza RA value
        KpRb = 17, // Fortezza RB value
        KpInfo = 18, // for putting information into an RC2/RC4 key
        KpEffectiveKeyLen = 19, // The effective key length for RC2/RC4 key. The actual key length is KP_KEYLEN
        KpSchannelAlg = 20, // for specifying algorithms
        KpClientRandom = 21, // for specifying the Client Random string for SSL3
        KpServerRandom = 22, // for specifying the Server Random string for SSL3
        KpRp = 23, // Fortezza RP value
        KpPrecompMd5 = 24, // for specifying a precomputed HMAC
        KpPrecompSha = 25, // for specifying a precomputed HMAC
        /// <summary>
        /// Reading this parameter from the signature key returns the DER-encoded certificate that
        /// is imported as an X509Certificate2.
        /// </summary>
        KpCertificate = 26, // for specifying a hardware cert in P.._KEYBLOB
        KpClearKey = 27, // for specifying a subsidiary key in P.._KEYBLOB
        KpPubExLen = 28, // length of rsa public exponent
        KpPubExVal = 29, // value of rsa public exponent
        KpKeyVal = 30,
        KpAdminPin = 31, // admin pin(RSABASE/FORTEZZA only)
        KpKeyExchangePin = 32, // KE pin(FORTEZZA only)
        KpSignaturePin = 33, // signature pin(FORTEZZA only)
        KpPrehash = 34, // Prehash used to compute signature/decrypt.  Only valid for RSA keys!  Getting this value	is not valid (the Prehash will be	decrypted from the hardware, but not returned)
        KpRounds = 35, // Used to set the number of encryption rounds for an RC5 key.  Valid values are from 8 to 127	(inclusive), with 12 being the default value.
        KpOaepParams = 36, // for setting the protection	parameters for OAEP.
        KpCmsKeyInfo = 37, // Used to pass configuration	information to a CMS KEA key exchange.
        KpCmsDhKeyInfo = 38, // Used to pass configuration	information to a CMS KEA key exchange	that will use Diffie-Hellman.
        KpPubParams = 39, // Get the public key parameters from a key.
        KpVerifyParams = 40, // Set the parameters to use when	verifying a DSA signature
        KpHighestVersion = 41, // Get the highest SChannel version	supported by a crypt provider
        KpGetUseCount = 42,
        KpPinId = 43, // Get the current PIN_ID
        KpPinInfo = 44, // Get the current PIN_INFO
    }

    /// <summary>
    /// The values are passed as dwProvType to CryptAcquireContext. Only ProvRsaFull is used here.
    /// </summary>
    public enum WinSCryptProviderType : uint
    {
        ProvRsaFull = 1,
        ProvRsaSig = 2,
        ProvDss = 3,
        ProvFortezza = 4,
        ProvMsExchange = 5,
        ProvSsl = 6,
        ProvRsaSchannel = 12,
        ProvDssDh = 13,
        ProvEcEcdsaSig = 14,
        ProvEcEcnraSig = 15,
        ProvEcEcdsaFull = 16,
        ProvEcEcnraFull = 17,
        ProvDhSchannel = 18,
        ProvSpyrusLynks = 20,
        ProvRng = 21,
        ProvIntelSec = 22,
        ProvReplaceOwf = 23,
        ProvRsaAes = 24,
    }

    /// <summary>
    /// https://progi.pl/programming/43/what-is-the-difference-between-at_exchange-and-at_signature-private-keys
    /// 
    /// AT_KEYEXCHANGE is the one used by all or most certificate services in the CertAddXXXX.  The default CSP/Keyset Provider (CryptGetDefaultProvider) for the key exchange key is MS-DH (Provider type of PROV_DSS_DH).
    /// AT_SIGNATURE is used for signing code and other such activities rather than certificate exchange.  The default CSP/Provider is MS-DSS (Provider type PROV_DSS).
    /// 
    /// The main difference is that MS-DH provides encryption using Diffie-Hellman while MS-DSS provides only signing.
    /// If you need for the user to be able to decrypt and encrypt, use PROV_DSS_DH otherwise PROV_RSA_FULL.
    /// If building Linux based client and PKCS 15 cards, the same key is used for both key exhange and signing
    /// </summary>
    public enum WinSCryptUserKeyType : uint
    {
        /// <summary>
        /// AtSignature selects the key that CryptGetUserKey reads for the certificate thumbprint.
        /// </summary>
        AtKeyExchange = 1,
        AtSignature = 2,
    }
}
