/*
 * Reads smart-card readers through the Win32 smart-card service and reports card ATRs as uppercase
 * hex strings. Both public methods follow the same sequence: establish a user-scope context, list
 * reader names with a size query followed by a fill call, parse the null-separated names, poll the
 * reader states once, and keep the readers that report a present card. GetAtrMap joins those ATRs
 * under the empty key. TestGetAtrMap goes further for each card: it resolves card names and
 * providers, reads the signature key's certificate, and maps the certificate thumbprint to the
 * ATR, logging each step along the way. Any failed native call surfaces as an exception from a
 * Check overload.
 */
using RALRAREX.SmartCard.API.Data;
using RALRAREX.SmartCard.API.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RALRAREX.SmartCard.API
{
    public class SmartCardAPI
    {
        public static Dictionary<string, string> GetAtrMap()
        {
            Check(NativeMethods.SCardEstablishContext((uint)WinSCardContextScope.SCardScopeUser, IntPtr.Zero, IntPtr.Zero, out WinSCardContext context));

            Dictionary<string, string> atrMap = new Dictionary<string, string>();
            StringBuilder sb = new StringBuilder();
            // Disposing the context releases it through WinSCardContext.ReleaseHandle, even when a
            // Check inside the block throws.
            using (context)
            {
                // The first call passes a null buffer only to learn the length in characters. The
                // second call fills a buffer of that size.
                Check(NativeMethods.SCardListReaders(context, null, null, out uint len));
                byte[] readerNames = new byte[len];
                Check(NativeMethods.SCardListReaders(context, null, readerNames, out len));

                // Each state keeps its current state at zero (unaware), so the zero-timeout status
                // call returns at once with every reader's present state.
                WinSCardReaderState[] readerStates = ParseNames(readerNames).Select(readerName => new WinSCardReaderState { RdrName = readerName }).ToArray();

                Check(NativeMethods.SCardGetStatusChange(context, 0, readerStates, readerStates.Length));

                foreach (WinSCardReaderState state in readerStates.Where(r => r.RdrEventState.HasFlag(WinSCardReaderStateFlag.SCardStatePresent)))
                {
                    // A pipe goes only between ATRs, so cards with ATRs 3B 8F and 3B FF give
                    // "3B8F|3BFF". With no card present the value is an empty string.
                    if (sb.Length > 0)
                    {
                        sb.Append('|');
                    }
                    // BitConverter gives "3B-8F" for the valid ATR bytes, and removing the dashes
                    // leaves "3B8F".
                    sb.Append(BitConverter.ToString(state.ATRBytes, 0, state.ATRLength).Replace("-", ""));
                }
            }
            // The whole result is stored under the empty key as a single entry.
            atrMap.Add(string.Empty, sb.ToString());

            return atrMap;
        }

        /// <summary>
        /// Log receives a line for each reader, card, provider and failure. The returned map holds
        /// thumbprint-to-ATR entries, plus an empty-key entry after any provider failure.
        /// </summary>
        public static Dictionary<string, string> TestGetAtrMap(Action<string> Log)
        {
            Check(NativeMethods.SCardEstablishContext((uint)WinSCardContextScope.SCardScopeUser, IntPtr.Zero, IntPtr.Zero, out WinSCardContext context));

            Dictionary<string, string> atrMap = new Dictionary<string, string>();
            using (context)
            {
                Check(NativeMethods.SCardListReaders(context, null, null, out uint len));

                byte[] readerNames = new byte[len];
                Check(NativeMethods.SCardListReaders(context, null, readerNames, out len));

                var rdrNames = ParseNames(readerNames);

                if (rdrNames.Count > 0)
                {
                    foreach (var rdr in rdrNames)
                    {
                        Log($"rdr:{rdr}");
                    }
                }
                else
                {
                    Log("No readers found.");
                }

                Log("");

                WinSCardReaderState[] readerStates = rdrNames.Select(readerName => new WinSCardReaderState { RdrName = readerName }).ToArray();

                Check(NativeMethods.SCardGetStatusChange(context, 0, readerStates, readerStates.Length));

                var readersWithCards = readerStates.Where(r => r.RdrEventState.HasFlag(WinSCardReaderStateFlag.SCardStatePresent)).ToList();

                Log($"Readers with cards: {readersWithCards.Count}");
                Log("");

                foreach (WinSCardReaderState state in readersWithCards)
                {
                    Log($"ReaderName: '{state.RdrName}'");

                    // Passing the ATR limits the list to card types that match it. The lookup uses
                    // the same size-then-fill pattern as the reader list.
                    Check(NativeMethods.SCardListCards(context, state.ATRBytes, IntPtr.Zero, 0, null, out int cchCards));
                    byte[] cardNameBytes = new byte[cchCards];
                    Check(NativeMethods.SCardListCards(context, state.ATRBytes, IntPtr.Zero, 0, cardNameBytes, out cchCards));

                    ParseNames(cardNameBytes).ForEach(cardName =>
                    {
                        Log($"CardName: '{cardName}'");
                        // Asks for the CSP registered for this card type. Its name is passed to
                        // CryptAcquireContext below.
                        Check(NativeMethods.SCardGetCardTypeProviderName(context, cardName, (uint)WinSCardProviderType.SCardProviderCsp, null, out int pcchProvider));
                        byte[] providerNameBytes = new byte[pcchProvider];
                        Check(NativeMethods.SCardGetCardTypeProviderName(context, cardName, (uint)WinSCardProviderType.SCardProviderCsp, providerNameBytes, out pcchProvider));

                        var providerNames = ParseNames(providerNameBytes);

                        foreach (var providerName in providerNames)
                        {
                            Log($"ProviderName: '{providerName}' check started.");

                            // A null container selects the provider's default key container. A
                            // failure here happens outside the try, so it ends the whole test.
                            Check(NativeMethods.CryptAcquireContext(out WinCryptContext cryptContext, null, providerName, (uint)WinSCryptProviderType.ProvRsaFull, 0));

                            using (cryptContext)
                            {
                                try
                                {
                                    // Gets the signature key, then reads its certificate with a
                                    // null-buffer length query followed by the real read.
                                    Check(NativeMethods.CryptGetUserKey(cryptContext, (uint)WinSCryptUserKeyType.AtSignature, out IntPtr hUserKey));

                                    Check(NativeMethods.CryptGetKeyParam(hUserKey, (uint)WinSCryptKeyParamType.KpCertificate, null, out uint dataLength, 0));
                                    byte[] certBytes = new byte[dataLength];
                                    Check(NativeMethods.CryptGetKeyParam(hUserKey, (uint)WinSCryptKeyParamType.KpCertificate, certBytes, out dataLength, 0));
                                    X509Certificate2 certificate = new X509Certificate2(certBytes);
                                    if (!string.IsNullOrEmpty(certificate.Thumbprint))
                                    {
                                        // Add throws when the thumbprint is already present, for
                                        // example when two providers return the same certificate.
                                        // The catch then records the ATR under the empty key.
                                        atrMap.Add(certificate.Thumbprint, BitConverter.ToString(state.ATRBytes, 0, state.ATRLength).Replace("-", ""));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log($"Context operation failed. {ex}");
                                    // Each provider failure sets the empty key, so a second one
                                    // replaces the ATR there and the run goes on.
                                    atrMap[string.Empty] = BitConverter.ToString(state.ATRBytes, 0, state.ATRLength).Replace("-", "");
                                }

                                Log($"ATR {BitConverter.ToString(state.ATRBytes, 0, state.ATRLength).Replace("-", "")}");
                            }

                            Log($"ProviderName: '{providerName}' check ended.");
                        }
                    });
                }
            }

            Log("Test done.");

            return atrMap;
        }

        /// <summary>
        /// CryptoAPI failures report the Win32 error code saved by the SetLastError imports,
        /// printed as an unsigned number.
        /// </summary>
        private static void Check(bool status)
        {
            if (!status)
            {
                throw new Exception($"Crypt operation failed {(uint)Marshal.GetLastWin32Error()}");
            }
        }
        /// <summary>
        /// Smart-card failures put the name of the returned status in the message.
        /// </summary>
        private static void Check(WinSCardReturnType status)
        {
            if (status != WinSCardReturnType.SCardSSuccess)
            {
                throw new Exception($"Operation failed {status}");
            }
        }

        /// <summary>
        /// Splits a multi-string buffer. Each non-null byte becomes the char with the same code
        /// value, and each null ends a name; empty names are skipped. For example, bytes
        /// 'A',0,'B',0,0 give ["A","B"]. A trailing name with no null after it is not added.
        /// </summary>
        private static List<string> ParseNames(IEnumerable<byte> bytes)
        {
            List<string> names = new List<string>();
            var name = string.Empty;
            foreach (byte nameByte in bytes)
            {
                if (nameByte != '\0')
                {
                    name += (char)nameByte;
                }
                else if (!string.IsNullOrEmpty(name))
                {
                    names.Add(name);
                    name = string.Empty;
                }
            }
            return names;
        }
    }
}
