namespace E_Forms.WebApi.Version1.QueryServices
{
    using QuaraZo.Api.DataContract.Repository;

    /// <summary>
    /// An interface to describe Repository Profile Everything Services.
    /// </summary>
    public interface ILfProfileEverythingServices
    {
        /// <summary>
        /// Gets the information from profile. May include metadata depending on element select.
        /// </summary>
        /// <param name="profileId">The profile id.</param>
        /// <param name="bpId">The bp identifier.</param>
        /// <param name="profileType">The type</param>
        /// <param name="elementSelect">The element select.</param>
        LfProfileEverythingDC GetEverything(
            int profileId,
            int bpId,
            LfProfileType profileType,
            string elementSelect);

        /// <summary>
        /// Overload for a profile already in hand, with no lookup by id, business process and type.
        /// elementSelect has the same role as in the other overload.
        /// </summary>
        LfProfileEverythingDC GetEverything(LfProfileDC profile, string elementSelect);
    }
}
