/*
 * Represents a signed-in participant whose identity comes from the local user table and is checked
 * by password. LogIn finds an active user by name, verifies the password against the stored salt
 * and hash, resolves which tenant the session belongs to, then fills the session fields inherited
 * from LfFormsSession and records the sign-in time in UTC. The group and attribute members return
 * empty results or null, so a participant session carries no group memberships or user attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraZo;
using QuaraZo.EntityModels;
using QuaraZo.CommonUtils;

namespace E_Forms.Infrastructure.Security
{
    /// <summary>
    /// this class hold all the information about the logged in individuals
    /// </summary>
    internal class LfFormsParticipantSession : LfFormsSession
    {
        public LfFormsParticipantSession()
            : base()
        {
        }

        /// <summary>
        /// Builds a session directly from a user row. The tenant comes from the caller instead of
        /// from the user's mappings, and no password is checked.
        /// </summary>
        public LfFormsParticipantSession(cf_users user, int tenantId, string authCode = "")
            : base(authCode)

        {
            Sid = user.sid;
            FullName = user.username;
            UserId = user.user_id;
            TenantId = tenantId;
        }


        public override List<string> GetAllGroupSids()
        {
            return new List<string>();
        }

        public override IGroupMembershipContext GetGroupMembership()
        {
            return null; ;
        }

        public override void SetUserAttribute(string attriName, string attriValue)
        {
           
        }

        public override string GetUserAttribute(string attriName)
        {
            return String.Empty;
        }

        public override void LogIn(string userName, string password, string tenantName)
        {
            cf_users user = cf_users.GetActiveUser(FormsAppContext.Current, userName);
            if (user == null)
            {
                // An unknown user and a wrong password raise the same exception, so the caller
                // cannot tell the two cases apart.
                throw new AuthenticationException();
            }
            bool isVerified = LFEncryptionProvider.PasswordBasedVerify(password, user.salt, user.password);
            if (!isVerified)
            {
                throw new AuthenticationException();
            }

            //<Commments>
            //password is correct. ready to create and verify httpontext.current.user
            //but first, make sure we are dealing with the correct tenant
            //</Comments>
            bool tenantFound = false;
            Int32 tenantId = 0;
            // A named tenant is matched case-insensitively against the user's mappings. A name
            // that matches none of them does not fail here; it falls through to the fallback
            // below.
            if (!String.IsNullOrEmpty(tenantName))
            {
                cf_tenant_user_mapping correctTenant =
                    user.cf_tenant_user_mapping.FirstOrDefault(t => String.Compare(t.cf_tenants.name, tenantName, true) == 0);
                if (correctTenant != null)
                {
                    tenantFound = true;
                    tenantId = correctTenant.tenant_id;
                }
            }

            // With no mappings the tenant id stays 0, and with exactly one mapping that tenant is
            // used. With two or more, the caller must choose, so the exception carries every
            // mapped tenant name. For example, mappings A and B with tenantName "C" reach this
            // point and throw, listing A and B.
            if (!tenantFound)
            {
                List<cf_tenant_user_mapping> allTenants = user.cf_tenant_user_mapping.ToList();
                if (allTenants.Count == 0)
                {
                    tenantId = 0;
                }
                else if (allTenants.Count == 1)
                {
                    tenantId = allTenants[0].tenant_id;
                }
                else
                {
                    throw new TenantRequiredException(allTenants.Select(t => t.cf_tenants.name));
                }
            }

            FullName = user.username;
            Sid = user.sid;
            UserId = user.user_id;
            TenantId = tenantId;
            // An existing authentication code is kept, so signing in again on the same session
            // leaves the code unchanged. Only an empty code is replaced by a new GUID.
            if (String.IsNullOrEmpty(AuthenticationCode))
            {
                AuthenticationCode = Guid.NewGuid().ToString();
            }
            LastAuthDate = DateTime.UtcNow;
        }

        public override List<string> GetAllUsersOfGroup(string group)
        {
            return new List<string>();
        }
    }
}
