/*
 * Wraps native CryptoAPI and smart-card context handles so that disposal or finalization releases
 * them. Zero and minus one count as invalid handles, so those are never released.
 */
using Microsoft.Win32.SafeHandles;

namespace RALRAREX.SmartCard.API.Data
{
    public class WinCryptContext : SafeHandleZeroOrMinusOneIsInvalid
    {
        public WinCryptContext() : base(true) { }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.CryptReleaseContext(handle);
        }
    }

    public class WinSCardContext : SafeHandleZeroOrMinusOneIsInvalid
    {
        public WinSCardContext() : base(true) { }

        protected override bool ReleaseHandle()
        {
            // Release counts as successful only when the smart-card service returns its success
            // code.
            return NativeMethods.SCardReleaseContext(handle) == Enums.WinSCardReturnType.SCardSSuccess;
        }
    }
}
