using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    /// <summary>What of the archived tasks to list: all or none, and which of their fields.</summary>
    public class WorkerResumeArchiveQueryParameters : DCFieldsSelectorBase, IApiQueryParameters
    {
        private WorkerResumeListingMode _ArchiveMode;

        public WorkerResumeListingMode WorkerResumeListingMode
        {
            get { return _ArchiveMode; }
        }

        public WorkerResumeArchiveQueryParameters(string archiveMode, string archive_fields)
        {
            Enum.TryParse(archiveMode, ignoreCase: true, result: out _ArchiveMode);
            if (_ArchiveMode != WorkerResumeListingMode.NONE)
            {
                _FieldArrayStr = archive_fields;
            }
        }
    }
}
