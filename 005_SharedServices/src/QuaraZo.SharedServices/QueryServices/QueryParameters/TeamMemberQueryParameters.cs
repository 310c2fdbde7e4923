namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public interface ITeamMemberQueryParameters : IApiQueryParameters
    {
    }

    public interface ITeamRoleQueryParameters : IApiQueryParameters
    {
    }

    /// <summary>
    /// Field selection of the members of a team.
    /// </summary>
    public class TeamMemberQueryParameters : DCFieldsSelectorBase, ITeamMemberQueryParameters
    {
        public TeamMemberQueryParameters(string member_fields)
        {
            _FieldArrayStr = member_fields;
        }
    }

    /// <summary>
    /// Field selection of the roles of a team.
    /// </summary>
    public class TeamRoleQueryParameters : DCFieldsSelectorBase, ITeamRoleQueryParameters
    {
        public TeamRoleQueryParameters(string role_fields)
        {
            _FieldArrayStr = role_fields;
        }
    }
}
