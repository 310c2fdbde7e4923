namespace E_Forms.WebApi.Version1.QueryServices
{
    using System.Collections.Generic;
    using QuaraZo.SharedServices.DataContracts;
    using QuaraZo.SharedServices.QueryServices;

    /// <summary>
    /// Configured Authentication Services Interface
    /// </summary>
    public interface IOAuthServices
    {
        /// <summary>
        /// To get the list of the configured auth from the user
        /// </summary>
        /// <param name="webApiContext">Web Api Context</param>
        /// <param name="userid">User ID</param>
        /// <returns>List of the Authentication Objects in the User</returns>
        List<OAuthDC> Get(IWebApiContext webApiContext, int userid);

        /// <summary>
        /// To generate new configured auth object and post it to the database
        /// </summary>
        /// <param name="webApiContext">Web Api Context</param>
        /// <param name="userid">User ID</param>
        /// <param name="oauth">Configured Config Object</param>
        /// <returns>Tthe Generated Auth Obj</returns>
        OAuthDC GenerateAndPost(IWebApiContext webApiContext, int userid, OAuthDC oauth);

        /// <summary>
        /// Delte the user Config Method
        /// </summary>
        /// <param name="webApiContext">Web Context</param>
        /// <param name="userid">User ID</param>
        /// <param name="oauthid">Config ID</param>
        void Delete(IWebApiContext webApiContext, int userid, int oauthid);

        /// <summary>
        /// Update the user Configured Method
        /// </summary>
        /// <param name="webApiContext">Web Context</param>
        /// <param name="userid">User ID</param>
        /// <param name="oauth">Configured Config</param>
        void Update(IWebApiContext webApiContext, int userid, OAuthDC oauth);
    }
}
