/*
 * Declares the Win32 smart-card and CryptoAPI imports that SmartCardAPI calls. The smart-card
 * functions return a status code that callers compare with the success value. The CryptoAPI
 * functions return a bool, and the ones marked SetLastError leave their error code for
 * Marshal.GetLastWin32Error. Context handles come back as SafeHandle subclasses, so callers can
 * dispose them and the runtime releases the native context.
 */
using RALRAREX.SmartCard.API.Data;
using RALRAREX.SmartCard.API.Enums;
using System;
using System.Runtime.InteropServices;

namespace RALRAREX.SmartCard.API
{
    public static class NativeMethods
    {
        /// <summary>
        /// The runtime can overwrite the last error between calls, so Check reads
        /// Marshal.GetLastWin32Error instead, which the Advapi32 imports below save with
        /// SetLastError.
        /// </summary>
        [DllImport("Kernel32.dll")]
        internal static extern uint GetLastError();

        [DllImport("WinSCard.dll")]
        internal static extern WinSCardReturnType SCardEstablishContext(uint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out WinSCardContext phContext);

        /// <summary>
        /// The A entry point fills mszReaders with single-byte, null-separated names. Passing a
        /// null buffer returns only the needed length in pcchReaders.
        /// </summary>
        [DllImport("WinSCard.dll", EntryPoint = "SCardListReadersA", CharSet = CharSet.Ansi)]
        internal static extern WinSCardReturnType SCardListReaders(WinSCardContext hContext, byte[] mszGroups, byte[] mszReaders, out uint pcchReaders);

        /// <summary>
        /// The array is marshalled both in and out, so the event state and ATR that the native call
        /// writes come back in the caller's structs.
        /// </summary>
        [DllImport("WinSCard.dll", EntryPoint = "SCardGetStatusChangeW", CharSet = CharSet.Unicode)]
        internal static extern WinSCardReturnType SCardGetStatusChange(WinSCardContext hContext, int dwTimeout, [In, Out] WinSCardReaderState[] rgReaderStates, int cReaders);

        /// <summary>
        /// SizeParamIndex points at pcchCards, which tells the marshaller how long the returned
        /// card-name buffer is.
        /// </summary>
        [DllImport("WinSCard.dll", EntryPoint = "SCardListCardsA", CharSet = CharSet.Ansi)]
        internal static extern WinSCardReturnType SCardListCards(WinSCardContext hContext, byte[] pbAtr, IntPtr rgguidInterfaces, int cguidInterfaceCount, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 5)] byte[] mszCards, out int pcchCards);

        [DllImport("WinSCard.dll", EntryPoint = "SCardGetCardTypeProviderNameA", CharSet = CharSet.Ansi)]
        internal static extern WinSCardReturnType SCardGetCardTypeProviderName(WinSCardContext hContext, string szCardName, uint dwProviderId, byte[] szProvider, out int pcchProvider);

        /// <summary>
        /// Takes a raw IntPtr because WinSCardContext.ReleaseHandle calls it with the handle value
        /// while the safe handle is being released.
        /// </summary>
        [DllImport("WinSCard.dll")]
        internal static extern WinSCardReturnType SCardReleaseContext(IntPtr hContext);


        [DllImport("Advapi32.dll")]
        internal static extern bool CryptReleaseContext(IntPtr hContext, int dwFlags = 0);

        [DllImport("Advapi32.dll", SetLastError = true)]
        internal static extern bool CryptAcquireContext(out WinCryptContext phProv, string szContainer, string szProvider, uint dwProvType, uint dwFlags);

        [DllImport("Advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetUserKey(WinCryptContext hProv, uint dwKeySpec, out IntPtr phUserKey);

        /// <summary>
        /// The key handle is pointer-sized. The first call with null pbData returns only the byte
        /// length.
        /// </summary>
        [DllImport("Advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetKeyParam(IntPtr hKey, uint dwParam, byte[] pbData, out uint pdwDataLen, uint dwFlags);
    }
}
