using System.Collections.Generic;
using Obnevio.AuditTrail.Models;

namespace Forms.Auditing.Model
{
    /// <summary>Which tasks a team's members see (the values of the team's settings).</summary>
    public enum AuditTaskVisibility
    {
        None = 0,
        AdminHideTasks = 1,
        HideUninvolvedTasks = 2,
        AdminHideTasksAndHideUninvolvedTasks = 3
    }

    /// <summary>A team member's security roles, in the order of AuditTeamHelper's list of role combinations.</summary>
    public enum AuditSecurityRoles
    {
        Admin,
        Manager,
        Member,
        AdminManager,
        AdminMember,
        ManagerMember,
        AdminManagerMember
    }

    /// <summary>Whether a team member is a user or a group (the team_member type and the account type).</summary>
    public enum AuditMemberType
    {
        User = 0,
        Group = 1
    }

    /// <summary>A team: its id, name, description, task visibility, and (for whole-team events) its members and roles.</summary>
    public class AuditTeamModel
    {
        public AuditTeamModel()
        {
        }

        public AuditTeamModel(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public AuditTeamModel(int id, string name, string description, AuditTaskVisibility taskVisibility) : this(id, name)
        {
            Description = description;
            TaskVisibility = taskVisibility;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public AuditTaskVisibility? TaskVisibility { get; set; }
        public List<AuditTeamMemberModel> AuditTeamMemberModels { get; set; }
        public List<AuditTeamRoleModel> AuditTeamRoleModels { get; set; }
    }

    /// <summary>A member of a team: the account, its security roles and team roles, and what changed for it.</summary>
    public class AuditTeamMemberModel
    {
        public AuditTeamMemberModel(string name, string sid, AuditMemberType memberType)
        {
            Name = name;
            Sid = sid;
            MemberType = memberType;
        }

        public AuditTeamMemberModel(string name, string displayName, string sid, int id, int userGroupId, AuditMemberType memberType, AuditSecurityRoles? securityRoles, string roles)
            : this(name, sid, memberType)
        {
            DisplayName = displayName;
            Id = id;
            UserGroupId = userGroupId;
            SecurityRoles = securityRoles;
            Roles = roles;
        }

        /// <summary>The team_member row.</summary>
        public int Id { get; set; }
        /// <summary>The user or group.</summary>
        public int UserGroupId { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Sid { get; set; }
        public AuditMemberType MemberType { get; set; }
        public AuditSecurityRoles? SecurityRoles { get; set; }
        /// <summary>The names of the member's team roles.</summary>
        public string Roles { get; set; }
        public AuditTeamMemberChanges TeamMemberChanges { get; set; }
    }

    /// <summary>How a team member's security roles and team roles changed.</summary>
    public class AuditTeamMemberChanges
    {
        public AuditTeamMemberChanges()
        {
        }

        public AuditTeamMemberChanges(Change<AuditSecurityRoles?> securityRolesChanges, Change<string> rolesChanges)
        {
            SecurityRolesChanges = securityRolesChanges;
            RolesChanges = rolesChanges;
        }

        public Change<AuditSecurityRoles?> SecurityRolesChanges { get; set; }
        public Change<string> RolesChanges { get; set; }
    }

    /// <summary>A team role: its id, name and description.</summary>
    public class AuditTeamRoleModel
    {
        public AuditTeamRoleModel()
        {
        }

        public AuditTeamRoleModel(int id, string roleName, string description)
        {
            Id = id;
            RoleName = roleName;
            Description = description;
        }

        public int Id { get; set; }
        public string RoleName { get; set; }
        public string Description { get; set; }
    }

    /// <summary>How a team role's name and description changed.</summary>
    public class AuditTeamRoleChanges
    {
        public AuditTeamRoleChanges(Change<string> roleNameChanges, Change<string> descriptionChanges)
        {
            RoleNameChanges = roleNameChanges;
            DescriptionChanges = descriptionChanges;
        }

        public Change<string> RoleNameChanges { get; set; }
        public Change<string> DescriptionChanges { get; set; }
    }
}
