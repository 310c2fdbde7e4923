/*
 * Stores a draft listing mode and, unless that mode is NONE, the comma-separated draft field list.
 * The inherited selector splits that list and matches it against DraftDC data member names.
 */
using QuaraZo.EntityModels;
using System;
using System.Web;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    /// <summary>
    /// Used by UserDC specifically to determine fields in DraftDC
    /// </summary>
    public class DraftQueryParameters : DCFieldsSelectorBase, IDraftQueryParameters
    {
        private DraftListingMode _DraftMode;

        private string[] _Empty = new string[] { };

        public DraftListingMode DraftPopulationMode
        {
            get
            {
                return _DraftMode;
            }
        }

        private DraftQueryParameters() { }

        public DraftQueryParameters(string draftMode, string draft_fields)
            : this()
        {
            Initialize(draftMode, draft_fields);
        }

        public void Initialize(string draftMode, string draft_fields)
        {
            // If draftMode fails to parse, TryParse leaves _DraftMode at the enum's zero value.
            Enum.TryParse(draftMode, true, out _DraftMode);
            // When the mode is NONE, _FieldArrayStr stays null, so IsSelected returns false for
            // every field unless a list is passed in explicitly.
            if (_DraftMode != DraftListingMode.NONE)
            {
                _FieldArrayStr = draft_fields;
            }
        }

    }
}
