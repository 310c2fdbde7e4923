/*
 * Parses the user listing options and builds the nested draft options in the same call, so one
 * object carries both the user and the draft field selections.
 */
using QuaraZo.EntityModels;
using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial class UserQueryParameters : DCFieldsSelectorBase, IUserQueryParameters
    {
        private UserListingMode _UserMode;
        private IDraftQueryParameters _DraftQueryParameters;
        private DraftListingMode _DraftMode;

        public UserListingMode UserPopulationMode
        {
            get
            {
                return _UserMode;
            }
        }

        public IDraftQueryParameters DraftQueryParameters
        {
            get
            {
                return _DraftQueryParameters;
            }
        }

        public DraftListingMode DraftMode
        {
            get
            {
                return _DraftMode;
            }
        }

        public UserQueryParameters(string mode, string user_fields, string draftMode, string draft_fields)
        {
            Initialize(mode, user_fields, draftMode, draft_fields);
        }

        public void Initialize(string mode, string user_fields, string draftMode, string draft_fields)
        {
            // A mode that fails to parse yields the enum's zero value.
            Enum.TryParse(mode, true, out _UserMode);
            // Unlike the draft case, the field list is kept whatever the mode is. For example,
            // "id,email" later splits into two names, while "all" on its own selects every member.
            _FieldArrayStr = user_fields;

            Enum.TryParse(draftMode, true, out _DraftMode);
            // The draft mode string is parsed again inside DraftQueryParameters, so DraftMode and
            // DraftQueryParameters.DraftPopulationMode agree.
            _DraftQueryParameters = new DraftQueryParameters(draftMode, draft_fields);

        }
    }
}
