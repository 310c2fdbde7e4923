namespace E_Forms.WebApi.Version1.QueryServices
{
    using System.Collections.Generic;
    using QuaraZo.SharedServices.DataContracts;
    using QuaraZo.SharedServices.QueryServices;

    /// <summary>
    /// Basic Authentication Services Interface
    /// </summary>
    public interface IBasicAuthenServices
    {
        /// <summary>
        /// To get the list of the basic auth from the user
        /// </summary>
        /// <param name="webApiContext">Web Api Context</param>
        /// <param name="userid">User ID</param>
        /// <returns>List of the Authentication Objects in the User</returns>
        List<BasicAuthenDC> Get(IWebApiContext webApiContext, int userid);

        /// <summary>
        /// To generate new basic auth object and post it to the database
        /// </summary>
        /// <param name="webApiContext">Web Api Context</param>
        /// <param name="userid">User ID</param>
        /// <returns>Tthe Generated Auth Obj</returns>
        BasicAuthenDC GenerateAndPost(IWebApiContext webApiContext, int userid);

        /// <summary>
        /// Delte the user Auth Method
        /// </summary>
        /// <param name="webApiContext">Web Context</param>
        /// <param name="userid">User ID</param>
        /// <param name="authid">Auth ID</param>
        void Delete(IWebApiContext webApiContext, int userid, int authid);

        /// <summary>
        /// Update the user Auth Method
        /// </summary>
        /// <param name="webApiContext">Web Context</param>
        /// <param name="userid">User ID</param>
        /// <param name="authid">Auth ID</param>
        /// <param name="auth">Updated Auth</param>
        void Update(IWebApiContext webApiContext, int userid, int authid, BasicAuthenDC auth);
    }
            
}
