using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_usergroups
    {
        /// <summary>
        /// Removes the group (saved with the next commit) with what only it holds: its role assignments, its tenant
        /// mappings and its members' memberships of it.
        /// </summary>
        public void Remove(IEntityContext appContext)
        {
            var db = appContext.GetPersistenceContext();
            int groupId = this.group_id;
            db.cf_usergroups_in_role.RemoveRange(db.cf_usergroups_in_role.Where(gr => gr.group_id == groupId).ToList());
            db.cf_tenant_group_mapping.RemoveRange(db.cf_tenant_group_mapping.Where(m => m.group_id == groupId).ToList());
            this.cf_users.Clear();
            db.cf_usergroups.Remove(this);
        }
    }
}
