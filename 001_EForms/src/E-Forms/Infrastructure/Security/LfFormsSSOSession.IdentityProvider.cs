using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo.CommonUtils;

namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// The rest of the single sign-on session: the user and the groups come from the identity provider's claims.
    /// </summary>
    public partial class LfFormsSSOSession
    {
        /// <summary>The identity provider keeps the user's attributes; nothing is stored here.</summary>
        public override void SetUserAttribute(string attriName, string attriValue)
        {
        }

        /// <summary>The value of the claim of that type that the identity provider gave the signed-in user, or an empty string.</summary>
        public override string GetUserAttribute(string attriName)
        {
            // Only an ObnevioIdentity carries claims. With no request, no signed-in user or
            // another kind of identity, the result is an empty string.
            ObnevioIdentity ident = System.Web.HttpContext.Current?.User?.Identity as ObnevioIdentity;
            // The first claim of the type wins, and the type is compared case-sensitively.
            var claim = ident?.Claims?.FirstOrDefault(c => c.Type == attriName);
            return claim == null ? string.Empty : claim.Value;
        }

        /// <summary>The identity provider names only the signed-in user's own groups, not a group's members.</summary>
        public override List<string> GetAllUsersOfGroup(string group)
        {
            return new List<string>();
        }

        /// <summary>Single sign-on users sign in at their identity provider, never with a password here.</summary>
        public override void LogIn(string userName, string password, string tenantName)
        {
            // This always throws, so it can never stand in for a password check.
            throw new AuthenticationException();
        }
    }
}
