/*
 * Declares a contract that gives the supported token types and a value and label for each.
 */
using System.Collections.Generic;

namespace E_Forms.Classes
{
    interface ITokenSubstitutionContext
    {
        object GetValue(LookupTokenType type);
        List<LookupTokenType> GetSupportedTokens();
        string GetLabel(LookupTokenType type);
    }
    public enum LookupTokenType
    {
        LogOnUser = 85,
        StoredProcedure = 'S'
    }
}
