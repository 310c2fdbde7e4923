/*
 * Creates a new HTTP-request-based token substitution context on every call.
 */
using System.Web;

namespace E_Forms.Classes
{
    class TokenSubstitutionFactory
    {
        public static ITokenSubstitutionContext GetHttpSessionTokenSubstituter()
        {
            return new HttpSessionTokenSubstitutionContext();
        }
    }
}
