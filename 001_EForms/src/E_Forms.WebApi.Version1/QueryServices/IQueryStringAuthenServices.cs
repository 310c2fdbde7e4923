namespace E_Forms.WebApi.Version1.QueryServices
{
    using System.Collections.Generic;
    using QuaraZo.SharedServices.DataContracts;
    using QuaraZo.SharedServices.QueryServices;

    /// <summary>
    /// Query String Auth Services Interface
    /// </summary>
    public interface IQueryStringAuthenServices
    {
        /// <summary>
        /// To get the list of the query auth from the user
        /// </summary>
        /// <param name="webApiContext">Web Api Context</param>
        /// <param name="userid">User ID</param>
        /// <returns>List of the Authentication Objects in the User</returns>
        List<QueryStringAuthenDC> Get(IWebApiContext webApiContext, int userid);

        /// <summary>
        /// To generate new query string auth object and post it to the database
        /// </summary>
        /// <param name="webApiContext">Web Api Context</param>
        /// <param name="userid">User ID</param>
        /// <returns>Tthe Generated Auth Obj</returns>
        QueryStringAuthenDC GenerateAndPost(IWebApiContext webApiContext, int userid);

        /// <summary>
        /// Delte the user Query String Method
        /// </summary>
        /// <param name="webApiContext">Web Context</param>
        /// <param name="userid">User ID</param>
        /// <param name="qsaid">Query String ID</param>
        void Delete(IWebApiContext webApiContext, int userid, int qsaid);

        /// <summary>
        /// Update the user Query String Method
        /// </summary>
        /// <param name="webApiContext">Web Context</param>
        /// <param name="userid">User ID</param>
        /// <param name="qsaid">Query String ID</param>
        /// <param name="qsa">Updated query string</param>
        void Update(IWebApiContext webApiContext, int userid, int qsaid, QueryStringAuthenDC qsa);
    }
}
