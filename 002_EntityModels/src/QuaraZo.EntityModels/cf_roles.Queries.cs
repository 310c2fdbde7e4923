using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_roles
    {
        /// <summary>The id of the participants' role.</summary>
        private const int PARTICIPANT_ROLE_ID = 5;

        /// <summary>The role given to participants.</summary>
        public static cf_roles GetParticipantRole(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_roles.FirstOrDefault(r => r.role_id == PARTICIPANT_ROLE_ID);
        }

        /// <summary>The system role 'User', given by default (e.g. to the group Everyone).</summary>
        public static cf_roles GetBasicUserRole(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_roles.FirstOrDefault(r => r.role_type == "s" && r.lowered_role_name == "user");
        }

        /// <summary>The names of the roles on a business process (role type "b").</summary>
        public static string[] GetBusinessProcessRoles(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_roles.Where(r => r.role_type == "b").Select(r => r.role_name).ToArray();
        }

        /// <summary>The names of the system roles (role type "s").</summary>
        public static string[] GetSystemRoles(IEntityContext appContext)
        {
            return appContext.GetPersistenceContext().cf_roles.Where(r => r.role_type == "s").Select(r => r.role_name).ToArray();
        }
    }
}
