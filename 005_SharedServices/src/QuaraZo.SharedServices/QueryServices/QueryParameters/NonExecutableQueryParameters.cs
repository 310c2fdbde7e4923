/*
 * Reads the listing mode of a process's non-executable objects and takes their field selection
 * only when that mode is not NONE; both are set once, in the constructor.
 */
using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public enum NonExecutableListingMode
    {
        ALL = -1,
        NONE = 0
    }

    public interface INonExecutableQueryParameters : IApiQueryParameters
    {
        NonExecutableListingMode NonExecutablePopulationMode { get; }
    }

    /// <summary>
    /// Mode and field selection of the non-executable objects of a process (annotations, groups).
    /// </summary>
    public class NonExecutableQueryParameters : DCFieldsSelectorBase, INonExecutableQueryParameters
    {
        private NonExecutableListingMode _NonExecutableMode;

        public NonExecutableListingMode NonExecutablePopulationMode
        {
            get
            {
                return _NonExecutableMode;
            }
        }

        public NonExecutableQueryParameters(string nonExecutableMode, string non_executable_fields)
        {
            // A failed parse (null, empty or unknown text) leaves the default 0, which is NONE, so
            // non_executable_fields is then ignored; "ALL" matches in any case.
            Enum.TryParse(nonExecutableMode, true, out _NonExecutableMode);
            if (_NonExecutableMode != NonExecutableListingMode.NONE)
            {
                _FieldArrayStr = non_executable_fields;
            }
        }
    }
}
