using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_users_in_role
    {
        /// <summary>Whether the user has a role on the business process.</summary>
        public static bool UserHasRoleForProcess(IEntityContext appContext, int bpId, int userId)
        {
            return appContext.GetPersistenceContext().cf_users_in_role.Any(r => r.bizprocess_applied == bpId && r.user_id == userId && r.role_id != 0);
        }
    }
}
