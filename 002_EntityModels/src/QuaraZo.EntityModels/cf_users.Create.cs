using QuaraZo.EntityModels.Factories;

namespace QuaraZo.EntityModels
{
    public partial class cf_users
    {
        /// <summary>
        /// Adds an active account for a repository user that the application has not met yet (its SID and name, as the
        /// repository knows it) to the context, with its first snapshot; saved with the context's next commit.
        /// </summary>
        public static cf_users CreateUser(IEntityContext context, string sid, string name)
        {
            return UserFactory.Current.CreateUser(context, sid, name, null, null, UserType.Normal, true);
        }

        /// <summary>Adds this account to the context (saved with the context's next commit).</summary>
        public void Add(IEntityContext appContext)
        {
            appContext.GetPersistenceContext().cf_users.Add(this);
        }
    }
}
