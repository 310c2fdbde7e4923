namespace QuaraZo.EntityModels
{
    using System;

    /// <summary>
    /// What a team member may administer in the team (column team_member.admin_rights). Several names stand
    /// for one right where versions of the code name it differently.
    /// </summary>
    [Flags]
    public enum TeamAdminRights
    {
        None = 0,
        ManageTeamMembers = 1,
        ManageMembership = ManageTeamMembers,
        ChangeMemberUsers = ManageTeamMembers,
        ManageTeamMembershipAdministrator = 2,
        ManageRoles = 4,
        ModifyRole = ManageRoles,
        CreateRoles = 8,
        CreateRole = CreateRoles,
        ManageUserRolesAssignment = 16,
        AssignRole = ManageUserRolesAssignment,
        ViewTask = 32,
        AssignTask = 64,
        CAN_REASSIGN_TASKS = AssignTask,
        ModifyTaskProperty = 128,
        CAN_MANAGE_CLAIMED_TASKS = 256,
        ModifyTeamSettings = 512,
        EditIndividualSettings = ModifyTeamSettings,
        Administrator = ManageTeamMembers | ManageRoles | CreateRoles | ManageUserRolesAssignment | ViewTask | AssignTask | ModifyTaskProperty | CAN_MANAGE_CLAIMED_TASKS | ModifyTeamSettings,
        Admin = Administrator,
        ADMIN_TEAM = Administrator,
        All = Administrator | ManageTeamMembershipAdministrator
    }

    /// <summary>
    /// What a team member may do as a member (column team_member.member_rights).
    /// </summary>
    [Flags]
    public enum TeamMemberRights
    {
        None = 0,
        PerformTask = 1,
        Member = PerformTask,
        ClaimTasksForSelfAssignment = 2,
        CAN_CLAIM_ASSIGNMENTS = ClaimTasksForSelfAssignment,
        ViewAllContributions = 4,
        MayApprove = 8,
        Manager = PerformTask | ClaimTasksForSelfAssignment | ViewAllContributions | MayApprove,
        MANAGER = Manager,
        IsManager = Manager
    }

    /// <summary>
    /// The team's settings (column team.settings).
    /// </summary>
    [Flags]
    public enum TeamSettings
    {
        None = 0,
        AdminHideTasks = 1,
        HideUninvolvedTasks = 2,
        /// <summary>The team's tasks are open to all its members, and its administrators are approvers of them.</summary>
        SelfRemoval = 4
    }
}
