/*
 * Turns the request's lane mode into a SwimmingLaneListingMode and keeps the lane fields only when
 * that mode is not None; both are set once, in the constructor.
 */
using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public enum SwimmingLaneListingMode
    {
        ALL = -1,
        None = 0
    }

    public interface ISwimmingLaneQueryParameters : IApiQueryParameters
    {
        SwimmingLaneListingMode SwimmingLanePopulationMode { get; }
    }

    /// <summary>
    /// Lane mode and field selection of the swimming lanes of a process.
    /// </summary>
    public class SwimmingLaneQueryParameters : DCFieldsSelectorBase, ISwimmingLaneQueryParameters
    {
        private SwimmingLaneListingMode _LaneMode;

        public SwimmingLaneListingMode SwimmingLanePopulationMode
        {
            get
            {
                return _LaneMode;
            }
        }

        public SwimmingLaneQueryParameters(string laneMode, string lane_fields)
        {
            Enum.TryParse(laneMode, true, out _LaneMode);
            // None is 0, the value a failed TryParse leaves, so a missing or unknown mode drops
            // lane_fields.
            if (_LaneMode != SwimmingLaneListingMode.None)
            {
                _FieldArrayStr = lane_fields;
            }
        }
    }
}
