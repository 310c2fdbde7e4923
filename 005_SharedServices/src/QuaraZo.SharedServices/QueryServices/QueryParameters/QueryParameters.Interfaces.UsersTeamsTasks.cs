using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial interface IUserQueryParameters
    {
        /// <summary>Which teams of each user to list (none, those the user manages, those the user belongs to, all).</summary>
        TeamListingMode TeamMode { get; set; }
        ITeamQueryParameters TeamQueryParameters { get; }
        TotalCountListingMode TotalCountPopulationMode { get; }

        /// <summary>Narrows the selected fields to those any signed-in user may see of another user.</summary>
        void SetLimitedRights();
    }

    public interface ITeamQueryParameters : IApiQueryParameters
    {
        IUserQueryParameters GetUserQueryParameters();
        ITeamMemberQueryParameters GetTeamMemberQueryParameters();
        ITeamRoleQueryParameters GetTeamRoleQueryParameters();
    }

    public partial interface IWorkerResumeQueryParameters
    {
        /// <summary>Sid of the task owner to filter by ("none": tasks nobody owns).</summary>
        string Owner { get; }
        /// <summary>Sid of the user the tasks wait on for approval.</summary>
        string Approval { get; }
        BPOfflineFilter BPOfflineFilter { get; }
        string TeamFields { get; }

        /// <summary>Puts <paramref name="sid"/> in place of "self" in the owner and approval filters.</summary>
        void ReplaceSelfWithSID(string sid);
    }

    /// <summary>
    /// Online and Offline share values with ONLYAUTOOFFLINE and NOTAUTOOFFLINE. Parsing either name
    /// gives the same value, but turning the value back into a string may give either name.
    /// </summary>
    public enum BPOfflineFilter
    {
        /// <summary>
        /// ALL is 0, the enum's default, so an unset filter lists every business process.
        /// </summary>
        ALL = 0,
        ONLYAUTOOFFLINE = 1,
        NOTAUTOOFFLINE = 2,
        Online = ONLYAUTOOFFLINE,   // the names BusinessProcessServices filters by
        Offline = NOTAUTOOFFLINE
    }
}
