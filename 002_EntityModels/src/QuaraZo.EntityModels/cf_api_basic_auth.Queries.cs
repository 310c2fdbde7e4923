using System.Collections.Generic;
using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_api_basic_auth
    {
        /// <summary>The basic-authentication access ids of the user.</summary>
        public static List<cf_api_basic_auth> GetBasicAuthenByUserID(IEntityContext appContext, int userId)
        {
            return appContext.GetPersistenceContext().cf_api_basic_auth.Where(a => a.user_id == userId).ToList();
        }

        /// <summary>The user's basic-authentication access id with the id, or null.</summary>
        public static cf_api_basic_auth GetBasicAuthByUserAndId(IEntityContext appContext, int userId, int basicAuthId)
        {
            return appContext.GetPersistenceContext().cf_api_basic_auth.FirstOrDefault(a => a.user_id == userId && a.basic_auth_id == basicAuthId);
        }

        /// <summary>The basic-authentication record of the access id, or null.</summary>
        public static cf_api_basic_auth GetByAccessId(IEntityContext appContext, string accessId)
        {
            return appContext.GetPersistenceContext().cf_api_basic_auth.FirstOrDefault(a => a.basic_auth_access_id == accessId);
        }

        /// <summary>Whether a basic-authentication record has the access id.</summary>
        public static bool AccesIDExist(IEntityContext appContext, string accessId)
        {
            return appContext.GetPersistenceContext().cf_api_basic_auth.Any(a => a.basic_auth_access_id == accessId);
        }

        /// <summary>Adds this access id to the context (saved with the context's next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_api_basic_auth.Add(this);
        }

        /// <summary>Removes this access id from the context (with the context's next commit).</summary>
        public void Delete(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_api_basic_auth.Remove(this);
        }
    }
}
