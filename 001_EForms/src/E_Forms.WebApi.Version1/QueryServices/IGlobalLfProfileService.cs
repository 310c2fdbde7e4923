namespace E_Forms.WebApi.Version1.QueryServices
{
    using QuaraZo.Api.DataContract.Repository;
    using QuaraZo.EntityModels;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Collections.Generic;
    using System.Linq.Expressions;

    /// <summary>
    /// An interface to describe global profile services
    /// </summary>
    public interface IGlobalLfProfileService
    {
        /// <summary>
        /// Gets all global profiles.
        /// </summary>
        /// <returns>A list of profiles</returns>
        GlobalLfProfileDCList GetAll();

        /// <summary>
        /// Gets the profile.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <returns>The profile</returns>
        GlobalLfProfileDC Get(int id);

        /// <summary>
        /// Gets the business processes that has bound this global profile.
        /// </summary>
        /// <param name="id">The profile identifier.</param>
        /// <param name="bpIds">The limited business identifiers that the caller has permission to view</param>
        /// <returns>The map from business process to status</returns>
        Dictionary<int, string> GetUsingBpData(int id, HashSet<int> bpIds);
        
        /// <summary>
        /// Converts from entity model to data contract. Use for testing purposes.
        /// </summary>
        /// <param name="profile">The profile.</param>
        /// <returns>The data contract</returns>
        GlobalLfProfileDC ConvertToProfileDataContract(global_lfrepo_profiles profile);

        /// <summary>
        /// Creates a profile.
        /// </summary>
        /// <param name="profileDC">The profile data contract to create.</param>
        /// <returns>The added profile</returns>
        GlobalLfProfileDC CreateOrUpdateProfile(GlobalLfProfileDC profileDC);

        /// <summary>
        /// Deletes the profile.
        /// </summary>
        /// <param name="id">The profile id to delete.</param>
        void DeleteProfile(int id);

        /// <summary>
        /// Removes the business processes from the global profile.
        /// </summary>
        /// <param name="profileId">The profile identifier.</param>
        /// <param name="bpIds">The business process identifiers.</param>
        void RemoveProcesses(int profileId, List<int> bpIds);

        /// <summary>
        /// Resets the global profile for the next automatic attempt.
        /// </summary>
        /// <param name="profileId">The profile identifier.</param>
        void ResetGlobalProfileForAutoRetry(int profileId);
    }
}
