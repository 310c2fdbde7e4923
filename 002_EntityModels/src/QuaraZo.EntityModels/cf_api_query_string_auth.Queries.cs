using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_api_query_string_auth
    {
        /// <summary>The query-string access ids of the user.</summary>
        public static IQueryable<cf_api_query_string_auth> GetQueryStrAuthByUserID(IEntityContext appContext, int userId)
        {
            return appContext.GetPersistenceContext().cf_api_query_string_auth.Where(a => a.user_id == userId);
        }

        /// <summary>The user's query-string access id with the id, or null.</summary>
        public static cf_api_query_string_auth GetQueryStrAuthByUserAndId(IEntityContext appContext, int userId, int queryStringAuthId)
        {
            return appContext.GetPersistenceContext().cf_api_query_string_auth.FirstOrDefault(a => a.user_id == userId && a.query_string_auth_id == queryStringAuthId);
        }

        /// <summary>Whether a query-string record has the access id.</summary>
        public static bool AccesIDExist(IEntityContext appContext, string accessId)
        {
            return appContext.GetPersistenceContext().cf_api_query_string_auth.Any(a => a.access_id == accessId);
        }

        /// <summary>Adds this access id to the context (saved with the context's next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_api_query_string_auth.Add(this);
        }

        /// <summary>Removes this access id from the context (with the context's next commit).</summary>
        public void Delete(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_api_query_string_auth.Remove(this);
        }
    }
}
