/*
 * Turns the requested volume mode text into a VolumeListingMode. The requested volume fields are
 * kept only when the resulting mode is not None.
 */
using System;

namespace QuaraZo.SharedServices.QueryServices.QueryParameters
{
    public enum VolumeListingMode
    {
        ALL = -1,
        None = 0
    }

    public interface IVolumeQueryParameters : IApiQueryParameters
    {
        VolumeListingMode VolumeListingMode { get; }
    }

    /// <summary>
    /// Volume mode and field selection of a volume query.
    /// </summary>
    public class VolumeQueryParameters : DCFieldsSelectorBase, IVolumeQueryParameters
    {
        private VolumeListingMode _VolumeMode;

        public VolumeListingMode VolumeListingMode
        {
            get
            {
                return _VolumeMode;
            }
        }

        public VolumeQueryParameters(string volumeMode, string volume_fields)
        {
            // The parse ignores case, so "all", "ALL" or "-1" all give ALL. A null or unrecognized
            // value fails and leaves the default, None, and then the field list is not kept.
            Enum.TryParse(volumeMode, true, out _VolumeMode);
            if (_VolumeMode != VolumeListingMode.None)
            {
                _FieldArrayStr = volume_fields;
            }
        }
    }
}
