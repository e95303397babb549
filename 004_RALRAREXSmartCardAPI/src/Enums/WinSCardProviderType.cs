/*
 * Provider-id values used to look up a card type's provider name.
 */
namespace RALRAREX.SmartCard.API.Enums
{
    public enum WinSCardProviderType : uint
    {
        SCardProviderPrimary = 1,
        SCardProviderCsp = 2,
        SCardProviderKsp = 3,
    }
}
