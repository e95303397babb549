/*
 * Derives algorithm names from a certificate's public-key algorithm OID and from an atr value, and
 * joins them into one signature-algorithm string such as "RSA_SHA256". The string overloads decode
 * a Base64 certificate and pass it to the X509Certificate2 overloads, so both paths give the same
 * result.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace RALRAREX.ERP.Utils.SigningUtils
{
    public static class AlgorithmResolver
    {
        public static string ResolveEncryptionAlgorithm(X509Certificate2 certificate)
        {
            // GetKeyAlgorithm yields the key algorithm as an OID string, and only its Value is
            // compared below.
            var algorithmOid = new System.Security.Cryptography.Oid(certificate.GetKeyAlgorithm());

            switch (algorithmOid.Value)
            {
                case "1.2.840.113549.1.1.1":
                    return "RSA";

                case "1.2.840.10045.2.1":
                    return "ECDSA";

                default:
                    // Any other key algorithm throws, so ResolveSignatureAlgorithm throws for it
                    // too.
                    throw new Exception("Cannot resolve encryption algorithm from certificate. Algorithm OID: '" + algorithmOid.Value + "'");
            }
        }

        public static string ResolveEncryptionAlgorithm(string certificate)
        {
            // Invalid Base64 throws a FormatException here, before any algorithm is resolved.
            var x509 = new X509Certificate2(Convert.FromBase64String(certificate));

            return ResolveEncryptionAlgorithm(x509);
        }

        public static string ResolveHashAlgorithm(string atr)
        {
            // Only the two listed atr values or the literal "SHA1" give SHA1; every other value,
            // including null, falls through to SHA256.
            switch (atr)
            {
                case "3B7D94000080318065B08311C0A983009000":
                case "3B7D94000080318065B0831100C883009000":
                case "SHA1":
                    return "SHA1";

                default:
                    return "SHA256";
            }
        }

        public static string ResolveSignatureAlgorithm(
            string atr,
            X509Certificate2 certificate,
            string delimiter = "_")
        {
            // Example: an RSA certificate, atr "SHA1" and the default delimiter give "RSA_SHA1".
            return ResolveEncryptionAlgorithm(certificate) + delimiter + ResolveHashAlgorithm(atr);
        }

        public static string ResolveSignatureAlgorithm(string atr, string certificate)
        {
            var x509 = new X509Certificate2(Convert.FromBase64String(certificate));

            return ResolveSignatureAlgorithm(atr, x509);
        }
    }
}
