/*
 * Reads a process's stage mode from the request text and keeps the stage fields only when that
 * mode is not NONE; both the mode and the fields are set once, in the constructor.
 */
using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public enum StageListingMode
    {
        ALL = -1,
        NONE = 0
    }

    public interface IMilestoneQueryParameters : IApiQueryParameters
    {
        StageListingMode StagePopulationMode { get; }
    }

    /// <summary>
    /// Stage mode and field selection of the milestones (stages) of a process.
    /// </summary>
    public class MilestoneQueryParameters : DCFieldsSelectorBase, IMilestoneQueryParameters
    {
        private StageListingMode _StageMode;

        public StageListingMode StagePopulationMode
        {
            get
            {
                return _StageMode;
            }
        }

        public MilestoneQueryParameters(string stageMode, string stage_fields)
        {
            // Matching ignores case, so "all" gives ALL; a null, empty or unknown mode fails the
            // parse and leaves NONE (0), so stage_fields is dropped.
            Enum.TryParse(stageMode, true, out _StageMode);
            if (_StageMode != StageListingMode.NONE)
            {
                _FieldArrayStr = stage_fields;
            }
        }
    }
}
