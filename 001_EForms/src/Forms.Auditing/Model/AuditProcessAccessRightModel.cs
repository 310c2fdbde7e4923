using System.Linq;
using E_Forms.Infrastructure;

namespace Forms.Auditing.Model
{
    /// <summary>Who may open the starting form of a business process: anyone (public) or only the users with a right on it.</summary>
    public enum AuditStartingFormAccessType
    {
        Public,
        Authenticated
    }

    /// <summary>Whether the action history is hidden from whoever started an instance.</summary>
    public enum AuditHideActionHistoryViewingStartEvent
    {
        False,
        True
    }

    /// <summary>Whether the action history is hidden from the participants of the user tasks.</summary>
    public enum AuditHideActionHistoryViewingUserTask
    {
        False,
        True
    }

    /// <summary>The access right settings of a business process, before or after a change (only the changed one is set).</summary>
    public class AuditProcessAccessRightModel
    {
        public AuditStartingFormAccessType? StartingFormAccessType { get; set; }
        public AuditHideActionHistoryViewingStartEvent? HideActionHistoryViewingStartEvent { get; set; }
        public AuditHideActionHistoryViewingUserTask? HideActionHistoryViewingUserTask { get; set; }
    }

    /// <summary>The roles on a business process (cf_roles of role type "b") that an access right gives.</summary>
    public enum AuditRoleType
    {
        Submitter,
        DataAdmin,
        Admin
    }

    public static class AuditRoleTypeHelper
    {
        /// <summary>The business process role of the cf_roles row <paramref name="roleId"/>; null for none or for a role of another type.</summary>
        public static AuditRoleType? GetAuditRoleType(int? roleId)
        {
            var role = FormsAppContext.Current.GetPersistenceContext().cf_roles.Where(r => r.role_id == roleId && r.role_type == "b").Select(r => r.lowered_role_name).FirstOrDefault();
            switch (role)
            {
                case "admin": return AuditRoleType.Admin;
                case "data admin": return AuditRoleType.DataAdmin;
                case "submitter": return AuditRoleType.Submitter;
                default: return null;
            }
        }
    }
}
