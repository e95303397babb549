/*
 * Converts ECDSA signatures between the raw form, R followed by S (called "IEEE P1363" in the
 * exception message), and a DER SEQUENCE of two INTEGERs, using BouncyCastle. EncodeECCSignature
 * keeps input that already parses as ASN.1 and otherwise splits it into halves to encode.
 * DecodeECCSignature reverses the encoding. Both methods read the first byte, so an empty array
 * throws IndexOutOfRangeException.
 */
using System;
using System.Linq;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Math;

namespace RALRAREX.ERP.Utils.SigningUtils
{
    public class SignatureEncoder
    {
        public static byte[] EncodeECCSignature(byte[] signatureBytes)
        {
            // A leading 0x30 is only a hint of DER, because a raw R value can start with that
            // byte; the parse attempt below decides.
            if (signatureBytes[0] == 0x30)
            {
                try
                {
                    // The parsed object is discarded; all that matters is whether parsing throws.
                    new Asn1StreamParser(signatureBytes).ReadObject().ToAsn1Object();
                }
                catch (Exception)
                {
                    signatureBytes = EncodeECCSignatureBytes(signatureBytes);
                }
            }
            else
            {
                signatureBytes = EncodeECCSignatureBytes(signatureBytes);
            }

            return signatureBytes;
        }

        /// <summary>
        /// DER input becomes R followed by S, each read back as unsigned bytes of equal length.
        /// Input that is not DER, or fails to parse, is returned unchanged.
        /// </summary>
        public static byte[] DecodeECCSignature(byte[] signatureBytes)
        {
            if (signatureBytes[0] == 0x30)
            {
                try
                {
                    // A failed parse or a cast to the wrong type is caught below, and the input is
                    // returned unchanged.
                    DerSequence asn1 = (DerSequence)new Asn1StreamParser(signatureBytes).ReadObject().ToAsn1Object();

                    byte[] signaturePartR = ((DerInteger)asn1[0]).Value.ToByteArrayUnsigned();
                    byte[] signaturePartS = ((DerInteger)asn1[1]).Value.ToByteArrayUnsigned();

                    // Both halves are left-padded with zeros to the longer one's length, so the
                    // output splits into two equal halves again.
                    int octets = Math.Max(signaturePartR.Length, signaturePartS.Length);
                    // Example: a 32-byte R and a 31-byte S give 64 bytes, with one zero byte
                    // placed before S.
                    signatureBytes = new byte[octets - signaturePartR.Length].Concat(signaturePartR).Concat(new byte[octets - signaturePartS.Length]).Concat(signaturePartS).ToArray();
                }
                catch (Exception)
                {
                }
            }

            return signatureBytes;
        }

        private static byte[] EncodeECCSignatureBytes(byte[] signatureBytes)
        {
            // An odd length cannot be split into equal R and S halves.
            if ((signatureBytes.Length % 2) != 0)
            {
                throw new Exception("'IEEE P1363' formatted ECC signature length must by dividable by 2.");
            }

            int octets = signatureBytes.Length / 2;

            byte[] signaturePartR = new byte[octets];
            byte[] signaturePartS = new byte[octets];

            Array.Copy(signatureBytes, 0, signaturePartR, 0, octets);
            Array.Copy(signatureBytes, octets, signaturePartS, 0, octets);

            Asn1EncodableVector v = new Asn1EncodableVector();

            // Sign 1 reads the bytes as a positive magnitude, so a half whose high bit is set is
            // not read as negative. Example: 64 bytes of input give two 32-byte halves.
            v.Add(new DerInteger(new BigInteger(1, signaturePartR)));
            v.Add(new DerInteger(new BigInteger(1, signaturePartS)));

            return new DerSequence(v).GetDerEncoded();
        }
    }
}
