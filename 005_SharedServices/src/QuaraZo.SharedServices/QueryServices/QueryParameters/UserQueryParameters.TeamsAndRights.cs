using System;
using System.Linq;
using QuaraZo.EntityModels.Repositories;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial class UserQueryParameters
    {
        /// <summary>Fields of a user that any signed-in user may see.</summary>
        private static readonly string[] LimitedFields = new[] { "id", "sid", "fullName", "displayName", "userType", "isActivated" };

        private ITeamQueryParameters _TeamQueryParameters;
        private TotalCountListingMode _TotalCountMode;

        public TeamListingMode TeamMode { get; set; }

        /// <summary>Fields of the teams of each user; when the parameters were not given team fields (the users
        /// listed inside a team), the teams are named by their id and name only.</summary>
        public ITeamQueryParameters TeamQueryParameters
        {
            get
            {
                // Only the constructor below sets this field. Other construction paths reach this
                // default, which names each team by id and name only.
                return _TeamQueryParameters ?? (_TeamQueryParameters = new TeamQueryParameters("id,name", "", "", ""));
            }
        }

        public TotalCountListingMode TotalCountPopulationMode
        {
            get
            {
                return _TotalCountMode;
            }
        }

        UserListingMode IUserQueryParameters.UserPopulationMode
        {
            get { return _UserMode; }
            set { _UserMode = value; }
        }

        DraftListingMode IUserQueryParameters.DraftMode
        {
            get { return _DraftMode; }
            set { _DraftMode = value; }
        }

        /// <param name="teamMode">"none", "manager" (the teams the user manages), "participant" (the teams the user belongs to) or "all".</param>
        /// <param name="workerResumeMode">The task counts of a user are chosen through <paramref name="user_fields"/>; kept for the callers' signature.</param>
        public UserQueryParameters(string mode, string user_fields, string draftMode, string draft_fields, string teamMode, string team_fields, string workerResumeMode, string workerResume_fields, string totalCountMode)
            : this(mode, user_fields, draftMode, draft_fields)
        {
            // "manager" and "participant" are the API's words for ADMIN and MEMBER. Any other text
            // is parsed against the enum's names, and null or unknown text gives the enum's zero
            // value.
            switch ((teamMode ?? "").ToLowerInvariant())
            {
                case "manager":
                    TeamMode = TeamListingMode.ADMIN;
                    break;
                case "participant":
                    TeamMode = TeamListingMode.MEMBER;
                    break;
                default:
                    TeamListingMode listingMode;
                    Enum.TryParse(teamMode, true, out listingMode);
                    TeamMode = listingMode;
                    break;
            }
            // This is set even when the team mode is none, so callers of this constructor never
            // get the id-and-name default.
            _TeamQueryParameters = new TeamQueryParameters(team_fields, "", "", "");
            // A null or unknown text leaves the enum's default value.
            Enum.TryParse(totalCountMode, true, out _TotalCountMode);
        }

        /// <summary>
        /// This cuts the user fields down to LimitedFields and turns drafts and teams off. When no
        /// field array is set, it returns before that step, and the draft and team modes stay as
        /// they were.
        /// </summary>
        public void SetLimitedRights()
        {
            var fields = _FieldArrayToPopulate;
            if (fields == null)
            {
                return;
            }
            // A lone "all", in any case, becomes exactly LimitedFields.
            if (fields.Length == 1 && string.Compare(fields[0], "all", true) == 0)
            {
                _FieldArrayToPopulate = LimitedFields;
            }
            else
            {
                // Intersect keeps the caller's order, drops duplicates and compares
                // case-sensitively. Example: "email,fullName,id" gives fullName, id.
                _FieldArrayToPopulate = fields.Intersect(LimitedFields).ToArray();
            }
            _DraftMode = DraftListingMode.NONE;
            TeamMode = TeamListingMode.NONE;
        }
    }
}
