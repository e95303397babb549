/*
 * Command-line demo that prints a certificate's key algorithm as named by both resolvers, the
 * signature algorithm for the given ATR, the DER form of a raw ECC signature and its decoding, and
 * the ATR maps read from the simulated readers.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using RALRAREX.ERP.Utils.SigningUtils;
using RALRAREX.SmartCard.API;

namespace RALRAREX.Example
{
    /// <summary>
    /// Usage: Example.exe CERTIFICATE_FILE ATR RAW_SIGNATURE_HEX, with SMARTCARD_READERS naming the
    /// folder of the simulated readers.
    /// </summary>
    static class Example
    {
        static void Main(string[] args)
        {
            var certificate = new X509Certificate2(File.ReadAllBytes(args[0]));
            Console.WriteLine("SigningUtils encryption algorithm: " + AlgorithmResolver.ResolveEncryptionAlgorithm(certificate));
            Console.WriteLine("SmartCard.Utils encryption algorithm: " + SmartCard.Utils.AlgorithmResolver.ResolveEncryptionAlgorithm(certificate));
            Console.WriteLine("Signature algorithm: " + AlgorithmResolver.ResolveSignatureAlgorithm(args[1], certificate));

            // Parses the hex argument two characters per byte, so "0A0B" gives {0x0A, 0x0B}; the
            // integer division drops an odd trailing character.
            var raw = Enumerable.Range(0, args[2].Length / 2).Select(i => Convert.ToByte(args[2].Substring(i * 2, 2), 16)).ToArray();
            var der = SignatureEncoder.EncodeECCSignature(raw);
            Console.WriteLine("DER signature: " + BitConverter.ToString(der).Replace("-", ""));
            Console.WriteLine("Decoded back: " + BitConverter.ToString(SignatureEncoder.DecodeECCSignature(der)).Replace("-", ""));

            foreach (var entry in SmartCardAPI.GetAtrMap())
            {
                Console.WriteLine($"ATR map: '{entry.Key}' => '{entry.Value}'");
            }
            // TestGetAtrMap is handed Console.WriteLine, so its diagnostic lines are printed
            // during the call, before any map entry.
            foreach (var entry in SmartCardAPI.TestGetAtrMap(Console.WriteLine))
            {
                Console.WriteLine($"Diagnostic ATR map: '{entry.Key}' => '{entry.Value}'");
            }
        }
    }
}
