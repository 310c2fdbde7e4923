/*
 * Supplies lookup token values from the current HTTP request and supports only the LogOnUser
 * token, which resolves to the signed-in user's name. GetSupportedTokens builds its list on first
 * use and caches it in a field. GetValue returns the name, or an empty string if the name is null.
 * GetLabel returns a resource label.
 */
using FormsResource.Properties;
using System;
using System.Collections.Generic;
using System.Web;

namespace E_Forms.Classes
{
    class HttpSessionTokenSubstitutionContext : ITokenSubstitutionContext
    {
        private List<LookupTokenType> supportedTokens;

        #region ITokenSubstitutionContext Members

        public object GetValue(LookupTokenType type)
        {
            if (type == LookupTokenType.LogOnUser)
            {
                return HttpContext.Current.User.Identity.Name ?? string.Empty;
            }
            else
            {
                // Any other token type throws here, while GetLabel returns an empty string for it.
                throw new NotSupportedException();
            }           
        }

        public List<LookupTokenType> GetSupportedTokens()
        {
            // The cached list is returned as is, so a caller that changes it also changes what
            // later calls return.
            if (supportedTokens != null)
            {
                return supportedTokens;
            }

            supportedTokens = new List<LookupTokenType>();              

            //supported user session
            supportedTokens.Add(LookupTokenType.LogOnUser);

            return supportedTokens;
        }

        public string GetLabel(LookupTokenType type)
        {
            if (type == LookupTokenType.LogOnUser)
            {
                return Resources.STR_LOGON_USER_LOOKUP_TOKEN;
            }
            return string.Empty;
        }

        #endregion
    }
}
