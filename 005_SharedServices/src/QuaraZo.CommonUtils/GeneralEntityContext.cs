using System.Data.Entity;
using QuaraZo.EntityModels;

namespace QuaraZo.CommonUtils
{
    /// <summary>
    /// An application context for work outside a request's own context: over a new database context of its
    /// own, over a database context the caller opened, or over the database context of another application
    /// context (which keeps it).
    /// </summary>
    public class GeneralEntityContext : EntityContext
    {
        /// <summary>A context that opens the forms database on first use and closes it when disposed.</summary>
        public GeneralEntityContext()
        {
        }

        /// <summary>A context over a database context that the caller opened and disposes.</summary>
        public GeneralEntityContext(IFormsEntities dbContext) : base(dbContext)
        {
        }

        /// <summary>A context over the database context of another application context.</summary>
        public GeneralEntityContext(IEntityContext appContext) : base(appContext.GetPersistenceContext())
        {
        }

        /// <summary>The user snapshots of this context's database.</summary>
        public DbSet<cf_user_snapshot> cf_user_snapshot
        {
            get { return GetPersistenceContext().cf_user_snapshot; }
        }
    }
}
