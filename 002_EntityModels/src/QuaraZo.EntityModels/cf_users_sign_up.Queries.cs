/*
 * Reads and writes invitation records, keeping the invited e-mail address in the fullname column,
 * so every lookup or deletion by address matches on fullname. Nothing here saves: RegisterNewUser
 * and both DeleteInvitation overloads only stage changes for the caller's commit. The queries go
 * to the database, so they do not find a record added by RegisterNewUser until it is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace QuaraZo.EntityModels
{
    public partial class cf_users_sign_up
    {
        /// <summary>Records an invitation of <paramref name="email"/> to the tenant with the role (the caller commits).</summary>
        public static cf_users_sign_up RegisterNewUser(IEntityContext appContext, string email, string invitationCode, int tenantId, int roleId)
        {
            // invited_time is stamped in UTC when the record is built, not when the caller commits
            // it.
            var signup = new cf_users_sign_up()
            {
                fullname = email,
                invitation_code = invitationCode,
                tenant_id = tenantId,
                role_id = roleId,
                invited_time = DateTime.UtcNow
            };
            appContext.GetPersistenceContext().cf_users_sign_up.Add(signup);
            return signup;
        }

        public static bool ExistSingleUser(IEntityContext appContext, Expression<Func<cf_users_sign_up, bool>> condition)
        {
            // Because the condition is an Expression, Any runs it as part of the database query
            // rather than in memory.
            return appContext.GetPersistenceContext().cf_users_sign_up.Any(condition);
        }

        public static List<cf_users_sign_up> GetRegistrations(IEntityContext appContext, string email)
        {
            // RegisterNewUser does not check for an earlier invitation, so one address can have
            // several records, for example one per tenant; all of them are returned.
            return appContext.GetPersistenceContext().cf_users_sign_up.Where(s => s.fullname == email).ToList();
        }

        public static cf_users_sign_up GetRegistrationById(IEntityContext appContext, int signupId)
        {
            return appContext.GetPersistenceContext().cf_users_sign_up.FirstOrDefault(s => s.signup_id == signupId);
        }

        public static List<cf_users_sign_up> GetTenantRegistrations(IEntityContext appContext, int tenantId)
        {
            return appContext.GetPersistenceContext().cf_users_sign_up.Where(s => s.tenant_id == tenantId).ToList();
        }

        /// <summary>Withdraws the invitation (the caller commits).</summary>
        public static void DeleteInvitation(IEntityContext appContext, int signupId)
        {
            var db = appContext.GetPersistenceContext();
            // A query followed by RemoveRange means an unknown id removes nothing and does not
            // throw.
            db.cf_users_sign_up.RemoveRange(db.cf_users_sign_up.Where(s => s.signup_id == signupId).ToList());
        }

        /// <summary>Withdraws the invitations of <paramref name="email"/> to the tenant (the caller commits).</summary>
        public static void DeleteInvitation(IEntityContext appContext, string email, int tenantId)
        {
            var db = appContext.GetPersistenceContext();
            db.cf_users_sign_up.RemoveRange(db.cf_users_sign_up.Where(s => s.fullname == email && s.tenant_id == tenantId).ToList());
        }
    }
}
