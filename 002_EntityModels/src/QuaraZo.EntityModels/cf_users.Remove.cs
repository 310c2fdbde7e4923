using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_users
    {
        /// <summary>
        /// Removes the user (saved with the next commit) with what only it holds: its role assignments, its tenant
        /// mappings and its group memberships (a team membership, which the team's history keeps, stops the removal). Its snapshots stay (the history names them), no
        /// longer tied to the user.
        /// </summary>
        public void Remove(IEntityContext appContext)
        {
            var db = appContext.GetPersistenceContext();
            int userId = this.user_id;
            db.cf_users_in_role.RemoveRange(db.cf_users_in_role.Where(ur => ur.user_id == userId).ToList());
            db.cf_tenant_user_mapping.RemoveRange(db.cf_tenant_user_mapping.Where(m => m.user_id == userId).ToList());
            foreach (var snapshot in db.cf_user_snapshot.Where(s => s.user_id == userId).ToList())
            {
                snapshot.user_id = null;
                snapshot.cf_users = null;
            }
            this.cf_usergroups.Clear();
            db.cf_users.Remove(this);
        }
    }
}
