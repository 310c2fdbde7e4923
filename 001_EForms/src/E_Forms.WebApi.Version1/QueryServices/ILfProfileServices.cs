namespace E_Forms.WebApi.Version1.QueryServices
{
    using QuaraZo.Api.DataContract.Repository;
    using QuaraZo.EntityModels;
    using System.Linq.Expressions;

    /// <summary>
    /// An interface to describe Repository Profile Services.
    /// </summary>
    public interface ILfProfileService
    {
        /// <summary>
        /// Gets the profile.
        /// </summary>
        /// <param name="appContext">The application context</param>
        /// <param name="parentId">The parent identifier.</param>
        /// <param name="parentType">Type of the parent.</param>
        LfProfileDCList GetProfile(IEntityContext appContext, int parentId, LfProfileParentType parentType = LfProfileParentType.Process);

        /// <summary>
        /// Creates the profile.
        /// </summary>
        /// <param name="pToCreate">The p to create.</param>
        LfProfileDC CreateProfile(LfProfileDC pToCreate);

        /// <summary>
        /// Validate that the specified credentials are authenticated.
        /// </summary>
        /// <param name="repositoryProfile">The repository profile.</param>
        /// <param name="password">The repository profile credentials password.</param>
        void ValidateRepositoryConnection(LfProfileDC repositoryProfile, string password);

        /// <summary>
        /// Updates the profile.
        /// </summary>
        /// <param name="pToUpdate">The p to update.</param>
        /// <returns>The modified profile.</returns>
        LfProfileDC UpdateProfile(LfProfileDC pToUpdate);

        /// <summary>
        /// Deletes the profile.
        /// </summary>
        /// <param name="id">The id.</param>
        void DeleteProfile(int id);
    }
}
