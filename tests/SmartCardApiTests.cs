/*
 * Tests SmartCardAPI over simulated reader folders that Reader fills with optional atr, card and
 * csp files. GetAtrMap joins the ATRs of inserted cards under an empty key. The diagnostic
 * TestGetAtrMap keys a signature card's ATR by its certificate thumbprint and logs its steps. Both
 * calls throw when there is no reader, and TestGetAtrMap also throws on an unregistered card.
 */
using RALRAREX.SmartCard.API;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace RALRAREX.Tests
{
    public class SmartCardApiTests
    {
        const string SignatureCardAtr = "3B7D94000080318065B08311C0A983009000";
        const string PlainCardAtr = "3BFE1800008031FE454573744549442076657220312E30A8";

        readonly string _readers = TestData.Readers();

        string Reader(string name, string atr = null, string card = null)
        {
            var reader = Path.Combine(_readers, name);
            Directory.CreateDirectory(reader);
            // A reader without an atr file has no card inserted and adds nothing to the map.
            if (atr != null)
            {
                File.WriteAllText(Path.Combine(reader, "atr"), atr);
            }
            if (card != null)
            {
                File.WriteAllText(Path.Combine(reader, "card"), card);
                // The provider name is the card name plus " CSP", which the diagnostic run logs as
                // ProviderName.
                File.WriteAllText(Path.Combine(reader, "csp"), card + " CSP");
            }
            return reader;
        }

        [Fact]
        public void AtrMapJoinsTheAtrsOfInsertedCards()
        {
            Reader("Reader A", SignatureCardAtr);
            Reader("Reader B");
            Reader("Reader C", PlainCardAtr);

            var atrMap = SmartCardAPI.GetAtrMap();

            // ATRs are joined with "|" as Reader A then Reader C; Reader B has no card.
            Assert.Equal(new Dictionary<string, string> { [""] = SignatureCardAtr + "|" + PlainCardAtr }, atrMap);
        }

        [Fact]
        public void DiagnosticRunMapsSignatureCertificatesToAtrs()
        {
            File.Copy(TestData.File("ec.cer"), Path.Combine(Reader("Reader A", SignatureCardAtr, "Signature Card"), "certificate"));
            Reader("Reader B", PlainCardAtr, "Plain Card");
            Reader("Reader C", PlainCardAtr);
            var log = new List<string>();

            var atrMap = SmartCardAPI.TestGetAtrMap(log.Add);

            var thumbprint = new X509Certificate2(TestData.File("ec.cer")).Thumbprint;
            Assert.Equal(new Dictionary<string, string> { [thumbprint] = SignatureCardAtr, [""] = PlainCardAtr }, atrMap);
            Assert.Contains("rdr:Reader A", log);
            Assert.Contains("CardName: 'Signature Card'", log);
            Assert.Contains("ProviderName: 'Signature Card CSP' check started.", log);
            Assert.Contains(log, line => line.StartsWith("Context operation failed.") && line.Contains("2148073485"));
        }

        [Fact]
        public void NoReaderOrAnUnregisteredCardEndsTheRun()
        {
            // This runs before Reader is called, while the folder from the constructor is still
            // empty.
            Assert.Contains("SCardENoReadersAvailable", Assert.Throws<Exception>(() => SmartCardAPI.GetAtrMap()).Message);

            Reader("Reader A", PlainCardAtr);
            // A card with an ATR but no card name file counts as unknown to the diagnostic run.
            Assert.Contains("SCardEUnknownCard", Assert.Throws<Exception>(() => SmartCardAPI.TestGetAtrMap(line => { })).Message);
        }
    }
}
