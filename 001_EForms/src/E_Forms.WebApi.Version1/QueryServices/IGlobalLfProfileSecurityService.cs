namespace E_Forms.WebApi.Version1.QueryServices
{
    using QuaraZo.Api.DataContract;
    using QuaraZo.Api.DataContract.Repository;
    using QuaraZo.EntityModels;
    using System.Collections.Generic;

    /// <summary>
    /// An interface to describe methods in global profile security services.
    /// </summary>
    public interface IGlobalLfProfileSecurityService
    {
        /// <summary>
        /// Gets the global profiles.
        /// </summary>
        /// <param name="bpId">The business process identifier.</param>
        /// <returns>A list of profiles</returns>
        List<LfProfileDC> GetGlobalProfiles(int bpId);

        /// <summary>
        /// Checks the global profile security for a user.
        /// </summary>
        /// <param name="bpId">The business process identifier.</param>
        /// <param name="profileId">The profile id.</param>
        /// <returns>Whether the user has permission to access the global profile.</returns>
        bool CheckSecurity(int bpId, int profileId);

        /// <summary>
        /// Gets the global profile security for profile.
        /// </summary>
        /// <param name="profileId">The profile id.</param>
        /// <returns>The accounts</returns>
        GlobalLfProfileSecurityDCList GetAccounts(int profileId);

        /// <summary>
        /// Adds the accounts to a global profile
        /// </summary>
        /// <param name="profileId">The repository profile identifier.</param>
        /// <param name="accounts">The accounts.</param>
        void AddAccounts(int profileId, GlobalLfProfileSecurityDCList accounts);

        /// <summary>
        /// Deletes the accounts from a global profile.
        /// </summary>
        /// <param name="profileId">The profile identifier.</param>
        /// <param name="accounts">The accounts.</param>
        void DeleteAccounts(int profileId, GlobalLfProfileSecurityDCList accounts);

        /// <summary>
        /// Updates the repo profiles for copy.
        /// </summary>
        /// <param name="bp">The bp.</param>
        /// <param name="profilesAddedToAudit">key: profile id. value: profile name.</param>
        void UpdateRepoProfilesForCopy(BusinessProcess bp, Dictionary<int, string> profilesAddedToAudit = null);

        /// <summary>
        /// Gets the repo profiles for upload from designer.
        /// </summary>
        /// <param name="bpId">The business process id.</param>
        /// <returns>The unique profiles</returns>
        List<RepoProfile> GetRepoProfilesForUpload(int? bpId);

    }
}
