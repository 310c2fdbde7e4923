/*
 * Builds the field selections of a team query: the team's own fields plus three child selections,
 * for members, roles and the members' users, which callers read back through the getters.
 */
namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    /// <summary>
    /// Field selection of a team query: the fields of the teams, of their members, of their roles and of the members' users.
    /// </summary>
    public class TeamQueryParameters : DCFieldsSelectorBase, ITeamQueryParameters
    {
        private readonly IUserQueryParameters _UserQueryParameters;
        private readonly ITeamMemberQueryParameters _TeamMemberQueryParameters;
        private readonly ITeamRoleQueryParameters _TeamRoleQueryParameters;

        public TeamQueryParameters(string team_fields, string member_fields, string role_fields, string user_fields)
        {
            _FieldArrayStr = team_fields;
            _TeamMemberQueryParameters = new TeamMemberQueryParameters(member_fields);
            _TeamRoleQueryParameters = new TeamRoleQueryParameters(role_fields);
            // The users are requested in ALL mode with user_fields and in draft mode NONE; the
            // caller supplies no other input to this selection.
            _UserQueryParameters = new UserQueryParameters(UserListingMode.ALL.ToString(), user_fields, DraftListingMode.NONE.ToString(), "");
        }

        /// <summary>
        /// Each getter returns the same instance that the constructor built, so every caller shares
        /// it.
        /// </summary>
        public IUserQueryParameters GetUserQueryParameters()
        {
            return _UserQueryParameters;
        }

        public ITeamMemberQueryParameters GetTeamMemberQueryParameters()
        {
            return _TeamMemberQueryParameters;
        }

        public ITeamRoleQueryParameters GetTeamRoleQueryParameters()
        {
            return _TeamRoleQueryParameters;
        }
    }
}
