/*
 * Same pattern for submissions: Initialize parses the listing mode case-insensitively and keeps
 * the submission field list only when that mode is not NONE.
 */
using System;
using QuaraZo.EntityModels;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public partial class SubmissionQueryParameters : DCFieldsSelectorBase, ISubmissionQueryParameters, IApiQueryParameters
    {
        private string[] _Empty = new string[] { };

        private SubmissionListingMode _SubmissionMode;

        private SubmissionQueryParameters()
        {
        }

        public SubmissionListingMode SubmissionPopulationMode
        {
            get { return _SubmissionMode; }
        }

        public SubmissionQueryParameters(string submissionMode, string submission_fields)
            : this()
        {
            this.Initialize(submissionMode, submission_fields);
        }

        /// <summary>
        /// Public, so it can run again on an existing object; a later call whose mode is NONE
        /// leaves the field list from an earlier call in place.
        /// </summary>
        public void Initialize(string submissionMode, string submission_fields)
        {
            Enum.TryParse(submissionMode, ignoreCase: true, result: out _SubmissionMode);

            if (_SubmissionMode != SubmissionListingMode.NONE)
            {
                _FieldArrayStr = submission_fields;
            }
        }
    }
}
