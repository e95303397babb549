/*
 * Pins down the signing helpers. Both AlgorithmResolver classes name RSA or ECDSA from a
 * certificate, the first also from its base64 form, and both refuse other keys with the key's OID
 * in the message. The hash is SHA1 for two listed ATRs and the literal "SHA1", and SHA256
 * otherwise, null included. SignatureEncoder turns a 64-byte raw ECC signature into DER and back.
 */
using Org.BouncyCastle.Asn1;
using RALRAREX.ERP.Utils.SigningUtils;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace RALRAREX.Tests
{
    public class AlgorithmResolverTests
    {
        static X509Certificate2 Certificate(string name)
        {
            return new X509Certificate2(TestData.File(name));
        }

        [Theory]
        [InlineData("ca.cer", "RSA")]
        [InlineData("ec.cer", "ECDSA")]
        public void BothResolversNameTheKeyAlgorithm(string file, string algorithm)
        {
            var certificate = Certificate(file);

            Assert.Equal(algorithm, AlgorithmResolver.ResolveEncryptionAlgorithm(certificate));
            Assert.Equal(algorithm, AlgorithmResolver.ResolveEncryptionAlgorithm(Convert.ToBase64String(certificate.RawData)));
            Assert.Equal(algorithm, SmartCard.Utils.AlgorithmResolver.ResolveEncryptionAlgorithm(certificate));
        }

        [Fact]
        public void BothResolversRefuseOtherKeysNamingTheirOid()
        {
            var certificate = Certificate("dsa.cer");

            // 1.2.840.10040.4.1 is the DSA key OID, a key type that neither resolver accepts.
            Assert.Contains("'1.2.840.10040.4.1'", Assert.Throws<Exception>(() => AlgorithmResolver.ResolveEncryptionAlgorithm(certificate)).Message);
            Assert.Contains("'1.2.840.10040.4.1'", Assert.Throws<Exception>(() => SmartCard.Utils.AlgorithmResolver.ResolveEncryptionAlgorithm(certificate)).Message);
        }

        [Theory]
        [InlineData("3B7D94000080318065B08311C0A983009000", "SHA1")]
        [InlineData("3B7D94000080318065B0831100C883009000", "SHA1")]
        [InlineData("SHA1", "SHA1")]
        [InlineData("3B8F800180318065B0850300EF120FFE82900066", "SHA256")]
        [InlineData(null, "SHA256")]
        public void OnlyTheListedAtrsHashWithSha1(string atr, string algorithm)
        {
            // An ATR missing from the list, or null, falls back to SHA256.
            Assert.Equal(algorithm, AlgorithmResolver.ResolveHashAlgorithm(atr));
        }

        [Fact]
        public void SignatureAlgorithmJoinsKeyAndHashWithTheDelimiter()
        {
            var certificate = Certificate("ec.cer");

            // The default delimiter is an underscore; the second call passes "-" and an empty ATR,
            // which resolves to SHA256.
            Assert.Equal("ECDSA_SHA1", AlgorithmResolver.ResolveSignatureAlgorithm("SHA1", Convert.ToBase64String(certificate.RawData)));
            Assert.Equal("ECDSA-SHA256", AlgorithmResolver.ResolveSignatureAlgorithm("", certificate, "-"));
        }
    }

    public class SignatureEncoderTests
    {
        [Fact]
        public void RawSignatureBecomesDerOfPositiveIntegersAndDecodesBack()
        {
            // R has its top bit set; S starts with a zero byte.
            var raw = Enumerable.Range(0, 64).Select(i => (byte)(i == 32 ? 0 : 0x80 + i)).ToArray();

            // Bytes 0 to 31 are 0x80 to 0x9F and bytes 33 to 63 are 0xA1 to 0xBF, so R needs a
            // 0x00 pad in DER to stay positive, and decoding must pad S back to 32 bytes.
            var der = SignatureEncoder.EncodeECCSignature(raw);

            var sequence = Asn1Sequence.GetInstance(der);
            Assert.Equal(2, sequence.Count);
            // SignValue 1 shows that neither INTEGER was read as negative, as R would be if its
            // top bit were taken as a sign bit.
            Assert.All(sequence.Cast<DerInteger>(), integer => Assert.Equal(1, integer.Value.SignValue));
            Assert.Equal(raw, SignatureEncoder.DecodeECCSignature(der));
            // Encoding input that is already DER returns it unchanged.
            Assert.Equal(der, SignatureEncoder.EncodeECCSignature(der));
        }

        [Fact]
        public void OddLengthRawSignatureThrows()
        {
            // 63 bytes cannot split into two equal R and S halves.
            Assert.Throws<Exception>(() => SignatureEncoder.EncodeECCSignature(new byte[63]));
        }
    }
}
