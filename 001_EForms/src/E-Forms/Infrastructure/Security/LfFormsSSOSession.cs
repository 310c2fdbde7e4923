/*
 * Represents a user signed in through single sign-on, whose group memberships come from claims on
 * the current request's identity rather than from the database. The constructor copies the user
 * row, fixes the tenant to 0 and requires that user to still be active. Both group members read
 * HttpContext.Current, so they depend on a web request being in progress. They return null when
 * the identity is not an ObnevioIdentity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils;

namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// this class hold all the information about the logged in individuals
    /// </summary>
    public partial class LfFormsSSOSession : LfFormsSession
    {
         public LfFormsSSOSession()
            : base()
        {
        }

        public LfFormsSSOSession(cf_users user, string authCode = "") : base(authCode)
        {
            this.Sid = user.sid;
            this.FullName = user.username;
            this.UserId = user.user_id;
            this.TenantId = 0;
            this.LastAuthDate = System.DateTime.UtcNow;
            // The lookup uses the username copied from the row passed in. If no active user has
            // that name, the constructor throws after the fields have already been set.
            cf_users found = cf_users.GetActiveUser(FormsAppContext.Current, this.FullName);
            if (found == null)
            {
                throw new AuthenticationException();
            }
           
        }

        public override List<string> GetAllGroupSids()
        {
            ObnevioIdentity ident = System.Web.HttpContext.Current.User.Identity as ObnevioIdentity;
            if (ident == null)
            {
                return null;
            }
            SSOGroupMembershipProvider provider = new SSOGroupMembershipProvider(ident);
            return provider.GetAllGroupSids("");
            
        }

        public override IGroupMembershipContext GetGroupMembership()
        {
            ObnevioIdentity ident = System.Web.HttpContext.Current.User.Identity as ObnevioIdentity;
            if (ident != null)
            {
                SSOGroupMembershipProvider provider = new SSOGroupMembershipProvider(ident);
                return provider;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Wraps one identity and exposes the values of its group claims as group SIDs.
        /// </summary>
        private class SSOGroupMembershipProvider : IGroupMembershipContext
        {
            private ObnevioIdentity currentIdentity;
            public SSOGroupMembershipProvider(ObnevioIdentity identity)
            {
                this.currentIdentity = identity;
            }

            public List<string> GetAllGroupSids(string name)
            {
                if (currentIdentity.Claims == null)
                {
                    return null;
                }
                // Only claims of the group claim type are used. Each value must contain a ';', and
                // only the text before the first one is kept, so "abc;xyz" becomes "abc". For a
                // value without ';', IndexOf returns -1 and Substring throws.
                List<Claim> allgfoupClaims = currentIdentity.Claims.Where(claim => claim.Type == "http://obnevio.com/identity/claims/groups").ToList();
                List<string> allGroups = allgfoupClaims.Select(claim => claim.Value.Substring(0, claim.Value.IndexOf(';'))).ToList();

                return allGroups;
            }

            public void Dispose()
            {
            }
        }
    }
}
