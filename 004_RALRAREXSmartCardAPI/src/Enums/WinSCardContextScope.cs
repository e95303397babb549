/*
 * Scope values start at zero: user 0, terminal 1, system 2.
 */
namespace RALRAREX.SmartCard.API.Enums
{
    public enum WinSCardContextScope : uint
    {
        SCardScopeUser,
        SCardScopeTerminal,
        SCardScopeSystem,
    }
}
