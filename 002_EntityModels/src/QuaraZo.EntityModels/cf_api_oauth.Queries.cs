using System.Linq;

namespace QuaraZo.EntityModels
{
    public partial class cf_api_oauth
    {
        /// <summary>The OAuth consumers the user registered.</summary>
        public static IQueryable<cf_api_oauth> GetOAuthByUserID(IEntityContext appContext, int userId)
        {
            return appContext.GetPersistenceContext().cf_api_oauth.Where(o => o.user_id == userId);
        }

        /// <summary>The user's OAuth consumer with the id, or null.</summary>
        public static cf_api_oauth GetOAuthByUserAndId(IEntityContext appContext, int userId, int oauthId)
        {
            return appContext.GetPersistenceContext().cf_api_oauth.FirstOrDefault(o => o.user_id == userId && o.oauth_id == oauthId);
        }

        /// <summary>The OAuth consumer with the id, or null.</summary>
        public static cf_api_oauth GetOAuthById(IEntityContext appContext, int oauthId)
        {
            return appContext.GetPersistenceContext().cf_api_oauth.FirstOrDefault(o => o.oauth_id == oauthId);
        }

        /// <summary>The OAuth consumer with the consumer id (the application's id), or null.</summary>
        public static cf_api_oauth GetOAuthByConsumerId(IEntityContext appContext, string consumerId)
        {
            return appContext.GetPersistenceContext().cf_api_oauth.FirstOrDefault(o => o.consumer_id == consumerId);
        }

        /// <summary>Whether a consumer has the name.</summary>
        public static bool ConsumerNameExist(IEntityContext appContext, string consumerName)
        {
            return appContext.GetPersistenceContext().cf_api_oauth.Any(o => o.consumer_name == consumerName);
        }

        /// <summary>Whether a consumer has the consumer id.</summary>
        public static bool ConsumerIDExist(IEntityContext appContext, string consumerId)
        {
            return appContext.GetPersistenceContext().cf_api_oauth.Any(o => o.consumer_id == consumerId);
        }

        /// <summary>Adds this consumer to the context (saved with the context's next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_api_oauth.Add(this);
        }

        /// <summary>Removes this consumer from the context (with the context's next commit).</summary>
        public void Delete(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_api_oauth.Remove(this);
        }
    }
}
