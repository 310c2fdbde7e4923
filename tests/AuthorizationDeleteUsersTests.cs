/*
 * Seeds an inactive user that has a role mapping and a snapshot, plus an active user, and passes
 * both ids to AuthorizationViewModel.DeleteFormsUsers. A fresh context then checks that the model
 * reports success and that only the inactive user and its role mapping are gone. The snapshot must
 * stay, with its user_id cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using E_Forms.Models.ViewModels;
using QuaraZo.CommonUtils;
using QuaraZo.EntityModels;
using Xunit;

namespace Tests
{
    public class AuthorizationDeleteUsersTests
    {
        [Fact]
        public void OnlyInactiveUsersAreDeletedWithTheirRolesWhileTheirSnapshotsStay()
        {
            string tag = Guid.NewGuid().ToString("N").Substring(0, 8);
            // Rows are seeded through the application's current context and committed before the
            // model is built.
            var db = E_Forms.Infrastructure.FormsAppContext.Current.GetPersistenceContext();
            var role = db.cf_roles.Add(new cf_roles { role_name = "Submitter", lowered_role_name = "submitter", role_type = "b" });
            var inactive = db.cf_users.Add(new cf_users { username = "gone" + tag, sid = "S-1-8-" + tag, is_activated = 0 });
            var active = db.cf_users.Add(new cf_users { username = "kept" + tag, sid = "S-1-9-" + tag, is_activated = 1 });
            db.cf_users_in_role.Add(new cf_users_in_role { cf_users = inactive, cf_roles = role, bizprocess_applied = 5, date_updated = DateTime.UtcNow });
            var snapshot = db.cf_user_snapshot.Add(new cf_user_snapshot { cf_users = inactive, username = inactive.username, sid = inactive.sid });
            E_Forms.Infrastructure.FormsAppContext.Current.Commit();

            var model = new AuthorizationViewModel(-1);
            // The active user is in the list too. The model should still succeed while leaving
            // that user in place.
            model.DeleteFormsUsers(new List<AccountIdentity> { new AccountIdentity { Id = inactive.user_id }, new AccountIdentity { Id = active.user_id } }, -2);

            // A new context reads what was saved, not entities still cached by the seeding
            // context.
            var check = new TestAppContext().GetPersistenceContext();
            Assert.Equal(ModelStatus.Succeeded, model.Status);
            Assert.False(check.cf_users.Any(u => u.user_id == inactive.user_id));
            Assert.True(check.cf_users.Any(u => u.user_id == active.user_id));
            Assert.False(check.cf_users_in_role.Any(ur => ur.user_id == inactive.user_id));
            // The snapshot row outlives the user, but its link to the deleted user is set to null.
            Assert.Null(check.cf_user_snapshot.Single(s => s.id == snapshot.id).user_id);
        }
    }
}
