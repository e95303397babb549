/*
 * Maps a certificate's public-key algorithm OID to the name "RSA" or "ECDSA", throwing for any
 * other key type.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace RALRAREX.SmartCard.Utils
{
    public static class AlgorithmResolver
    {
        public static string ResolveEncryptionAlgorithm(X509Certificate2 certificate)
        {
            // GetKeyAlgorithm returns the key algorithm as an OID string, and reading Oid.Value
            // yields the dotted form that the cases compare against.
            var certAlgOid = new System.Security.Cryptography.Oid(certificate.GetKeyAlgorithm()).Value;

            switch (certAlgOid)
            {
                case "1.2.840.113549.1.1.1":
                    return "RSA";
                // This is the generic EC public-key OID, which is reported here as ECDSA.
                case "1.2.840.10045.2.1":
                    return "ECDSA";
                default:
                    throw new Exception("Cannot resolve encryption algorithm from certificate. Algorithm OID: '" + certAlgOid + "'");
            }
        }
    }
}
